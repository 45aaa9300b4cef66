using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Elteren.Tests;

/// <summary>
/// The data layer as the program joins it: Scanner fills a temporary library (ELTEREN_LIBRARY), Library reads and
/// edits it, Organizer moves files, Schema migrates an old library. Audio files are tiny WAVs tagged with TagLib.
/// </summary>
[Collection("Library")]
public class LibraryTests
{
    private static string Fresh()
    {
        var dir = Repo.TempDir();
        Environment.SetEnvironmentVariable("ELTEREN_LIBRARY", Path.Combine(dir, "library.db"));
        // Schema.Ensure runs once per process; every test here has its own library file.
        typeof(Schema).GetField("_state", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
        return dir;
    }

    private static void Wav(string path, string title, string artist, string album, uint track)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        const int n = 1600;   // 0.2 s of 8 kHz 8-bit mono silence
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8); w.Write("data"u8); w.Write(n); w.Write(new byte[n]);
        }
        using var f = TagLib.File.Create(path);
        f.Tag.Title = title; f.Tag.Performers = new[] { artist }; f.Tag.Album = album; f.Tag.Track = track;
        f.Save();
    }

    /// <summary>music/专辑A/一.wav 二.wav (甲), music/单曲/三.wav (乙), scanned like --scan does.</summary>
    private static string Scanned(string dir)
    {
        var root = Path.Combine(dir, "music");
        Wav(Path.Combine(root, "专辑A", "一.wav"), "一", "甲", "专辑A", 1);
        Wav(Path.Combine(root, "专辑A", "二.wav"), "二", "甲", "专辑A", 2);
        Wav(Path.Combine(root, "单曲", "三.wav"), "三", "乙", "单曲", 0);
        Scanner.Scan(root, null, "local", null);
        return root;
    }

    private static long Ask(string sql)
    {
        using var c = new SqliteConnection($"Data Source={Library.DbPath};Mode=ReadOnly;Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    [Fact]
    public void ScanThenLoadCountsAddedMissingAndOneTrackPerFingerprint()
    {
        var dir = Fresh();
        var root = Scanned(dir);
        var r = Scanner.Scan(root, null, "local", null);
        Assert.Equal((3, 0), (r.Added, r.Missing));
        // The same relative path, size and time under a second root is the same track.
        var src = Path.Combine(root, "专辑A", "一.wav");
        var copy = Path.Combine(dir, "copy", "专辑A", "一.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(src, copy);
        File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(src));
        Scanner.Scan(Path.Combine(dir, "copy"), null, "local", null);

        var data = Library.Load();
        Assert.Null(data.Error);
        Assert.Equal(3, data.Tracks.Count);
        Assert.Equal(3, Library.TotalTracks());
        Assert.Equal(2, data.Sources.Count);
        Assert.Equal(2, data.Albums.Single(a => a.Name == "专辑A").Tracks.Count);
        var one = data.Tracks.Single(t => t.Title == "一");
        Assert.Equal(("甲", 1), (one.Artist, one.TrackNo));
        Assert.True(File.Exists(one.Path));

        File.Delete(Path.Combine(root, "单曲", "三.wav"));
        Assert.Equal(1, Scanner.Scan(root, null, "local", null).Missing);
        Assert.Equal(2, Library.Load().Tracks.Count);
    }

    [Fact]
    public void ListingSearchPagingAndNeighbours()
    {
        Scanned(Fresh());
        var all = Library.LoadAll();
        var fps = all.Select(t => t.Fingerprint).ToList();
        Assert.Equal(fps, Library.LoadTracks(0, 2).Concat(Library.LoadTracks(2, 600)).Select(t => t.Fingerprint));
        Assert.Equal(new[] { "一", "二" }, Library.SearchTracks("甲", 0, int.MaxValue).Select(t => t.Title));
        Assert.Single(Library.SearchTracks("甲", 1, 600));
        Assert.Equal(2, Library.CountSearch("甲"));
        Assert.Equal(Enumerable.Reverse(fps), Library.TracksByFingerprint(Enumerable.Reverse(fps).ToList()).Select(t => t.Fingerprint));
        Assert.Null(Library.TrackByFingerprint("nope"));
        // Next steps forward through the library order, previous steps back and wraps around.
        Assert.Equal(fps[1], Library.NeighborTrack(fps[0], forward: true)!.Fingerprint);
        Assert.Equal(fps[2], Library.NeighborTrack(fps[0], false)!.Fingerprint);
        Assert.Equal(fps[0], Library.NeighborTrack(fps[2], forward: true)!.Fingerprint);
    }

    [Fact]
    public void AlbumArtistAndFolderSummaries()
    {
        Scanned(Fresh());
        var album = Library.AlbumSummaries().Single(a => a.Name == "专辑A");
        Assert.Equal(("甲", 2), (album.Artist, album.Count));
        Assert.Equal(new[] { ("乙", 1), ("甲", 2) }, Library.ArtistSummaries().Select(g => (g.Name, g.Count)));
        Assert.Equal(2, Library.TracksOf("album", "专辑A").Count);
        Assert.Equal((0, 2, 2), Library.MetaCounts());

        var folders = Library.FolderSummaries();
        Assert.Equal(new[] { "专辑A", "单曲" }, folders.Select(f => f.Dir));
        Assert.Equal(3, folders.Sum(f => f.TrackCount));
        foreach (var (id, _, _, dir, total) in folders) Assert.Equal(total, Library.TracksOfFolder(id, dir).Count);
        Assert.Equal(3, Library.TracksOfFolder(folders[0].SourceId, "").Count);
        Assert.Equal(("盘A/专辑0", "", "a/b"), (Library.DirOfRel("盘A\\专辑0\\x.mp3"), Library.DirOfRel("x.mp3"), Library.DirOfRel("a/b/")));
    }

    [Fact]
    public void PlaylistsCreateAddOrderRenameRemoveDelete()
    {
        Fresh();
        Assert.Empty(Library.Playlists());
        var id = Library.CreatePlaylist("晚上");
        foreach (var fp in new[] { "c", "a", "c" }) Library.AddToPlaylist(id, fp);
        Assert.Equal(new[] { "c", "a" }, Library.PlaylistItems(id));
        Library.RenamePlaylist(id, "深夜");
        Assert.Equal(new Library.PlaylistInfo(id, "深夜", 2), Library.Playlists().Single());
        Library.RemoveFromPlaylist(id, "c");
        Assert.Equal(new[] { "a" }, Library.PlaylistItems(id));
        Library.DeletePlaylist(id);
        Assert.Empty(Library.Playlists());
        Assert.Empty(Library.PlaylistItems(id));
    }

    [Fact]
    public void SettingsRoundTripAndReadsNeverCreateTheLibrary()
    {
        var dir = Fresh();
        Assert.Null(Library.GetSetting("cacheDir"));
        Assert.Equal(Path.Combine(dir, "cache"), Library.CacheDir);
        Assert.True(Library.IsMirrorRoot(Path.Combine(dir, "cache", "mirrors", "nas") + "\\"));
        Assert.False(Library.IsMirrorRoot(Path.Combine(dir, "cache", "mirrorsX")));
        Assert.Equal((0, 0, 0), Library.MetaCounts());
        Assert.False(Library.DbExists());

        Assert.True(Library.SetSetting("cacheDir", Path.Combine(dir, "c2")));
        Assert.Equal(Path.Combine(dir, "c2"), Library.CacheDir);
        Assert.True(Library.SetSetting("lyricColor", ""));
        Assert.Equal("", Library.GetSetting("lyricColor"));
        Assert.Equal("4", Library.GetSetting("wpf_schema"));
    }

    [Fact]
    public void LyricsTextTimedFlagSourceOffsetAndSidecar()
    {
        var dir = Fresh();
        Library.SaveLyricText("fp", "[00:00.10]一\n[00:05.20]二", "manual", true);
        Assert.Equal(("[00:00.10]一\n[00:05.20]二", "manual"), (Library.LoadLyric("fp"), Library.LyricSource("fp")));
        Assert.Equal(1, Ask("SELECT synced FROM lyric"));
        Library.SaveLyricOffset("fp", 400);
        Library.SaveLyricText("fp", "纯文本", "file", false);
        Assert.Equal((400, 0L), (Library.LoadLyricOffset("fp"), Ask("SELECT synced FROM lyric")));
        Assert.Contains("fp", Library.LyricFingerprints());

        var mp3 = Path.Combine(dir, "歌.mp3");
        File.WriteAllText(Path.ChangeExtension(mp3, ".lrc"), "[00:01.00]侧车", new System.Text.UTF8Encoding(true));
        Assert.Equal("[00:01.00]侧车", Library.ReadSidecarLyric(mp3));
        Assert.Null(Library.ReadSidecarLyric(Path.Combine(dir, "无.mp3")));
    }

    [Fact]
    public void ProgressResumeAndRecentPlays()
    {
        Scanned(Fresh());
        var fps = Library.LoadAll().Select(t => t.Fingerprint).ToList();
        Library.SaveProgress(fps[0], 1000, 5000, false);
        Thread.Sleep(20);
        Library.SaveProgress(fps[1], 2500, 5000, finished: false);
        var last = Library.LastPlayed()!;
        Assert.Equal((fps[1], 2500), (last.Fingerprint, last.PositionMs));
        foreach (var i in new[] { 0, 1, 0 }) Library.RecordPlay(fps[i]);
        Assert.Equal(new[] { fps[0], fps[1] }, Library.RecentFingerprints(5));
    }

    [Fact]
    public void DetailsLockUndoClearAndLocalCover()
    {
        var dir = Fresh();
        Scanned(dir);
        var t = Library.LoadAll()[0];
        var fp = t.Fingerprint;
        var img = Path.Combine(dir, "c.bmp");
        File.WriteAllBytes(img, new byte[] { 1, 2, 3 });
        var saved = Library.SetCoverImage(fp, img)!;
        var local = "local://" + saved;
        Assert.Equal(local, Library.TrackByFingerprint(fp)!.CoverUrl);

        // Machine writes (online apply, int 0) fill details but keep a local cover and leave the row unlocked.
        Library.SaveMetadata(fp, null, null, null, null, coverUrl: "https://e/a.jpg", human: false);
        Library.SaveDetail(fp, "机器", "机", null, 2002, 9, null, "https://e/b.jpg", 0);
        var auto = Library.TrackByFingerprint(fp)!;
        Assert.Equal(("机器", "机", "专辑A", local), (auto.Title, auto.Artist, auto.Album, auto.CoverUrl));
        Assert.False(Library.IsMetaEdited(fp));

        // A human save locks the row; a later machine save only fills what is empty.
        Library.SaveDetail(fp, "手工", "手", "手专", 2001, 3, "流派", null, human: true);
        Library.SaveDetail(fp, "机器2", "机2", null, 1999, null, null, "https://e/c.jpg", human: false);
        var locked = Library.TrackByFingerprint(fp)!;
        Assert.Equal(("手工", "手", 2001, "https://e/c.jpg"), (locked.Title, locked.Artist, locked.Year, locked.CoverUrl));
        Assert.True(Library.IsMetaEdited(fp));
        Library.SetCoverImage(fp, img);
        Library.SaveMetadata(fp, null, null, null, null, coverUrl: "https://e/d.jpg", human: false);
        Assert.Equal(local, Library.TrackByFingerprint(fp)!.CoverUrl);
        Library.SaveMetadata(fp, null, null, null, null, coverUrl: "https://e/d.jpg", human: false, forceCover: true);
        Assert.Equal("https://e/d.jpg", Library.TrackByFingerprint(fp)!.CoverUrl);

        // Undo writes back verbatim, NULLs and the lock included, and keeps the image file.
        Library.RestoreDetail(fp, t.Title, null, null, null, null, null, null, 0);
        var undone = Library.TrackByFingerprint(fp)!;
        Assert.Equal((t.Title, null, null), (undone.Title, undone.Artist, undone.CoverUrl));
        Assert.False(Library.IsMetaEdited(fp));
        Assert.True(File.Exists(saved));

        Library.SetCoverImage(fp, img);
        Library.ClearCover(fp);
        Assert.Null(Library.TrackByFingerprint(fp)!.CoverUrl);
        Library.SaveDetail(fp, "x", "y", "z", 1, 1, "g", local, human: true);
        Library.ClearDetail(fp, "只留名");
        var cleared = Library.TrackByFingerprint(fp)!;
        Assert.Equal(("只留名", null, null, null, null), (cleared.Title, cleared.Artist, cleared.Album, cleared.Year, cleared.CoverUrl));
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public void OrganizeApplyMovesFilesAndRekeysRows()
    {
        var dir = Fresh();
        var root = Scanned(dir);
        // A sibling folder whose name starts with the root's name is not under the root.
        Wav(Path.Combine(dir, "music-2", "四.wav"), "四", "丙", "单曲", 0);
        Scanner.Scan(Path.Combine(dir, "music-2"), null, "local", null);
        var old = Library.Load().Tracks.Single(t => t.Title == "三");
        Library.SaveProgress(old.Fingerprint, 1234, 0, false);
        // As --organize ROOT --apply: the tracks under root, the layout/naming keys, Plan, Apply.
        var tracks = Library.Load().Tracks.Where(t => Library.Within(t.Path, root)).ToList();
        var r = Organizer.Apply(Organizer.Plan(tracks, root, "artist", "artist-title"), root);
        Assert.True((r.Moved, r.Skipped, r.Failed) == (3, 0, 0), string.Join("\n", r.Errors));

        var moved = Library.Load().Tracks.Single(t => t.Title == "三");
        Assert.Equal(Path.Combine(root, "乙", "乙 - 三.wav"), moved.Path);
        Assert.True(File.Exists(moved.Path));
        Assert.Equal(1234, moved.PositionMs);
        Assert.Null(Library.TrackByFingerprint(old.Fingerprint));
        // A rescan finds every moved file under the fingerprint Library gave it: no duplicates, nothing missing.
        Assert.Equal(0, Scanner.Scan(root, null, "local", null).Missing);
        Assert.Equal(4, Library.TotalTracks());
    }

    [Fact]
    public void RemoveTrackDropsRowsButKeepsTheFile()
    {
        Scanned(Fresh());
        var t = Library.LoadAll()[0];
        var list = Library.CreatePlaylist("x");
        Library.AddToPlaylist(list, t.Fingerprint);
        Assert.True(Library.RemoveTrack(t.Fingerprint));
        Assert.True(File.Exists(t.Path));
        Assert.Null(Library.TrackByFingerprint(t.Fingerprint));
        Assert.Equal(2, Library.TotalTracks());
        Assert.Empty(Library.PlaylistItems(list));
    }

    [Fact]
    public void SchemaMigRebuildsOldLibraryAfterBackup()
    {
        // As --schemamig: CacheDir is read before the old library exists and must not create it.
        var dir = Fresh();
        var p = Library.DbPath;
        var mirror = Path.Combine(Library.CacheDir, "mirrors", "mig-probe") + "\\";
        Assert.False(File.Exists(p));
        using (var c = new SqliteConnection($"Data Source={p};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"""
                CREATE TABLE asset(fingerprint TEXT PRIMARY KEY, kind TEXT NOT NULL, title TEXT NOT NULL,
                    norm_title TEXT NOT NULL, size INTEGER NOT NULL, mtime_ms INTEGER NOT NULL,
                    added_at INTEGER NOT NULL, updated_at INTEGER NOT NULL, duration_ms INTEGER);
                CREATE TABLE source(id TEXT PRIMARY KEY, kind TEXT NOT NULL, root TEXT NOT NULL, label TEXT NOT NULL, added_at INTEGER NOT NULL);
                CREATE TABLE location(path TEXT PRIMARY KEY, fingerprint TEXT NOT NULL, source_id TEXT NOT NULL, missing INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
                INSERT INTO meta(key, value) VALUES('schema_version', '3');
                INSERT INTO source VALUES('local:A', 'local', 'A', 'A', 1),('local:B', 'local', 'B', 'B', 2),('local:M', 'local', '{mirror}', '镜像', 3);
                INSERT INTO asset VALUES('fp1', 'audio', '一首', '一首', 5, 0, 1, 1, 0),('fp2', 'audio', '两首', '两首', 5, 0, 1, 1, 0);
                INSERT INTO location VALUES('专辑A\same.mp3', 'fp1', 'local:A', 0),('专辑A/same.mp3', 'fp2', 'local:B', 0),('x\1.mp3', 'fp1', 'local:A', 0),('x/1.mp3', 'fp1', 'local:A', 1);
                """;
            cmd.ExecuteNonQuery();
        }
        Assert.StartsWith("v0→v4", Schema.Ensure());

        Assert.Equal(2, Ask("SELECT count(*) FROM location WHERE replace(path, '\\', '/') = '专辑A/same.mp3'"));
        Assert.Equal(0, Ask("SELECT count(*) FROM location WHERE source_id = 'local:A' AND path LIKE 'x%' AND missing = 1"));
        Assert.Equal(1, Ask("SELECT count(*) FROM source WHERE kind = 'mirror'"));
        Assert.Single(Directory.GetFiles(dir, "library.v0-pre4-*.bak.db"));
        // The old asset table lacked artist, album, cover_url...: the field comparison added them, so Load works.
        var data = Library.Load();
        Assert.Null(data.Error);
        Assert.Equal(2, data.Tracks.Count);
    }

    [Fact]
    public void ScanAfterDescribeWritesAsP0checkDoes()
    {
        // As --p0check on a fresh start: Describe's read-only connection must not leave the shared cache read-only.
        var dir = Fresh();
        Scanned(dir);
        SqliteConnection.ClearAllPools();
        Schema.Describe();
        Wav(Path.Combine(dir, "more", "四.wav"), "四", "丙", "单曲", 0);
        Assert.Equal(1, Scanner.Scan(Path.Combine(dir, "more")).Added);
    }

    [Fact]
    public void SchemaDumpAndDbcheckOutput()
    {
        Scanned(Fresh());
        var first = Library.LoadTracks(0, 1)[0].Fingerprint;
        Library.SaveProgress(first, 777, 0, false);
        var dump = Library.SchemaDump();
        Assert.Contains("asset(fingerprint TEXT*", dump);
        Assert.Contains("rows=3", dump);
        Assert.Contains("pk=[source_id+path] v=4/4", dump);
        Assert.Contains("一致=True 已还原=True", Library.SelfTestProgress());
        Assert.Equal(777, Library.TrackByFingerprint(first)!.PositionMs);
    }
}
