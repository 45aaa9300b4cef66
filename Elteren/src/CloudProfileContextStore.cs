/*
 * Holds sync results in process memory. RememberSyncStatus files one status per account and
 * ignores a null user, and ApplySyncStatus sets the current one. Resolve wraps the matching
 * status's User in a Context, or returns null when nothing was stored.
 */
namespace Elteren;

/// <summary>按账号记最近一次云同步的结果；不给账号（null）就取最近一次同步的那份。</summary>
public static class CloudProfileContextStore
{
    public readonly record struct Context(string? AccountUser);

    static readonly Dictionary<string, SyncUiStatus> ByUser = new();
    static SyncUiStatus? _current;

    public static long GetContextNowSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static Context? Resolve(string? user) =>
        (user is null ? _current : ByUser.GetValueOrDefault(user)) is { } s ? new Context(s.User) : null;

    public static void RememberSyncStatus(string? user, SyncUiStatus status)
    {
        if (user is not null) ByUser[user] = status;
    }

    public static void ApplySyncStatus(SyncUiStatus status) => _current = status;
}
