namespace Elteren;

/// <summary>从云端恢复：拉下快照并进本机（Cloud.Apply）。</summary>
public static class ElterenSync
{
    /// <summary>applied 是并进来的条数；error 不为空就是没恢复成。</summary>
    public static async Task<(int applied, string? error)> RestoreAsync()
    {
        var (r, snapshot) = await Cloud.PullAsync();
        // A successful result with no snapshot is also treated as nothing to restore.
        if (!r.Ok || snapshot == null) return (0, r.Error ?? "没取到云端数据");
        // The merge runs off the UI thread.
        var applied = await Task.Run(() => { Cloud.Apply(snapshot, out var n); return n; });
        return (applied, null);
    }
}
