/*
 * Keeps the music library in one SQLite file: tracks, their file locations and sources, progress,
 * favorites, lyrics, play history, playlists, settings and cached online details, mostly keyed by
 * the asset fingerprint. Nearly every call opens its own connection through Open, which runs
 * Schema.Ensure and sets a busy timeout, so separate calls are not atomic together. GetSetting
 * instead opens the file read-only and never creates or migrates it. Listing queries build one
 * Track per asset from Cols and From, and Query reads Cols by position, so the two must change in
 * step. Moves, text repair and remote source replacement each run on one connection inside one
 * transaction.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Elteren;

/// <summary>
/// 曲库：asset ⋈ location ⋈ source 三张表拼出「一首歌」，外加进度、收藏、歌词、歌单和设置（meta 表）。
/// 表结构由 <see cref="Schema"/> 负责，这里每次开连接前先 <see cref="Schema.Ensure"/>。
/// </summary>
public static class Library
{
    public sealed record PlaylistInfo(long Id, string Name, int Count);

    /// <summary>一张专辑或一位歌手的汇总；Fingerprint 是拿来找封面的代表曲。</summary>
    public sealed record GroupSummary(string Name, string Artist, int Count, string Codec, string Fingerprint);

    /// <summary>
    /// Id is stored both as the asset fingerprint and as the location's link to it; Url becomes the
    /// location path, which Combine returns unchanged when it is an http(s) address.
    /// </summary>
    public sealed record RemoteTrack(string Id, string Title, string? Artist, string? Album, int DurationMs, string Url, string? Codec);

    // ------------------------------------------------------------------ 位置

    /// <summary>库文件：ELTEREN_LIBRARY 指的那个，否则 %APPDATA%\Elteren\library.db。</summary>
    public static string DbPath
    {
        // Read on every access, so a change to the variable takes effect on the next call; a blank
        // value counts as unset.
        get
        {
            var over = Environment.GetEnvironmentVariable("ELTEREN_LIBRARY");
            return string.IsNullOrWhiteSpace(over)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elteren", "library.db")
                : over;
        }
    }

    public static bool DbExists() => File.Exists(DbPath);

    /// <summary>封面、歌手头像（*.img）和 mirrors\ 的根：设置 cacheDir，否则库旁边的 cache。只读设置，不建库。</summary>
    public static string CacheDir
    {
        get
        {
            // Each access queries the meta table through GetSetting, which costs one read-only
            // connection.
            var set = GetSetting("cacheDir");
            // Example: a library at D:\Lib\library.db with no setting gives D:\Lib\cache.
            return string.IsNullOrWhiteSpace(set) ? Path.Combine(Path.GetDirectoryName(DbPath) ?? "", "cache") : set;
        }
    }

    /// <summary>根目录在 CacheDir\mirrors 底下 = 远程文件夹的镜像。纯字符串比较，不碰库。</summary>
    public static bool IsMirrorRoot(string root)
    {
        // Example with mirrors at D:\Lib\cache\mirrors: D:\Lib\cache\mirrors\box is a mirror root;
        // the mirrors folder itself fails the length test, and D:\Lib\cache\mirrors2 fails the
        // separator check.
        var mirrors = Path.Combine(CacheDir, "mirrors").TrimEnd('\\', '/');
        var r = root.TrimEnd('\\', '/');
        return r.Length > mirrors.Length + 1 && r.StartsWith(mirrors, StringComparison.OrdinalIgnoreCase)
               && (r[mirrors.Length] == '\\' || r[mirrors.Length] == '/');
    }

    /// <summary>
    /// 来源根 + 库里的相对路径 → 能打开的完整路径；本来就是绝对路径或 http(s) 地址的原样返回。
    /// </summary>
    public static string Combine(string root, string path)
    {
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return path;
        var sep = Path.DirectorySeparatorChar;
        var p = path.Replace('\\', sep).Replace('/', sep);
        // An empty root returns only the normalized path, which is how Within uses this method to
        // normalize.
        if (Path.IsPathRooted(p) || root.Length == 0) return p;
        // Example on Windows: root D:\Music/ with path A/x.mp3 gives D:\Music\A\x.mp3, and an
        // empty path gives the root with one trailing separator.
        return root.Replace('\\', sep).Replace('/', sep).TrimEnd(sep) + sep + p.TrimStart(sep);
    }

    /// <summary>相对路径的目录部分，统一成 /：「盘A\专辑0\x.mp3」→「盘A/专辑0」，「x.mp3」→「」。</summary>
    public static string DirOfRel(string rel)
    {
        var s = rel.Replace('\\', '/').TrimStart('/');
        var i = s.LastIndexOf('/');
        return i < 0 ? "" : s[..i];
    }

    // ------------------------------------------------------------------ 设置（meta 表）

    /// <summary>没有库文件或没设过都返回 null；不建库、不迁移。存的是什么就返回什么（ENC: 不解）。</summary>
    public static string? GetSetting(string key)
    {
        if (!File.Exists(DbPath)) return null;
        try
        {
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
            c.Open();
            using var cmd = Cmd(c, "SELECT value FROM meta WHERE key = $k", ("$k", key));
            // A missing row, a NULL value and a non-text value all come back as null.
            return cmd.ExecuteScalar() as string;
        }
        catch (SqliteException) { return null; }   // 老库还没有 meta 表：当没设过
    }

    /// <summary>写不进去（只读、被占用）返回 false，不抛。</summary>
    public static bool SetSetting(string key, string value)
    {
        try
        {
            // Unlike GetSetting, this goes through Open, so it creates and migrates the library
            // file if it does not exist yet.
            Exec("INSERT INTO meta(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value = $v", ("$k", key), ("$v", value));
            return true;
        }
        catch (Exception ex) { Program.Log("[setting] " + key + ": " + ex.Message); return false; }
    }

    // ------------------------------------------------------------------ 读曲目

    // 一首歌一行：同一指纹挂在几个来源下时，只取最早登记的那个来源里没失联的位置。
    private const string Cols = """
SELECT a.fingerprint, a.title, a.artist, a.album, a.genre, a.duration_ms, a.year, a.track_no, a.codec,
       a.sample_rate, a.bit_depth, a.cover_url, a.py, a.added_at, l.path, s.root, s.label,
       p.position_ms, p.finished, f.fingerprint IS NOT NULL
""";
    /// <summary>
    /// Shared by From and TracksOfFolder so both supply the last three Cols columns: progress, plus
    /// favorite as a 0/1 existence flag.
    /// </summary>
    private const string Extra = """
 LEFT JOIN progress p ON p.fingerprint = a.fingerprint
 LEFT JOIN favorite f ON f.fingerprint = a.fingerprint
""";
    /// <summary>
    /// The correlated subquery picks one location per asset, and because the join is inner, an
    /// asset whose locations are all missing yields no row. Ties in source age fall to source id
    /// and then path, so the choice is stable.
    /// </summary>
    private const string From = """
 FROM asset a
 JOIN location l ON l.rowid = (SELECT lo.rowid FROM location lo JOIN source so ON so.id = lo.source_id
                               WHERE lo.fingerprint = a.fingerprint AND lo.missing = 0
                               ORDER BY so.added_at, lo.source_id, lo.path LIMIT 1)
 JOIN source s ON s.id = l.source_id
""" + Extra;
    /// <summary>
    /// norm_title can repeat, so fingerprint is added to make the order total; NeighborTrack relies
    /// on exactly this pair.
    /// </summary>
    private const string Order = " ORDER BY a.norm_title, a.fingerprint";
    /// <summary>
    /// The same condition the From join imposes, so counts built on it agree with the rows the
    /// listing queries return.
    /// </summary>
    private const string Visible = "EXISTS (SELECT 1 FROM location lo JOIN source so ON so.id = lo.source_id WHERE lo.fingerprint = a.fingerprint AND lo.missing = 0)";
    /// <summary>
    /// Callers bind $q as %needle%; SQLite's LIKE ignores case only for ASCII letters.
    /// </summary>
    private const string Match = " WHERE (a.title LIKE $q OR a.norm_title LIKE $q OR a.artist LIKE $q OR a.album LIKE $q OR a.py LIKE $q)";

    public static LibraryData Load()
    {
        try
        {
            var tracks = Query(Cols + From + Order);
            // Albums are grouped in memory, with tracks lacking an album collected under the empty
            // name. The representative fingerprint is the first track with a cover URL, else the
            // first track. Unnumbered tracks sort last, and the stable sort keeps library order
            // among equal numbers.
            var albums = tracks.GroupBy(t => t.Album ?? "").OrderBy(g => g.Key, StringComparer.CurrentCulture).Select(g => new AlbumGroup
            {
                Name = g.Key,
                Artist = g.Select(t => t.Artist).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? "",
                Codec = g.First().Codec ?? "",
                Fingerprint = (g.FirstOrDefault(t => t.CoverUrl != null) ?? g.First()).Fingerprint,
                Total = g.Count(),
                Tracks = g.OrderBy(t => t.TrackNo ?? int.MaxValue).ToList(),
            }).ToList();
            return new LibraryData { DbPath = DbPath, Tracks = tracks, Albums = albums, Sources = Sources(), LyricCount = MetaCounts().Lyrics };
        }
        catch (Exception ex)
        {
            // Any exception, including one from Sources or MetaCounts, yields an empty library
            // with the message in Error, so callers do not need to catch.
            return new LibraryData { DbPath = DbPath, Tracks = new(), Albums = new(), Sources = new(), Error = ex.Message };
        }
    }

    public static List<Track> LoadAll() => Query(Cols + From + Order);

    /// <summary>
    /// Pages follow the same order as Load, and offset counts rows in that order.
    /// </summary>
    public static List<Track> LoadTracks(int offset, int limit) =>
        Query(Cols + From + Order + " LIMIT $n OFFSET $o", ("$n", limit), ("$o", offset));

    public static List<Track> SearchTracks(string needle, int offset, int limit) =>
        Query(Cols + From + Match + Order + " LIMIT $n OFFSET $o", ("$q", "%" + needle.Trim() + "%"), ("$n", limit), ("$o", offset));

    /// <summary>
    /// Adding Visible makes the count equal the number of rows SearchTracks can return for the same
    /// needle, since those rows come through the From join.
    /// </summary>
    public static int CountSearch(string needle) =>
        Convert.ToInt32(Scalar("SELECT count(*) FROM asset a" + Match + " AND " + Visible, ("$q", "%" + needle.Trim() + "%")));

    public static int TotalTracks() => Convert.ToInt32(Scalar("SELECT count(*) FROM asset a WHERE " + Visible));

    /// <summary>
    /// Returns null both for an unknown fingerprint and for a known asset with no live location.
    /// </summary>
    public static Track? TrackByFingerprint(string fp) =>
        Query(Cols + From + " WHERE a.fingerprint = $fp", ("$fp", fp)).FirstOrDefault();

    /// <summary>一次查表；按传进来的顺序返回，查不到的跳过。</summary>
    public static List<Track> TracksByFingerprint(IEnumerable<string> fps)
    {
        // Duplicates are dropped first. Example: input b, a, b, x with only a and b in the library
        // returns the tracks for b, then a.
        var list = fps.Distinct().ToList();
        // The whole list goes in as one JSON array parameter unpacked by json_each, so the
        // statement has a single parameter however many fingerprints there are.
        var found = Query(Cols + From + " WHERE a.fingerprint IN (SELECT value FROM json_each($fps))", ("$fps", JsonSerializer.Serialize(list)))
            .ToDictionary(t => t.Fingerprint);
        return list.Where(found.ContainsKey).Select(fp => found[fp]).ToList();
    }

    /// <summary>按专辑或歌手取曲目；值为空 = 未知（NULL 或空串）。</summary>
    public static List<Track> TracksOf(string field, string value)
    {
        // Any field other than artist selects the album column; the column name is fixed here,
        // never taken from the caller.
        var col = field == "artist" ? "a.artist" : "a.album";
        // Numbered tracks come first in number order, then unnumbered ones by title.
        return Query(Cols + From + $" WHERE COALESCE({col}, '') = $v ORDER BY a.track_no IS NULL, a.track_no, a.norm_title", ("$v", value ?? ""));
    }

    /// <summary>某来源下、某目录（含子目录）里的曲目；路径取这个来源里的那一份。</summary>
    public static List<Track> TracksOfFolder(string sourceId, string dir)
    {
        // Joins this source's locations directly instead of using From, so a track that also lives
        // in an earlier source still shows here with this source's path; a track with several live
        // paths in this source appears once per path.
        var all = Query(Cols + " FROM asset a JOIN location l ON l.fingerprint = a.fingerprint AND l.source_id = $sid AND l.missing = 0"
                        + " JOIN source s ON s.id = l.source_id" + Extra + Order, ("$sid", sourceId));
        return all.Where(t => InDir(t, dir)).ToList();
        bool InDir(Track t, string d)
        {
            if (d.Length == 0) return true;
            // Combine with an empty path gives the root with one trailing separator, so slicing it
            // off leaves the relative path.
            var root = Combine(t.SourceRoot ?? "", "");
            var here = DirOfRel(t.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? t.Path[root.Length..] : t.Path);
            // Example: root D:\M\ and path D:\M\A\B\x.mp3 give A/B, which matches dir A or A/B but
            // not A/Bc; an empty dir keeps every track.
            return here == d || here.StartsWith(d + "/", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Picks uniformly among visible tracks; an empty library gives null.
    /// </summary>
    public static Track? RandomTrack() => Query(Cols + From + " ORDER BY random() LIMIT 1").FirstOrDefault();

    /// <summary>曲库顺序（同 Load）里的下一首 / 上一首，到头了绕回另一端。</summary>
    public static Track? NeighborTrack(string fp, bool forward)
    {
        var norm = Scalar("SELECT norm_title FROM asset WHERE fingerprint = $fp", ("$fp", fp)) as string ?? "";
        var (cmp, order) = forward ? (">", "") : ("<", " DESC");
        // The row-value comparison finds the nearest track past (norm_title, fingerprint) in the
        // chosen direction, and the second query wraps to the other end when none is left. Example
        // with A, B, C in order: forward from C finds nothing and wraps to A. With a single track,
        // both queries come up empty and the result is null.
        return Query(Cols + From + $" WHERE (a.norm_title, a.fingerprint) {cmp} ($t, $fp) ORDER BY a.norm_title{order}, a.fingerprint{order} LIMIT 1", ("$t", norm), ("$fp", fp)).FirstOrDefault()
            ?? Query(Cols + From + $" WHERE a.fingerprint <> $fp ORDER BY a.norm_title{order}, a.fingerprint{order} LIMIT 1", ("$fp", fp)).FirstOrDefault();
    }

    /// <summary>最近一次记进度的那首（带着 PositionMs，好接着放）。</summary>
    public static Track? LastPlayed() =>
        Query(Cols + From + " WHERE a.fingerprint = (SELECT fingerprint FROM progress ORDER BY updated_at DESC LIMIT 1)").FirstOrDefault();

    /// <summary>最近播放过的指纹，去重、新的在前。</summary>
    public static List<string> RecentFingerprints(int n)
    {
        using var c = Open();
        // Several plays with the same timestamp are ordered by the later event id.
        using var cmd = Cmd(c, "SELECT fingerprint FROM play_event GROUP BY fingerprint ORDER BY max(at) DESC, max(id) DESC LIMIT $n", ("$n", n));
        return Strings(cmd);
    }

    // ------------------------------------------------------------------ 汇总

    public static List<GroupSummary> AlbumSummaries() => Groups("a.album");

    public static List<GroupSummary> ArtistSummaries() => Groups("a.artist");

    private static List<GroupSummary> Groups(string col)
    {
        using var c = Open();
        // col is only ever one of the two fixed column names from the callers above, and NULL and
        // empty values fold into one empty group. For albums, the artist is the greatest artist
        // value in the group, not the most common one. The fingerprint is the smallest among
        // tracks with a cover URL, else the smallest overall.
        using var cmd = Cmd(c, $"""
SELECT COALESCE({col}, '') g, COALESCE(max(a.artist), ''), count(*), COALESCE(max(a.codec), ''),
       COALESCE(min(CASE WHEN a.cover_url IS NOT NULL THEN a.fingerprint END), min(a.fingerprint))
FROM asset a WHERE {Visible} GROUP BY g ORDER BY g
""");
        using var r = cmd.ExecuteReader();
        var list = new List<GroupSummary>();
        while (r.Read())
        {
            var name = r.GetString(0);
            // For artist groups, the group name itself is reported as the artist.
            list.Add(new GroupSummary(name, col == "a.artist" ? name : r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4)));
        }
        return list;
    }

    /// <summary>「文件夹」页：每个来源下每个目录一行，曲目数只数直接在这个目录里的；按来源成组。</summary>
    public static List<(string SourceId, string RootPath, string RootLabel, string Dir, int TrackCount)> FolderSummaries()
    {
        // Only live locations count, and each counts in its own directory, not in its parents.
        using var c = Open();
        using var cmd = Cmd(c, """
SELECT s.id, s.root, s.label, l.path FROM location l JOIN source s ON s.id = l.source_id
JOIN asset a ON a.fingerprint = l.fingerprint WHERE l.missing = 0 ORDER BY s.added_at, s.id
""");
        using var r = cmd.ExecuteReader();
        var rows = new List<(string Id, string Root, string Label, string Dir)>();
        while (r.Read()) rows.Add((r.GetString(0), r.GetString(1), r.GetString(2), DirOfRel(r.GetString(3))));
        // GroupBy keeps first-appearance order, so sources stay in the SQL's added_at order while
        // directories inside each source sort ordinally; root and label come from each group's
        // first row.
        return rows.GroupBy(x => x.Id)
            .SelectMany(src => src.GroupBy(x => x.Dir).OrderBy(d => d.Key, StringComparer.Ordinal)
                .Select(d => (src.Key, d.First().Root, d.First().Label, d.Key, d.Count())))
            .ToList();
    }

    /// <summary>(有歌词的曲目数, 专辑数, 歌手数)；库文件不在时全是 0。</summary>
    public static (int Lyrics, int Albums, int Artists) MetaCounts()
    {
        // Checked first because Open would create an empty library file. The lyric count covers
        // every lyric row, including those whose track is no longer visible, while albums and
        // artists count distinct non-empty names among visible tracks.
        if (!DbExists()) return (0, 0, 0);
        using var c = Open();
        using var cmd = Cmd(c, $"""
SELECT (SELECT count(*) FROM lyric),
       (SELECT count(DISTINCT a.album) FROM asset a WHERE COALESCE(a.album, '') <> '' AND {Visible}),
       (SELECT count(DISTINCT a.artist) FROM asset a WHERE COALESCE(a.artist, '') <> '' AND {Visible})
""");
        using var r = cmd.ExecuteReader();
        r.Read();
        return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2));
    }

    public static List<SourceInfo> Sources()
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT id, label, root, kind FROM source ORDER BY added_at, id");
        using var r = cmd.ExecuteReader();
        var list = new List<SourceInfo>();
        while (r.Read()) list.Add(new SourceInfo(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    public static HashSet<string> LyricFingerprints()
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT fingerprint FROM lyric");
        return Strings(cmd).ToHashSet();
    }

    // ------------------------------------------------------------------ 资料编辑

    /// <summary>
    /// 存详情。human = 人手改的：原样写、上锁（meta_edited=1）。机器写（在线补全）：没上锁的行只拿非空值覆盖，
    /// 上了锁的行只补空着的字段；本地选的封面（local://）机器不换。
    /// </summary>
    public static void SaveDetail(string fp, string title, string? artist, string? album, int? year, int? trackNo,
                                  string? genre, string? coverUrl, bool human)
    {
        Exec("""
UPDATE asset SET
  title       = CASE WHEN $h = 1 OR meta_edited = 0 THEN $title ELSE title END,
  norm_title  = CASE WHEN $h = 1 OR meta_edited = 0 THEN $norm ELSE norm_title END,
  artist      = CASE WHEN $h = 1 THEN $artist WHEN meta_edited = 1 THEN COALESCE(artist, $artist) ELSE COALESCE($artist, artist) END,
  album       = CASE WHEN $h = 1 THEN $album WHEN meta_edited = 1 THEN COALESCE(album, $album) ELSE COALESCE($album, album) END,
  year        = CASE WHEN $h = 1 THEN $year WHEN meta_edited = 1 THEN COALESCE(year, $year) ELSE COALESCE($year, year) END,
  track_no    = CASE WHEN $h = 1 THEN $track WHEN meta_edited = 1 THEN COALESCE(track_no, $track) ELSE COALESCE($track, track_no) END,
  genre       = CASE WHEN $h = 1 THEN $genre WHEN meta_edited = 1 THEN COALESCE(genre, $genre) ELSE COALESCE($genre, genre) END,
  cover_url   = CASE WHEN $h = 1 THEN $cover WHEN meta_edited = 1 OR cover_url LIKE 'local://%' THEN COALESCE(cover_url, $cover)
                     ELSE COALESCE($cover, cover_url) END,
  meta_edited = CASE WHEN $h = 1 THEN 1 ELSE meta_edited END,
  updated_at  = $now
WHERE fingerprint = $fp
""", ("$fp", fp), ("$h", human ? 1 : 0), ("$title", title), ("$norm", title.ToLowerInvariant()), ("$artist", artist), ("$album", album),
            ("$year", year), ("$track", trackNo), ("$genre", genre), ("$cover", coverUrl), ("$now", Now()));
    }

    /// <summary>
    /// Any non-zero metaEdited counts as a human save.
    /// </summary>
    public static void SaveDetail(string fp, string title, string? artist, string? album, int? year, int? trackNo,
                                  string? genre, string? coverUrl, int metaEdited)
        => SaveDetail(fp, title, artist, album, year, trackNo, genre, coverUrl, human: metaEdited != 0);

    /// <summary>撤回用：原样写回（NULL 也写），锁按传进来的来；本地封面文件留着，好再撤回来。</summary>
    public static void RestoreDetail(string fp, string title, string? artist, string? album, int? year, int? trackNo,
                                     string? genre, string? coverUrl, bool human)
    {
        // Unlike SaveDetail, NULLs overwrite and the lock takes whatever value is passed, so an
        // undo can also remove a lock.
        Exec("""
UPDATE asset SET title = $title, norm_title = $norm, artist = $artist, album = $album, year = $year, track_no = $track,
  genre = $genre, cover_url = $cover, meta_edited = $h, updated_at = $now
WHERE fingerprint = $fp
""", ("$fp", fp), ("$h", human ? 1 : 0), ("$title", title), ("$norm", title.ToLowerInvariant()), ("$artist", artist), ("$album", album),
            ("$year", year), ("$track", trackNo), ("$genre", genre), ("$cover", coverUrl), ("$now", Now()));
    }

    public static void RestoreDetail(string fp, string title, string? artist, string? album, int? year, int? trackNo,
                                     string? genre, string? coverUrl, int metaEdited)
        => RestoreDetail(fp, title, artist, album, year, trackNo, genre, coverUrl, human: metaEdited != 0);

    /// <summary>只留曲名，其余资料和锁全清；这首歌自己的本地封面文件一并删掉。</summary>
    public static void ClearDetail(string fp, string title)
    {
        // The old cover is read before the update clears it, so its local file can still be found
        // and deleted afterwards.
        var old = Scalar("SELECT cover_url FROM asset WHERE fingerprint = $fp", ("$fp", fp)) as string;
        Exec("""
UPDATE asset SET title = $title, norm_title = $norm, artist = NULL, album = NULL, year = NULL, track_no = NULL,
  genre = NULL, cover_url = NULL, py = NULL, meta_edited = 0, updated_at = $now
WHERE fingerprint = $fp
""", ("$fp", fp), ("$title", title), ("$norm", title.ToLowerInvariant()), ("$now", Now()));
        var covers = Path.Combine(CacheDir, "covers");
        // Every file named after the fingerprint in the covers folder is deleted, whatever its
        // extension; failed deletes are ignored.
        var files = Directory.Exists(covers) ? Directory.GetFiles(covers, fp + ".*").ToList() : new List<string>();
        if (old != null && old.StartsWith("local://", StringComparison.Ordinal)) files.Add(old["local://".Length..]);
        foreach (var f in files) try { File.Delete(f); } catch { }
    }

    /// <summary>
    /// 在线刮削的轻量写入：传 null 的字段不动。human 同 SaveDetail；本地封面只有 forceCover 才换。
    /// </summary>
    public static void SaveMetadata(string fp, string? title, string? artist, string? album, int? year, string? coverUrl,
                                    bool human = false, bool forceCover = false)
    {
        Exec("""
UPDATE asset SET
  title       = CASE WHEN $title IS NULL OR ($h = 0 AND meta_edited = 1) THEN title ELSE $title END,
  norm_title  = CASE WHEN $title IS NULL OR ($h = 0 AND meta_edited = 1) THEN norm_title ELSE $norm END,
  artist      = CASE WHEN $h = 0 AND meta_edited = 1 THEN COALESCE(artist, $artist) ELSE COALESCE($artist, artist) END,
  album       = CASE WHEN $h = 0 AND meta_edited = 1 THEN COALESCE(album, $album) ELSE COALESCE($album, album) END,
  year        = CASE WHEN $h = 0 AND meta_edited = 1 THEN COALESCE(year, $year) ELSE COALESCE($year, year) END,
  cover_url   = CASE WHEN $force = 0 AND $h = 0 AND (meta_edited = 1 OR cover_url LIKE 'local://%') THEN COALESCE(cover_url, $cover)
                     ELSE COALESCE($cover, cover_url) END,
  meta_edited = CASE WHEN $h = 1 THEN 1 ELSE meta_edited END,
  updated_at  = $now
WHERE fingerprint = $fp
""", ("$fp", fp), ("$h", human ? 1 : 0), ("$force", forceCover ? 1 : 0), ("$title", title), ("$norm", title?.ToLowerInvariant()),
            ("$artist", artist), ("$album", album), ("$year", year), ("$cover", coverUrl), ("$now", Now()));
    }

    /// <summary>
    /// COALESCE around the aggregate turns an unknown fingerprint into 0, so it reads as not
    /// edited.
    /// </summary>
    public static bool IsMetaEdited(string fp) =>
        Convert.ToInt32(Scalar("SELECT COALESCE(max(meta_edited), 0) FROM asset WHERE fingerprint = $fp", ("$fp", fp))) == 1;

    /// <summary>把一张本地图拷进缓存目录（covers\指纹.扩展名），封面记成 local://路径；存不下返回 null。</summary>
    public static string? SetCoverImage(string fp, string imageFile)
    {
        try
        {
            var dir = Path.Combine(CacheDir, "covers");
            Directory.CreateDirectory(dir);
            var saved = Path.Combine(dir, fp + Path.GetExtension(imageFile).ToLowerInvariant());
            File.Copy(imageFile, saved, overwrite: true);
            Exec("UPDATE asset SET cover_url = $u, updated_at = $now WHERE fingerprint = $fp", ("$fp", fp), ("$u", "local://" + saved), ("$now", Now()));
            return saved;
        }
        catch (Exception ex) { Program.Log("[cover] " + ex.Message); return null; }
    }

    /// <summary>
    /// Only the column is cleared; copied cover files stay in the cache folder.
    /// </summary>
    public static void ClearCover(string fp) =>
        Exec("UPDATE asset SET cover_url = NULL, updated_at = $now WHERE fingerprint = $fp", ("$fp", fp), ("$now", Now()));

    /// <summary>把老版本按 Latin-1 存进来的 GBK 曲名/歌手/专辑修回来；手改过的行不动。</summary>
    public static void RepairText()
    {
        // Changes are collected while reading and written only after the reader is disposed, all
        // in one transaction on the same connection. Rows locked by a human edit are never read,
        // and updated_at is left as it was.
        using var c = Open();
        var fixes = new List<(string Fp, string Title, string? Artist, string? Album)>();
        using (var cmd = Cmd(c, "SELECT fingerprint, title, artist, album FROM asset WHERE meta_edited = 0"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string title = r.GetString(1), fixedTitle = Text.Repair(title);
                string? artist = r.IsDBNull(2) ? null : r.GetString(2), album = r.IsDBNull(3) ? null : r.GetString(3);
                string? fixedArtist = artist == null ? null : Text.Repair(artist), fixedAlbum = album == null ? null : Text.Repair(album);
                if (fixedTitle != title || fixedArtist != artist || fixedAlbum != album) fixes.Add((r.GetString(0), fixedTitle, fixedArtist, fixedAlbum));
            }
        if (fixes.Count == 0) return;
        using var tx = c.BeginTransaction();
        foreach (var f in fixes)
        {
            using var cmd = Cmd(c, "UPDATE asset SET title = $t, norm_title = $n, artist = $a, album = $b WHERE fingerprint = $fp",
                ("$fp", f.Fp), ("$t", f.Title), ("$n", f.Title.ToLowerInvariant()), ("$a", f.Artist), ("$b", f.Album));
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        Program.Log($"[repair] 修好 {fixes.Count} 条乱码");
    }

    // ------------------------------------------------------------------ 歌词

    public static string? LoadLyric(string fp) => Scalar("SELECT text FROM lyric WHERE fingerprint = $fp", ("$fp", fp)) as string;

    /// <summary>
    /// On conflict the row is updated in place, so an offset saved earlier through SaveLyricOffset
    /// survives new text.
    /// </summary>
    public static void SaveLyricText(string fp, string text, string source, bool hasTimed) =>
        Exec("""
INSERT INTO lyric(fingerprint, text, source, synced, updated_at) VALUES($fp, $t, $s, $sync, $now)
ON CONFLICT(fingerprint) DO UPDATE SET text = $t, source = $s, synced = $sync, updated_at = $now
""", ("$fp", fp), ("$t", text), ("$s", source), ("$sync", hasTimed ? 1 : 0), ("$now", Now()));

    public static string? LyricSource(string fp) => Scalar("SELECT source FROM lyric WHERE fingerprint = $fp", ("$fp", fp)) as string;

    /// <summary>
    /// A missing lyric row and a NULL offset both read as 0.
    /// </summary>
    public static int LoadLyricOffset(string fp) =>
        Convert.ToInt32(Scalar("SELECT offset_ms FROM lyric WHERE fingerprint = $fp", ("$fp", fp)) ?? 0);

    /// <summary>
    /// Only updates an existing lyric row, so with no lyric saved for the track the offset is not
    /// stored.
    /// </summary>
    public static void SaveLyricOffset(string fp, int ms) =>
        Exec("UPDATE lyric SET offset_ms = $ms WHERE fingerprint = $fp", ("$fp", fp), ("$ms", ms));

    /// <summary>音频旁边同名的 .lrc（去掉 UTF-8 BOM）；没有或读不出返回 null。不碰库。</summary>
    public static string? ReadSidecarLyric(string audioPath)
    {
        try
        {
            // The sidecar keeps the audio file's folder and name with the extension swapped:
            // D:\M\x.flac looks for D:\M\x.lrc.
            var lrc = Path.ChangeExtension(audioPath, ".lrc");
            return File.Exists(lrc) ? File.ReadAllText(lrc).TrimStart('\uFEFF') : null;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ 播放

    public static void SaveProgress(string fp, int positionMs, int durationMs, bool finished) =>
        Exec("""
INSERT INTO progress(fingerprint, position_ms, duration_ms, finished, updated_at) VALUES($fp, $pos, $dur, $fin, $now)
ON CONFLICT(fingerprint) DO UPDATE SET position_ms = $pos, duration_ms = $dur, finished = $fin, updated_at = $now
""", ("$fp", fp), ("$pos", positionMs), ("$dur", durationMs), ("$fin", finished ? 1 : 0), ("$now", Now()));

    /// <summary>
    /// Every play adds a row; RecentFingerprints collapses the repeats.
    /// </summary>
    public static void RecordPlay(string fp) =>
        Exec("INSERT INTO play_event(fingerprint, at) VALUES($fp, $now)", ("$fp", fp), ("$now", Now()));

    // ------------------------------------------------------------------ 歌单

    public static List<PlaylistInfo> Playlists()
    {
        using var c = Open();
        // The item count is a subquery per playlist, so an empty playlist is listed with 0.
        using var cmd = Cmd(c, "SELECT p.id, p.name, (SELECT count(*) FROM playlist_item i WHERE i.playlist_id = p.id) FROM playlist p ORDER BY p.id");
        using var r = cmd.ExecuteReader();
        var list = new List<PlaylistInfo>();
        while (r.Read()) list.Add(new PlaylistInfo(r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
        return list;
    }

    public static long CreatePlaylist(string name) =>
        Convert.ToInt64(Scalar("INSERT INTO playlist(name, created_at) VALUES($n, $now) RETURNING id", ("$n", name), ("$now", Now())));

    /// <summary>
    /// Items go before the playlist row, and both statements run in one command.
    /// </summary>
    public static void DeletePlaylist(long id) =>
        Exec("DELETE FROM playlist_item WHERE playlist_id = $id; DELETE FROM playlist WHERE id = $id;", ("$id", id));

    public static void RenamePlaylist(long id, string name) =>
        Exec("UPDATE playlist SET name = $n WHERE id = $id", ("$id", id), ("$n", name));

    public static List<string> PlaylistItems(long id)
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT fingerprint FROM playlist_item WHERE playlist_id = $id ORDER BY ord", ("$id", id));
        return Strings(cmd);
    }

    /// <summary>加到末尾；已经在单子里的不重复加。</summary>
    public static void AddToPlaylist(long id, string fp) =>
        Exec("""
INSERT OR IGNORE INTO playlist_item(playlist_id, fingerprint, ord, added_at)
VALUES($id, $fp, (SELECT COALESCE(max(ord), 0) + 1 FROM playlist_item WHERE playlist_id = $id), $now)
""", ("$id", id), ("$fp", fp), ("$now", Now()));

    /// <summary>
    /// Removing leaves a gap in ord; ordering only compares ord values, and new items still go
    /// after the highest one.
    /// </summary>
    public static void RemoveFromPlaylist(long id, string fp) =>
        Exec("DELETE FROM playlist_item WHERE playlist_id = $id AND fingerprint = $fp", ("$id", id), ("$fp", fp));

    // ------------------------------------------------------------------ 结构

    /// <summary>
    /// 文件搬到 newPath 之后改库：按扫描器同一口径算新指纹，资料、锁、进度、收藏、歌词、播放记录、歌单都跟过去，
    /// 旧指纹作废。newPath 在这首歌原来源底下就记回那个来源，否则记在 root 这个来源下。失败就抛。
    /// </summary>
    public static string MoveTrackLocation(string fp, string root, string newPath)
    {
        using var c = Open();
        // If newPath lies under any root this track is already located in, that root wins over the
        // root argument.
        foreach (var (_, r) in SourcesOf(c, fp))
            if (Within(newPath, r)) { root = r; break; }
        var fi = new FileInfo(newPath);
        // Example: root D:\M and newPath D:\M\A\x.mp3 give the relative path A\x.mp3, stored with
        // backslashes.
        var rel = Path.GetRelativePath(Combine(root, ""), newPath).Replace('/', '\\');
        // Last write time in milliseconds since the Unix epoch; it goes with size and relative
        // path into Scanner.Fingerprint.
        var mtime = (long)(fi.LastWriteTimeUtc - DateTime.UnixEpoch).TotalMilliseconds;
        var newFp = Scanner.Fingerprint(rel, fi.Length, mtime);
        var sourceId = Scanner.SourceId(root);
        // Every statement below shares this transaction; throwing before Commit disposes it and
        // rolls everything back.
        using var tx = c.BeginTransaction();
        void Run(string sql)
        {
            // Every statement gets the full parameter set; the source root is stored with one
            // trailing backslash, and the label is the root folder's name.
            using var cmd = Cmd(c, sql, ("$old", fp), ("$new", newFp), ("$sid", sourceId), ("$root", root.TrimEnd('\\', '/') + "\\"),
                ("$label", new DirectoryInfo(root.TrimEnd('\\', '/')).Name), ("$rel", rel), ("$size", fi.Length), ("$mtime", mtime), ("$now", Now()));
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        // Creates the target source only when its id is new; an existing source keeps its root and
        // label.
        Run("INSERT OR IGNORE INTO source(id, kind, root, label, added_at) VALUES($sid, 'local', $root, $label, $now)");
        using (var has = Cmd(c, "SELECT count(*) FROM asset WHERE fingerprint = $old", ("$old", fp)))
        {
            has.Transaction = tx;
            // A missing asset aborts after only the source insert, which the rollback undoes.
            if (Convert.ToInt32(has.ExecuteScalar()) == 0) throw new InvalidOperationException("库里没有这首：" + fp);
        }
        Run("DELETE FROM location WHERE fingerprint = $old");   // 先删：location 外键指着旧指纹
        Run("UPDATE asset SET fingerprint = $new, size = $size, mtime_ms = $mtime, updated_at = $now WHERE fingerprint = $old");
        // With an unchanged fingerprint the related rows already point at it. Otherwise UPDATE OR
        // REPLACE lets a row moved onto the new fingerprint displace a conflicting row already
        // there.
        if (newFp != fp)
            foreach (var t in new[] { "progress", "favorite", "lyric", "play_event", "playlist_item", "enrich_cache" })
                Run($"UPDATE OR REPLACE {t} SET fingerprint = $new WHERE fingerprint = $old");
        // Registers a single live location under the new fingerprint and source; every earlier
        // location of the track was deleted above.
        Run("INSERT OR REPLACE INTO location(path, fingerprint, source_id, missing) VALUES($rel, $new, $sid, 0)");
        tx.Commit();
        return newFp;
    }

    /// <summary>只删库里这首的记录（位置、资料、进度、歌词、歌单项…），不删文件。</summary>
    public static bool RemoveTrack(string fp)
    {
        try
        {
            // Rows that reference the fingerprint are deleted before the asset itself.
            Exec("""
DELETE FROM location WHERE fingerprint = $fp; DELETE FROM progress WHERE fingerprint = $fp; DELETE FROM favorite WHERE fingerprint = $fp;
DELETE FROM lyric WHERE fingerprint = $fp; DELETE FROM play_event WHERE fingerprint = $fp; DELETE FROM playlist_item WHERE fingerprint = $fp;
DELETE FROM enrich_cache WHERE fingerprint = $fp; DELETE FROM asset WHERE fingerprint = $fp;
""", ("$fp", fp));
            return true;
        }
        catch (Exception ex) { Program.Log("[remove] " + ex.Message); return false; }
    }

    /// <summary>远程清单来源：这个 id 下原来的全换成这份清单。返回 (入库条数, 清掉的旧条数)。</summary>
    public static (int Count, int Removed) ReplaceRemoteSource(string sourceId, string root, string label, List<RemoteTrack> tracks)
    {
        // One connection and one transaction cover the whole replacement, so a failure part-way
        // leaves the previous list in place.
        using var c = Open();
        using var tx = c.BeginTransaction();
        int Run(string sql, params (string, object?)[] args)
        {
            using var cmd = Cmd(c, sql, args);
            cmd.Transaction = tx;
            return cmd.ExecuteNonQuery();
        }
        var now = Now();
        // An existing source id is switched to remote and gets the new root and label but keeps
        // its added_at, so its place in source order does not change.
        Run("INSERT INTO source(id, kind, root, label, added_at) VALUES($id, 'remote', $root, $label, $now) " +
            "ON CONFLICT(id) DO UPDATE SET kind = 'remote', root = $root, label = $label", ("$id", sourceId), ("$root", root), ("$label", label), ("$now", now));
        // Must run before the locations are deleted because the subquery finds this source's
        // assets through them; an asset also located in another source survives.
        var removed = Run("DELETE FROM asset WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id) " +
            "AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = asset.fingerprint AND l2.source_id <> $id)", ("$id", sourceId));
        Run("DELETE FROM location WHERE source_id = $id", ("$id", sourceId));
        var count = 0;
        foreach (var t in tracks)
        {
            // INSERT OR IGNORE keeps any asset that already exists, metadata included, and only
            // adds unknown ids.
            Run("""
INSERT OR IGNORE INTO asset(fingerprint, kind, title, norm_title, artist, album, duration_ms, size, mtime_ms, codec, added_at, updated_at)
VALUES($fp, 'audio', $title, $norm, $artist, $album, $dur, 0, 0, $codec, $now, $now)
""", ("$fp", t.Id), ("$title", t.Title), ("$norm", t.Title.ToLowerInvariant()), ("$artist", t.Artist), ("$album", t.Album),
                ("$dur", t.DurationMs), ("$codec", t.Codec), ("$now", now));
            // count grows only by location rows actually inserted, so a row ignored by a conflict
            // is not counted.
            count += Run("INSERT OR IGNORE INTO location(path, fingerprint, source_id, missing) VALUES($path, $fp, $id, 0)",
                ("$path", t.Url), ("$fp", t.Id), ("$id", sourceId));
        }
        tx.Commit();
        return (count, removed);
    }

    // ------------------------------------------------------------------ 缓存与维护

    /// <summary>dir 落在哪个曲库来源里就返回那个来源的名字，不在任何来源里返回 null。</summary>
    public static string? CacheDirConflict(string dir) =>
        Sources().FirstOrDefault(s => s.Kind != "remote" && Within(dir, s.Root)) is { } s
            ? (string.IsNullOrWhiteSpace(s.Label) ? s.Root : s.Label) : null;

    /// <summary>只删缓存目录里的 *.img（封面与歌手头像），返回删了几个。</summary>
    public static int ClearCache()
    {
        var dir = CacheDir;
        if (!Directory.Exists(dir)) return 0;
        var n = 0;
        // The file list is taken in full before deleting, the search reaches subfolders such as
        // mirrors, and files that cannot be deleted are skipped and not counted.
        foreach (var f in Directory.EnumerateFiles(dir, "*.img", SearchOption.AllDirectories).ToList())
            try { File.Delete(f); n++; } catch { }
        return n;
    }

    /// <summary>--schema：每张表的列（主键打 *）和行数，末尾一行 Schema.Describe。</summary>
    public static string SchemaDump()
    {
        using var c = Open();
        var sb = new StringBuilder("db = " + DbPath + "\n");
        List<string> tables;
        using (var cmd = Cmd(c, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name")) tables = Strings(cmd);
        foreach (var t in tables)
        {
            var cols = new List<string>();
            // table_info returns one row per column: the name at index 1, the declared type at 2,
            // and at 5 the primary-key position, which is 0 for non-key columns.
            using (var cmd = Cmd(c, $"PRAGMA table_info(\"{t}\")"))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) cols.Add(r.GetString(1) + " " + r.GetString(2) + (r.GetInt32(5) > 0 ? "*" : ""));
            using var count = Cmd(c, $"SELECT count(*) FROM \"{t}\"");
            sb.AppendLine($"{t}({string.Join(", ", cols)}) rows={count.ExecuteScalar()}");
        }
        sb.Append(Schema.Describe());
        return sb.ToString();
    }

    /// <summary>--dbcheck：拿第一首写一笔进度、读回来比对，再把原来的进度还回去。</summary>
    public static string SelfTestProgress()
    {
        // Tests the first track in library order; an empty library is reported instead of tested.
        var t = LoadTracks(0, 1).FirstOrDefault();
        if (t is null) return $"[dbcheck] db={DbPath} 库里没有曲目，跳过";
        using var c = Open();
        object?[]? old = null;
        // The existing progress row, if any, is kept column by column so it can be put back
        // exactly, updated_at included.
        using (var cmd = Cmd(c, "SELECT position_ms, duration_ms, finished, updated_at FROM progress WHERE fingerprint = $fp", ("$fp", t.Fingerprint)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { old = new object?[4]; for (int i = 0; i < 4; i++) old[i] = r.IsDBNull(i) ? null : r.GetValue(i); }
        // Example: a stored position of 5000 ms writes 6234 and expects to read 6234 back.
        var want = t.PositionMs + 1234;
        SaveProgress(t.Fingerprint, want, t.DurationMs, false);
        var got = TrackByFingerprint(t.Fingerprint)?.PositionMs;
        // With no earlier progress row, the test row is deleted; otherwise the saved values are
        // written back.
        if (old is null) Exec("DELETE FROM progress WHERE fingerprint = $fp", ("$fp", t.Fingerprint));
        else Exec("UPDATE progress SET position_ms = $p, duration_ms = $d, finished = $f, updated_at = $u WHERE fingerprint = $fp",
                  ("$fp", t.Fingerprint), ("$p", old[0]), ("$d", old[1]), ("$f", old[2]), ("$u", old[3]));
        var back = TrackByFingerprint(t.Fingerprint)?.PositionMs;
        return $"[dbcheck] db={DbPath} fp={t.Fingerprint} 写={want} 读回={got} 一致={got == want} 已还原={back == t.PositionMs}";
    }

    // ------------------------------------------------------------------ 内部

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static SqliteConnection Open()
    {
        // Runs before every connection, including each single Exec, Scalar and Query call.
        Schema.Ensure();
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        c.Open();
        using var pragma = c.CreateCommand();
        // Waits up to 4000 ms for another connection's lock before a statement fails as busy.
        pragma.CommandText = "PRAGMA busy_timeout=4000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    private static SqliteCommand Cmd(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull so it reaches SQLite as NULL.
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Returns the number of changed rows, using and closing its own connection.
    /// </summary>
    private static int Exec(string sql, params (string, object?)[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    private static object? Scalar(string sql, params (string, object?)[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        var v = cmd.ExecuteScalar();
        // A NULL result becomes null, and a query that returns no row also gives null, so callers
        // cannot tell the two apart.
        return v is DBNull ? null : v;
    }

    private static List<string> Strings(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    private static List<Track> Query(string sql, params (string, object?)[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<Track>();
        string? S(int i) => r.IsDBNull(i) ? null : r.GetString(i);
        int? I(int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
        // Column positions follow Cols. Path joins the source root (15) with the stored location
        // path (14), and column 19 is the favorite flag computed as 0 or 1.
        while (r.Read())
            list.Add(new Track
            {
                Fingerprint = r.GetString(0), Title = r.GetString(1), Artist = S(2), Album = S(3), Genre = S(4),
                DurationMs = I(5) ?? 0, Year = I(6), TrackNo = I(7), Codec = S(8), SampleRate = I(9), BitDepth = I(10),
                CoverUrl = S(11), Py = S(12), AddedAt = r.GetInt64(13),
                Path = Combine(r.GetString(15), r.GetString(14)), SourceRoot = r.GetString(15), SourceLabel = r.GetString(16),
                PositionMs = I(17) ?? 0, Finished = (I(18) ?? 0) == 1, Favorite = r.GetInt32(19) == 1,
            });
        return list;
    }

    private static List<(string Id, string Root)> SourcesOf(SqliteConnection c, string fp)
    {
        // Unlike the listing queries, this includes locations marked missing.
        using var cmd = Cmd(c, "SELECT s.id, s.root FROM location l JOIN source s ON s.id = l.source_id WHERE l.fingerprint = $fp", ("$fp", fp));
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string)>();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>path 是 root 本身或在它底下（分隔符两种写法都认，不分大小写）。</summary>
    internal static bool Within(string path, string root)
    {
        // Combine with an empty root only normalizes separators. Example: D:/M/A against root
        // D:\M\ compares D:\M\A with D:\M and matches at the separator; D:\Music does not match
        // D:\M, and an empty root matches nothing.
        var p = Combine("", path).TrimEnd(Path.DirectorySeparatorChar);
        var r = Combine("", root).TrimEnd(Path.DirectorySeparatorChar);
        return r.Length > 0 && p.StartsWith(r, StringComparison.OrdinalIgnoreCase)
               && (p.Length == r.Length || p[r.Length] == Path.DirectorySeparatorChar);
    }

    // ------------------------------------------------------------------ 在线补全

    /// <summary>
    /// 套用一条在线候选（--enrichcheck）：Online.CanAutoApply 信得过才写，按机器写入的规矩（不盖人工锁、不换本地封面）；
    /// 库里真有字段变了才是 true。
    /// </summary>
    public static bool ApplyCandidateDetail(Track t, Candidate c)
    {
        if (!Online.CanAutoApply(t, c)) return false;
        // 库里还没有的（--enrichcheck 拿来试的那首）先按路径登记进来：来源是它所在的目录，探针事后按 Scanner.SourceIdFor 撤掉。
        if (TrackByFingerprint(t.Fingerprint) is null)
        {
            // The probe source is the file's folder with one trailing backslash and the location
            // stores only the file name, so Combine rebuilds the original path from the two.
            var dir = (Path.GetDirectoryName(t.Path) ?? "").TrimEnd('\\', '/');
            Exec("""
INSERT OR IGNORE INTO source(id, kind, root, label, added_at) VALUES($sid, 'local', $root, $label, $now);
INSERT OR IGNORE INTO asset(fingerprint, kind, title, norm_title, artist, album, duration_ms, size, mtime_ms, added_at, updated_at)
VALUES($fp, 'audio', $title, $norm, $artist, $album, $dur, 0, 0, $now, $now);
INSERT OR IGNORE INTO location(path, fingerprint, source_id, missing) VALUES($path, $fp, $sid, 0);
""", ("$sid", Scanner.SourceIdFor(t.Path)), ("$root", dir + "\\"), ("$label", Path.GetFileName(dir)), ("$fp", t.Fingerprint), ("$title", t.Title),
                 ("$norm", t.Title.ToLowerInvariant()), ("$artist", t.Artist), ("$album", t.Album), ("$dur", t.DurationMs), ("$path", Path.GetFileName(t.Path)), ("$now", Now()));
        }
        // Snapshot for the change check; it is null if the track still cannot be listed.
        var before = TrackByFingerprint(t.Fingerprint);
        if (before is null) return false;
        // Year and genre fall back to the stored values and the track number passes through
        // unchanged; an empty cover URL becomes null so the stored cover is kept.
        SaveDetail(t.Fingerprint, c.Title, c.Artist, c.Album, c.Year ?? before.Year, before.TrackNo, c.Genre ?? before.Genre,
                   string.IsNullOrEmpty(c.CoverUrl) ? null : c.CoverUrl, human: false);
        var after = TrackByFingerprint(t.Fingerprint);
        // True only when one of the six compared fields differs between the two reads.
        return after != null && (after.Title != before.Title || after.Artist != before.Artist || after.Album != before.Album
                               || after.Year != before.Year || after.Genre != before.Genre || after.CoverUrl != before.CoverUrl);
    }

    /// <summary>详情补全拿到的一袋字段存进 enrich_cache（同一个键同一家只留最新一份）。</summary>
    public static void PutDetail(string key, Metadata.Fields fields) =>
        Exec("INSERT OR REPLACE INTO enrich_cache(fingerprint, source, payload, fetched_at) VALUES($fp, $src, $payload, $now)",
             ("$fp", key), ("$src", fields.Source ?? ""), ("$payload", JsonSerializer.Serialize(fields)), ("$now", Now()));

    /// <summary>这个键最新存的那份详情；没存过就是空袋。</summary>
    public static Metadata.Fields GetDetail(string key) =>
        Scalar("SELECT payload FROM enrich_cache WHERE fingerprint = $fp ORDER BY fetched_at DESC LIMIT 1", ("$fp", key)) is string json
            ? JsonSerializer.Deserialize<Metadata.Fields>(json) ?? new() : new();
}
