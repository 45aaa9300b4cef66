/*
 * Walks a folder tree for audio files, reads each file's tags and audio properties, and writes
 * them into a SQLite library as an asset row keyed by a fingerprint plus a location row tying that
 * fingerprint to a source folder. Scan first marks every existing location of the source as
 * missing, then clears the mark on each file it finds again, so rows still marked afterwards are
 * the files that are gone. AddSource counts the audio files and then runs Scan, turning its
 * per-file log lines into progress reports. RemoveSource deletes a source and any data whose
 * fingerprint no other source still locates.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TagLib;

namespace Elteren;

/// <summary>
/// 扫描器：递归枚举音频文件，raw 读标签落 asset，失联标记留 location。
/// </summary>
public static class Scanner
{
    /// <summary>
    /// Lowercase extensions with the dot; both Scan and AddSource compare against them after
    /// lowercasing, so ".MP3" matches.
    /// </summary>
    public static readonly string[] Exts = { ".mp3", ".flac", ".m4a", ".wav", ".aac", ".ogg", ".opus", ".wma", ".ape", ".aif", ".aiff", ".dsf", ".dff" };

    static readonly string[] JunkDirs = { "@eadir", "#recycle", "$recycle.bin", "system volume information", ".ds_store", "thumbs.db", "desktop.ini", ".onewu", ".git", ".svn", "node_modules" };
    static bool SkipDir(string name) => JunkDirs.Contains(name.ToLowerInvariant()) || name.StartsWith('@') || name.StartsWith('#');

    /// <summary>
    /// Slashes at the end are trimmed and exactly one backslash added, so "C:\m", "C:\m\" and
    /// "C:\m/" all give "local:C:\m\".
    /// </summary>
    public static string SourceId(string root) => "local:" + root.TrimEnd('\\', '/') + "\\";

    /// <summary>单个文件归在它所在目录这个来源下，例如 C:\m\a.mp3 → local:C:\m\。</summary>
    public static string SourceIdFor(string path) => SourceId(Path.GetDirectoryName(path) ?? path);

    /// <summary>
    /// Hashes the text "size:mtime:relPath" with SHA-1 into 40 lowercase hex chars; e.g. size 1000,
    /// mtime 5000 and "a\b.mp3" hash "1000:5000:a\b.mp3". Moving, renaming or touching a file
    /// therefore gives it a new fingerprint.
    /// </summary>
    public static string Fingerprint(string relPath, long size, long mtimeMs) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{size}:{mtimeMs}:{relPath}"))).ToLowerInvariant();

    /// <summary>
    /// Throws if the root does not exist; otherwise returns how many audio files were written and
    /// how many locations of this source stayed missing.
    /// </summary>
    public static ScanResult Scan(string root, Action<string>? log = null, string kind = "local", string? label = null)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        var result = new ScanResult { Root = root };
        var sourceId = SourceId(root);
        // An empty or blank label falls back to the root folder's own name.
        var name = string.IsNullOrWhiteSpace(label) ? new DirectoryInfo(root).Name : label;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        using var c = Open();

        // 本卷先全标失联，扫到的再洗白
        using (var cmd = c.CreateCommand())
        {
            // Upsert keeps the original added_at of an existing source and only refreshes root,
            // label and kind.
            cmd.CommandText = "INSERT INTO source(id, kind, root, label, added_at) VALUES($id, $kind, $root, $label, $at) " +
                              "ON CONFLICT(id) DO UPDATE SET root = $root, label = $label, kind = $kind";
            cmd.Parameters.AddWithValue("$id", sourceId);
            cmd.Parameters.AddWithValue("$kind", kind);
            cmd.Parameters.AddWithValue("$root", root.TrimEnd('\\', '/') + "\\");
            cmd.Parameters.AddWithValue("$label", name);
            cmd.Parameters.AddWithValue("$at", now);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = c.CreateCommand())
        {
            // Everything found below gets reset to missing = 0, so this must run before the file
            // loop.
            cmd.CommandText = "UPDATE location SET missing = 1 WHERE source_id = $id";
            cmd.Parameters.AddWithValue("$id", sourceId);
            cmd.ExecuteNonQuery();
        }

        foreach (var path in Enumerate(root))
        {
            // Relative paths are stored with backslashes so the same file keeps one form whatever
            // separator the OS returns.
            var rel = Path.GetRelativePath(root, path).Replace('/', '\\');
            if (!Exts.Contains(Path.GetExtension(path).ToLowerInvariant())) continue;
            var fi = new FileInfo(path);
            // Milliseconds since the Unix epoch, with the fractional part truncated by the cast;
            // the same value is stored in mtime_ms.
            var fp = Fingerprint(rel, fi.Length, (long)(fi.LastWriteTimeUtc - DateTime.UnixEpoch).TotalMilliseconds);
            var meta = ReadTags(path, fi, root);

            // One transaction per file: each file is committed on its own, so if a later file
            // throws, the earlier ones stay written and the files not yet reached keep missing =
            // 1.
            using var tx = c.BeginTransaction();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // On conflict, artist, album and genre prefer the new tag value and fall back to
                // the stored one, while year and track keep the stored value and only fill in from
                // the file when it is NULL.
                cmd.CommandText =
                    @"INSERT INTO asset(fingerprint, kind, title, norm_title, artist, album, year, track_no,
                  duration_ms, size, mtime_ms, codec, bitrate, sample_rate, bit_depth,
                  channels, has_cover, added_at, updated_at, genre)
VALUES($fp, 'audio', $title, $norm, $artist, $album, $year, $track,
       $dur, $size, $mtime, $codec, $bitrate, $rate, $bits,
       $ch, $cover, $at, $at, $genre)
ON CONFLICT(fingerprint) DO UPDATE SET
    size = excluded.size, mtime_ms = excluded.mtime_ms, updated_at = excluded.updated_at,
    -- 标签文本也要刷新：老版本把 GBK 当 Latin-1 存进来过，重扫就是一次修字的机会。
    -- 但手改/补全过的行（meta_edited=1）不能被文件标签盖回去。
    title = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.title ELSE excluded.title END,
    norm_title = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.norm_title ELSE excluded.norm_title END,
    artist = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.artist ELSE COALESCE(excluded.artist, asset.artist) END,
    album = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.album ELSE COALESCE(excluded.album, asset.album) END,
    genre = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.genre ELSE COALESCE(excluded.genre, asset.genre) END,
    year = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.year ELSE COALESCE(asset.year, excluded.year) END,
    track_no = CASE WHEN COALESCE(asset.meta_edited, 0) = 1 THEN asset.track_no ELSE COALESCE(asset.track_no, excluded.track_no) END,
    has_cover = excluded.has_cover";
                cmd.Parameters.AddWithValue("$fp", fp);
                cmd.Parameters.AddWithValue("$title", meta.Title);
                // norm_title is the title lowercased with the invariant culture.
                cmd.Parameters.AddWithValue("$norm", meta.Title.ToLowerInvariant());
                cmd.Parameters.AddWithValue("$artist", (object?)meta.Artist ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$album", (object?)meta.Album ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$year", (object?)meta.Year ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$track", (object?)meta.Track ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$dur", meta.DurationMs);
                cmd.Parameters.AddWithValue("$size", fi.Length);
                cmd.Parameters.AddWithValue("$mtime", (long)(fi.LastWriteTimeUtc - DateTime.UnixEpoch).TotalMilliseconds);
                cmd.Parameters.AddWithValue("$codec", (object?)meta.Codec ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$bitrate", (object?)meta.Bitrate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$rate", (object?)meta.SampleRate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$bits", (object?)meta.BitDepth ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ch", (object?)meta.Channels ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cover", meta.HasCover ? 1 : 0);
                cmd.Parameters.AddWithValue("$at", now);
                cmd.Parameters.AddWithValue("$genre", (object?)meta.Genre ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // Removes the old row in either slash form, so a path stored earlier as "a/b.mp3"
                // is replaced by "a\b.mp3" instead of lingering as missing.
                cmd.CommandText = "DELETE FROM location WHERE source_id = $id AND (path = $path OR path = $slash)";
                cmd.Parameters.AddWithValue("$id", sourceId);
                cmd.Parameters.AddWithValue("$path", rel);
                cmd.Parameters.AddWithValue("$slash", rel.Replace('\\', '/'));
                cmd.ExecuteNonQuery();
                // Reuses the command, so $id and $path from the delete are still bound; only $fp
                // is added.
                cmd.CommandText = "INSERT INTO location(path, fingerprint, source_id, missing) VALUES($path, $fp, $id, 0)";
                cmd.Parameters.AddWithValue("$fp", fp);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            // Counts every audio file written, whether its asset row was new or updated.
            result.Added++;
            log?.Invoke("+ " + rel);
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT count(*) FROM location WHERE source_id = $id AND missing = 1";
            cmd.Parameters.AddWithValue("$id", sourceId);
            // Rows left at missing = 1 are locations not seen in this pass.
            result.Missing = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        return result;
    }

    public static void RemoveSource(string id)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Each dependent table loses only fingerprints this source holds and no other source also
        // locates, so a track shared with another source survives. Asset is deleted after the
        // dependent tables, and location and source come last, because every subquery reads
        // location to find the fingerprints.
        cmd.CommandText = @"DELETE FROM progress    WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = progress.fingerprint AND l2.source_id <> $id);
DELETE FROM favorite    WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = favorite.fingerprint AND l2.source_id <> $id);
DELETE FROM lyric       WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = lyric.fingerprint AND l2.source_id <> $id);
DELETE FROM play_event  WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = play_event.fingerprint AND l2.source_id <> $id);
DELETE FROM playlist_item WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = playlist_item.fingerprint AND l2.source_id <> $id);
DELETE FROM enrich_cache WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = enrich_cache.fingerprint AND l2.source_id <> $id);
DELETE FROM asset       WHERE fingerprint IN (SELECT fingerprint FROM location WHERE source_id = $id)
                              AND NOT EXISTS (SELECT 1 FROM location l2 WHERE l2.fingerprint = asset.fingerprint AND l2.source_id <> $id);
DELETE FROM location WHERE source_id = $id;
DELETE FROM source   WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>远程文件夹入库时扫的目录：镜像目录（直连的则是共享目录本身）。</summary>
    public static SourceDescriptor SourceFor(string root) => new(root, StoreLabel(root) ?? root);

    /// <summary>
    /// 把远程文件夹拉下来的目录扫进库：先数一遍音频文件好报总数，再走 Scan。镜像目录记成 mirror，
    /// 不混进本地来源；来源名用那条远程文件夹自己的 Label，「文件夹」页才认得出是哪一条。
    /// </summary>
    public static ScanProgress AddSource(string root, IProgress<ScanProgress> progress)
    {
        // Walks the tree once just to get a total for progress, applying the same extension filter
        // as Scan.
        int total = Enumerate(root).Count(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()));
        int done = 0;
        // Scan logs "+ " plus the relative path, so line[2..] leaves the path; done goes up once
        // per written file. Mirror roots are stored with kind "mirror", others as "local".
        var r = Scan(root, line => progress.Report(new(++done, total, line[2..])), Library.IsMirrorRoot(root) ? "mirror" : "local", StoreLabel(root));
        // AddedTracks is Scan's count, and CurrentFile is empty to mark the end.
        return new(r.Added, total, "");
    }

    /// <summary>Pull 记下的 ScannedRoot 就是这个目录的那条远程文件夹的名字；找不到是 null。</summary>
    static string? StoreLabel(string root)
        => RemoteStore.Load().FirstOrDefault(s => s.ScannedRoot.Length > 0 && SourceId(s.ScannedRoot) == SourceId(root))?.Label;

    // ---- helpers ----

    static IEnumerable<string> Enumerate(string root)
    {
        // Depth-first with an explicit stack; each directory's files come before anything below
        // it, and subfolders are visited in reverse of the order listed. The root itself is never
        // checked by SkipDir.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] files, subs;
            // A directory that cannot be listed is skipped quietly along with everything below it.
            try { files = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch { continue; }
            foreach (var f in files) yield return f;
            foreach (var s in subs) if (!SkipDir(Path.GetFileName(s))) stack.Push(s);
        }
    }

    /// <summary>标签：TagLib# 读标题/艺人/专辑/年/音轨/时长/封面；不依赖外部程序。</summary>
    sealed class TagMeta
    {
        /// <summary>
        /// Title is never null: it starts as the file name and stays that way unless a tag gives a
        /// non-blank one; nullable fields are written as NULL.
        /// </summary>
        public string Title = "";
        public string? Artist, Album, Genre;
        public int? Year, Track;
        public int DurationMs;
        public string? Codec;
        public int? Bitrate, SampleRate, BitDepth, Channels;
        public bool HasCover;
    }

    static TagMeta ReadTags(string path, FileInfo info, string root)
    {
        // Defaults hold if tag reading fails: title from the file name, codec from the extension,
        // duration 0.
        var m = new TagMeta
        {
            Title = Path.GetFileNameWithoutExtension(path),
            DurationMs = 0,
            Codec = CodecName(Path.GetExtension(path)),
        };
        try
        {
            // Any exception from opening or reading the file is logged and the defaults and fields
            // read so far are kept.
            using var f = TagLib.File.Create(path);
            var t = f.Tag;
            if (!string.IsNullOrWhiteSpace(t.Title)) m.Title = Text.Repair(t.Title.Trim());
            // The performer is used first and the album artist only when it is null.
            var artist = t.FirstPerformer ?? t.FirstAlbumArtist;
            if (!string.IsNullOrWhiteSpace(artist)) m.Artist = Text.Repair(artist.Trim());
            if (!string.IsNullOrWhiteSpace(t.Album)) m.Album = Text.Repair(t.Album.Trim());
            if (!string.IsNullOrWhiteSpace(t.FirstGenre)) m.Genre = Text.Repair(t.FirstGenre.Trim());
            if (t.Year > 0) m.Year = (int)t.Year;
            if (t.Track > 0) m.Track = (int)t.Track;
            m.DurationMs = (int)f.Properties.Duration.TotalMilliseconds;
            // Zero or negative property values become null so they are stored as NULL rather than
            // 0.
            m.Bitrate = f.Properties.AudioBitrate > 0 ? f.Properties.AudioBitrate : null;
            m.SampleRate = f.Properties.AudioSampleRate > 0 ? f.Properties.AudioSampleRate : null;
            m.BitDepth = f.Properties.BitsPerSample > 0 ? f.Properties.BitsPerSample : null;
            m.Channels = f.Properties.AudioChannels > 0 ? f.Properties.AudioChannels : null;
            m.HasCover = t.Pictures.Length > 0;
        }
        catch (Exception ex) { Program.Log("[scan] tags failed " + path + ": " + ex.Message); }

        // 目录兜底（tags 空的命名化合集，Emby 的 which.cd 之类）
        var parent = Path.GetDirectoryName(path);
        var parentName = parent == null ? "" : Path.GetFileName(parent);
        var grand = parent == null ? null : Path.GetDirectoryName(parent);
        var grandName = grand == null ? "" : Path.GetFileName(grand);
        var rootTrimmed = Path.TrimEndingDirectorySeparator(root);
        // atRoot is true when the file sits in the root or one level below it, i.e. its parent or
        // grandparent is the root, so neither the root's name nor a folder above it is taken as artist.
        bool atRoot = grand != null && (string.Equals(Path.TrimEndingDirectorySeparator(grand), rootTrimmed, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(Path.TrimEndingDirectorySeparator(parent!), rootTrimmed, StringComparison.OrdinalIgnoreCase));
        // For C:\m\Artist\Album\x.mp3 with empty tags, the album becomes "Album"; a folder like
        // "Vol.1" counts as having an extension and is not used.
        if (string.IsNullOrWhiteSpace(m.Album) && parentName.Length > 1 && !Path.HasExtension(parentName)) m.Album = parentName;
        // 直接放在媒体夹（/歌曲库/xxx.mp3）不把媒体夹名当艺人
        if (!atRoot && string.IsNullOrWhiteSpace(m.Artist) && grandName.Length > 1 && !Path.HasExtension(grandName)) m.Artist = grandName;
        // With root C:\m, C:\m\Album\x.mp3 has the root as grandparent, so atRoot holds and the
        // artist stays empty; C:\m\Artist\Album\x.mp3 gets artist "Artist" when tags lack one.
        return m;
    }

    /// <summary>
    /// Unlisted extensions become their uppercased text without the dot, e.g. ".dsf" gives "DSF"
    /// and ".opus" gives "OPUS".
    /// </summary>
    static string CodecName(string ext) => ext.ToLowerInvariant() switch
    {
        ".mp3" => "MPEG 1 Layer 3",
        ".flac" => "FLAC",
        ".m4a" or ".aac" => "AAC",
        ".wav" => "PCM",
        ".ogg" => "Vorbis",
        ".wma" => "WMA",
        ".ape" => "APE",
        _ => ext.TrimStart('.').ToUpper(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Makes sure the schema exists on every open; the caller owns and disposes the connection.
    /// </summary>
    static SqliteConnection Open()
    {
        Schema.Ensure();
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Library.DbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString());
        c.Open();
        using var pragma = c.CreateCommand();
        // WAL lets readers work during the scan's writes, and busy_timeout makes a locked database
        // wait up to 4000 ms before failing.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=4000;";
        pragma.ExecuteNonQuery();
        return c;
    }
}

/// <summary>
/// Returned by Scan; Added counts files written in this pass and Missing counts location rows of
/// the source not found.
/// </summary>
public sealed class ScanResult
{
    public required string Root { get; init; }
    public int Added { get; set; }
    public int Missing { get; set; }
    public override string ToString() => $"{Root}: 收录 {Added} 首，失联 {Missing} 条";
}

/// <summary>要扫进库的一个目录和它的来源名。</summary>
public sealed record SourceDescriptor(string Root, string Label);

/// <summary>扫描进度：扫进了几首、一共几个音频文件、正在扫哪个。</summary>
public sealed record ScanProgress(int AddedTracks, int TotalFiles, string CurrentFile);
