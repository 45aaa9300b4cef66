/*
 * Turns tracks into a plan of target paths under a root folder and can carry that plan out. Plan
 * builds each target from Folder, FileName and Sanitize and marks it Keep, Move or Conflict. Apply
 * acts only on Move items: it moves the file, then updates the library, and moves the file back if
 * that update throws.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Elteren;

// 「整理文件」：计划部分给 UI 的预演对话框用——
// 要不要移动、目标在哪、冲突情况，全在这里定，对话框只负责把它摆出来。
public static class Organizer
{
    public const string LayoutNone = "none";
    public const string LayoutArtist = "artist";
    public const string LayoutAlbum = "album";

    public const string NameTitle = "title";
    public const string NameArtistTitle = "artist-title";
    public const string NameTrackTitle = "track-title";

    /// <summary>
    /// Unknown layout or naming values get the same default label as the behavior that Folder and
    /// FileName fall back to.
    /// </summary>
    public static string LayoutLabel(string layout) => layout switch
    {
        LayoutArtist => "按歌手分文件夹",
        LayoutAlbum => "按专辑分文件夹",
        _ => "不分文件夹",
    };

    public static string NamingLabel(string naming) => naming switch
    {
        NameArtistTitle => "歌手 - 曲名",
        NameTrackTitle => "音轨号 - 曲名",
        _ => "曲名",
    };

    // ------------------------------------------------------------------ 计划

    public enum Kind { Keep, Move, Conflict }

    public sealed record PlanItem(Track Track, string From, string To, Kind Kind);

    // 算要怎么整理：每首本地歌曲在 root 下的目标位置，
    // 已在位的保持不动，目标已存在或被前面的歌占了就记为冲突。
    public static List<PlanItem> Plan(IEnumerable<Track> tracks, string root, string layout, string naming)
    {
        var result = new List<PlanItem>();
        if (string.IsNullOrWhiteSpace(root)) return result;

        // Full target paths already claimed in this run, compared without regard to case, as
        // Windows paths are.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var track in tracks)
        {
            var from = track.Path;
            if (string.IsNullOrWhiteSpace(from)) continue;
            // Blank paths and http or https streams are left out of the plan entirely.
            if (from.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || from.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                continue;

            // Example: album layout, artist Foo, no album, track-title naming, TrackNo 3, title
            // Bar and source x.flac give root\Foo\未知专辑\03 - Bar.flac. The extension is added after
            // Sanitize, so the 80-character cap covers only the name.
            var ext = Path.GetExtension(from);
            var dir = Path.Combine(root, Folder(layout, track));
            var file = Sanitize(FileName(naming, track)) + ext;
            var to = Path.Combine(dir, file);

            Kind kind;
            // A track already at its target is Keep. File.Exists is checked next, so only targets
            // free on disk reach taken.Add, which returns false when an earlier track in this run
            // claimed the same path.
            if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                kind = Kind.Keep;
            else if (File.Exists(to) || !taken.Add(Path.GetFullPath(to)))
                kind = Kind.Conflict;
            else
                kind = Kind.Move;

            result.Add(new PlanItem(track, from, to, kind));
        }
        return result;
    }

    public sealed record ApplyResult(int Moved, int Skipped, int Failed, List<string> Errors);

    // 真干活：把 Move 的文件搬过去，库里的位置跟着改。
    // 搬文件和改库是两步，万一改库失败就把文件搬回来。
    public static ApplyResult Apply(IReadOnlyList<PlanItem> items, string root, Action<string>? log = null)
    {
        int moved = 0, skipped = 0, failed = 0;
        var errors = new List<string>();

        foreach (var item in items)
        {
            // Keep and Conflict items are counted as skipped, not as failed.
            if (item.Kind != Kind.Move) { skipped++; continue; }
            try
            {
                var dir = Path.GetDirectoryName(item.To);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                File.Move(item.From, item.To);
                try
                {
                    // If the library update throws, the file is moved back and any failure of that
                    // move is ignored. The original exception then goes to the outer catch, so the
                    // item counts as failed.
                    Library.MoveTrackLocation(item.Track.Fingerprint, root, item.To);
                }
                catch
                {
                    try { File.Move(item.To, item.From); } catch { }
                    throw;
                }
                moved++;
                log?.Invoke(Path.GetFileName(item.From) + " -> " + Path.GetRelativePath(root, item.To));
            }
            catch (Exception ex)
            {
                // The failure is counted and recorded, and the loop continues with the next item.
                failed++;
                errors.Add(Path.GetFileName(item.From) + ": " + ex.Message);
                log?.Invoke("! " + Path.GetFileName(item.From) + ": " + ex.Message);
            }
        }
        return new ApplyResult(moved, skipped, failed, errors);
    }

    // ------------------------------------------------------------------ 内部

    private static string Folder(string layout, Track t) => layout switch
    {
        LayoutArtist => SafeFolder(t.Artist, "未知艺人"),
        LayoutAlbum => Path.Combine(SafeFolder(t.Artist, "未知艺人"), SafeFolder(t.Album, "未知专辑")),
        _ => "",
    };

    private static string FileName(string naming, Track t)
    {
        // A blank title falls back to the file name without its extension. Artist-title needs a
        // non-blank artist, and track-title needs a TrackNo above zero, padded to two digits (3
        // gives 03); otherwise the title is used alone.
        var title = string.IsNullOrWhiteSpace(t.Title) ? Path.GetFileNameWithoutExtension(t.Path) : t.Title;
        return naming switch
        {
            NameArtistTitle when !string.IsNullOrWhiteSpace(t.Artist) => $"{t.Artist} - {title}",
            NameTrackTitle when t.TrackNo is > 0 => $"{t.TrackNo:00} - {title}",
            _ => title,
        };
    }

    // 「—」「未命名」这种占位值当文件夹名太难看也没用，给个固定名。
    private static string SafeFolder(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var f = Sanitize(raw).Trim();
        // Sanitize turns an all-illegal name into 未命名, and this check maps that to the fallback as
        // well.
        return f.Length == 0 || f == "—" || f == "未命名" ? fallback : f;
    }

    // Windows 文件名的限制：去掉非法字符、收尾的点和空格，太长截掉（整体路径有 260 上限）。
    public static string Sanitize(string raw)
    {
        // Illegal and control characters become spaces, runs of whitespace collapse, and trailing
        // dots and spaces are removed, so "a/b:c." becomes "a b c". An empty result becomes 未命名,
        // and longer names are cut to 80 characters and trimmed again.
        var s = Regex.Replace(raw, @"[\\/:*?""<>|\x00-\x1F]", " ").Trim();
        s = Regex.Replace(s, @"\s+", " ");
        s = s.TrimEnd('.', ' ');
        if (s.Length == 0) s = "未命名";
        return s.Length <= 80 ? s : s[..80].TrimEnd();
    }
}
