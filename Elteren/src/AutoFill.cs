/*
 * Works through a rotating batch of tracks that lack a cover, a usable artist or an album, or have
 * no saved lyric, and keeps the batch start in the autoFillCursor setting. Metadata is saved only
 * for tracks not marked meta-edited whose top candidate passes Online.CanAutoApply, and a lyric is
 * then fetched if none is stored. A failure on one track is logged and the loop continues.
 */
namespace Elteren;

/// <summary>自动补全：筛出"该补的"曲目（封面/艺人/专辑缺，或歌词没存过），逐首去各家按规则比对落库。
/// 人工改过的（meta_edited=1）和搜不到判定可信的，一律不覆盖。</summary>
static class AutoFill
{
    public static bool NeedsMeta(Track t) =>
        string.IsNullOrWhiteSpace(t.CoverUrl)
        || string.IsNullOrWhiteSpace(Text.UsableArtist(t.Artist))
        || string.IsNullOrWhiteSpace(t.Album);

    /// <summary>limit 给一批回来干活。onEach 是进度回调，可以为空。</summary>
    public static async Task<Result> RunAsync(IEnumerable<Track> tracks, int limit, Action<int, int, Track>? onEach = null)
    {
        var haveLyric = Library.LyricFingerprints();
        var pool = tracks.Where(t => NeedsMeta(t) || !haveLyric.Contains(t.Fingerprint)).ToList();

        // 从上次停下的位置继续轮转筛选。否则前 N 首永远是同一批，后面那大半库永远轮不到。
        int cursor = 0;
        // A missing or unparsable setting leaves the cursor at 0, and a cursor past the end of a
        // shrunken pool is reset to 0.
        if (pool.Count > 0) { int.TryParse(Library.GetSetting("autoFillCursor"), out cursor); if (cursor < 0 || cursor >= pool.Count) cursor = 0; }

        // Takes tracks from the cursor to the end, then wraps to the start for the rest of the
        // limit without passing the cursor: a pool of 10 with cursor 7 and limit 5 gives indices
        // 7,8,9,0,1 and stores cursor 2.
        var targets = pool.Skip(cursor).Take(limit).Concat(pool.Take(Math.Min(cursor, Math.Max(0, limit - (pool.Count - cursor))))).ToList();
        // Math.Max(1, …) keeps an empty pool from causing a modulo by zero.
        Library.SetSetting("autoFillCursor", ((cursor + targets.Count) % Math.Max(1, pool.Count)).ToString());

        int applied = 0, lyriced = 0, done = 0;
        foreach (var t in targets)
        {
            onEach?.Invoke(++done, targets.Count, t);
            try
            {
                if (NeedsMeta(t) && !Library.IsMetaEdited(t.Fingerprint))
                {
                    var found = await Online.SearchAsync(t);
                    var best = found.FirstOrDefault();
                    if (best != null && Online.CanAutoApply(t, best))
                    {
                        var url = await Online.ResolveCoverAsync(best) ?? best.CoverUrl;
                        Library.SaveMetadata(t.Fingerprint, best.Title, best.Artist, best.Album, best.Year, url, human: false, forceCover: false);
                        if (url != null && url.Length > 0) await Online.CacheCoverAsync(url);

                        var after = Library.TrackByFingerprint(t.Fingerprint);
                        // Only tracks whose stored fields differ from the pre-save snapshot count
                        // as applied, so a save that changed nothing is not counted.
                        if (after != null && (after.Title != t.Title || after.Artist != t.Artist || after.Album != t.Album || after.Year != t.Year || after.CoverUrl != t.CoverUrl)) applied++;
                    }
                }
                if (!haveLyric.Contains(t.Fingerprint))
                {
                    var lyr = await Online.FetchLyricAsync(t);
                    // Adding the fingerprint keeps a later target with the same fingerprint from
                    // fetching the lyric again.
                    if (lyr != null) { Library.SaveLyricText(t.Fingerprint, lyr.Text, lyr.Source, lyr.Text.Contains('[')); haveLyric.Add(t.Fingerprint); lyriced++; }
                }
            }
            catch (Exception ex) { Program.Log("[auto-fill] " + t.Title + " " + ex.Message); }
        }
        // Targets is the batch size, including tracks that failed or changed nothing.
        return new Result(targets.Count, applied, lyriced);
    }

    public sealed record Result(int Targets, int Applied, int Lyriced);
}
