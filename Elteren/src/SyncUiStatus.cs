namespace Elteren;

/// <summary>一次云同步（恢复）的结果：成没成、并进几条、错误、时间（秒）、哪个账号。</summary>
public sealed record SyncUiStatus(bool Ok, int Applied, string? Error, long AtSeconds, string? User);
