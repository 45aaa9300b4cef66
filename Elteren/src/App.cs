/*
 * Three console self-checks on App each run a scripted sequence against the library, cloud and
 * player layers, print tagged results, then shut the application down. RunDetailProbe works on the
 * real library: it rewrites details, lyrics, settings and covers, moves two tracks and removes
 * one, rereading after each write to show what was persisted. RunCloudProbe runs its network calls
 * on the thread pool and returns to the dispatcher only to shut down. RunSeekProbe opens one muted
 * Player per file extension and blocks its calling thread with synchronous waits while it seeks.
 */
using System;


using System.IO;

using System.Linq;

using System.Threading.Tasks;

using System.Windows;

namespace Elteren;

public partial class App : System.Windows.Application
{
    // 自检探针：只建库、入库、写一条详情，打印曲名/年份/曲序/体裁
    private void RunDetailProbe()
    {
        // Any exception ends the sequence and is printed to stderr, but the Shutdown after the
        // catch still runs.
        try
        {
            // The track list is loaded again after each write instead of reusing this list, so
            // every printed value is what the library reads back.
            var tracks = Library.Load().Tracks;
            Console.WriteLine("db      = " + Library.DbPath);
            // With an empty library nothing can be indexed, so it shuts down and returns before
            // tracks[0] is touched.
            if (tracks.Count == 0)
            {
                Console.WriteLine("[detailcheck] 库里没有曲目，跳过");
                Current.Shutdown();
                return;
            }
            var t = tracks[0];                      // 拿第一条现成的曲目开刀，写到末尾再删掉
            // Null artist or album fall back to placeholders; the fixed year 2026 and track number
            // 7 make the read-back line easy to check.
            Library.SaveDetail(t.Fingerprint, t.Title + " 自检", t.Artist ?? "自检艺人",
                t.Album ?? "自检专辑", 2026, 7, "自检风格", t.CoverUrl, human: true);
            // First throws if the fingerprint has vanished; the outer catch reports that.
            var back = Library.Load().Tracks.First(x => x.Fingerprint == t.Fingerprint);
            Console.WriteLine($"[detailcheck] save title={back.Title} artist={back.Artist} album={back.Album} " +
                              $"year={back.Year} track={back.TrackNo} genre={back.Genre}");
            // 自检：歌词存取、偏移存取、透传字段写进 snapshot
            Library.SaveLyricText(t.Fingerprint, "[00:00.10]自检第一行\n[00:05.20]自检第二行", "manual", true);
            // Newlines are printed as a literal \n so the raw lyric stays on one line; a null
            // lyric stays null through the ?. chain.
            var lyric = Library.LoadLyric(t.Fingerprint)?.Replace("\n", "\\n");
            // Two timestamped lines were saved, so the parsed count shows how many of them
            // Lrc.Parse accepted.
            var parsedLines = Lrc.Parse(Library.LoadLyric(t.Fingerprint)).Count;
            Console.WriteLine($"[detailcheck] lyric raw={lyric} parsed={parsedLines} " +
                              $"来源认得出={Library.LyricSource(t.Fingerprint)}（搜资料时顺带补歌词会先看这个，manual 就不动）");
            Library.SaveLyricOffset(t.Fingerprint, 400);
            Console.WriteLine($"[detailcheck] offset={Library.LoadLyricOffset(t.Fingerprint)}");
            // 音量：经 Library.SetSetting 存，云快照里要带上
            Library.SetSetting("volume", "0.42");
            Library.SetSetting("volumeAt", "1700000000000");
            // The snapshot is searched as plain text for exact fragments like "volume":"0.42", so
            // the check expects string values and no spaces around the colon.
            var snapWithVol = Cloud.BuildSnapshot();
            Console.WriteLine($"[detailcheck] 云快照带音量={snapWithVol.Contains("\"volume\":\"0.42\"")} " +
                              $"带时间戳={snapWithVol.Contains("\"volumeAt\":\"1700000000000\"")}");
            // 同名 .lrc 侧车歌词
            var sideDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ys-sidecar");
            System.IO.Directory.CreateDirectory(sideDir);
            var sideMp3 = System.IO.Path.Combine(sideDir, "自检歌.mp3");
            System.IO.File.WriteAllText(sideMp3, "不是真的音频");
            // The .lrc is written with a UTF-8 byte-order mark, so the printed first line shows
            // whether the reader copes with it.
            System.IO.File.WriteAllText(System.IO.Path.Combine(sideDir, "自检歌.lrc"),
                "[00:01.00]侧车第一行\n[00:09.00]侧车第二行", new System.Text.UTF8Encoding(true));
            var sideLyric = Library.ReadSidecarLyric(sideMp3);
            // A null sidecar result becomes an empty string before Split so the print cannot
            // throw.
            Console.WriteLine($"[detailcheck] sidecar lines={Lrc.Parse(sideLyric).Count} first={(sideLyric ?? "").Split('\n')[0]}");
            // Removes the temp folder and both files it holds.
            System.IO.Directory.Delete(sideDir, recursive: true);
            // 文件夹分组：DirOfRel + FolderSummaries + TracksOfFolder
            Console.WriteLine($"[detailcheck] dir {Library.DirOfRel("盘A\\专辑0\\x.mp3")} | {Library.DirOfRel("x.mp3")} | {Library.DirOfRel("a/b/")}");
            // A folder counts as a mismatch when its listed tracks fall short of its summary total
            // or include tracks from outside it.
            var mismatch = 0;
            var folders  = Library.FolderSummaries();
            foreach (var (rel, abs, name, dir, total) in folders)
            {
                var inFolder = Library.TracksOfFolder(rel, dir);
                // Tracks under the folder's absolute root have that prefix cut off, compared
                // without case; other paths are passed on whole.
                var root = System.IO.Path.TrimEndingDirectorySeparator(abs);
                var foreign = inFolder.Count(x =>
                {
                    // An empty dir is treated as matching every track, so none is counted as
                    // foreign.
                    if (dir.Length == 0) return false;
                    var r = x.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? x.Path[root.Length..] : x.Path;
                    var d = Library.DirOfRel(r);                       // 这首歌实际所在的夹
                    // The "/" suffix keeps siblings apart: with dir "a/b", "a/b/c" is inside but
                    // "a/bc" is foreign.
                    return d != dir && !d.StartsWith(dir + "/", StringComparison.Ordinal);
                });
                if (inFolder.Count < total || foreign > 0) mismatch++;
            }
            Console.WriteLine($"[detailcheck] folders={folders.Count} mismatch={mismatch}");
            // 在线资料：搜索用的曲名
            var queries = new[] { "阿刁 (Live)", "花香 [explicit]", "晴天 - 伴奏",
                "Lift Off", "Drift Away", "Dancing With Myself", "Love+You",
                "Hello My Love", "沧海一声笑 (feat. 张三)" };
            Console.WriteLine("[detailcheck] query " + string.Join(" | ",
                queries.Select(x => $"{x} → 「{Online.QueryTitle(x)}」")));
            // 本地封面：生成一张小图设为封面再读回来
            var probeImg = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ys-cover.bmp");
            // An 8×8 Bgr32 image from an all-zero buffer of 8*8*4 = 256 bytes with a 32-byte row
            // stride, saved as a BMP.
            var pix = System.Windows.Media.Imaging.BitmapSource.Create(8, 8, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, new byte[8 * 8 * 4], 8 * 4);
            var bmpEnc = new System.Windows.Media.Imaging.BmpBitmapEncoder();
            bmpEnc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(pix));
            // The using block closes the file before SetCoverImage reads it.
            using (var fs = System.IO.File.Create(probeImg)) bmpEnc.Save(fs);
            var coverTrack = Library.Load().Tracks.First();
            var savedPath = Library.SetCoverImage(coverTrack.Fingerprint, probeImg);
            var withCover = Library.TrackByFingerprint(coverTrack.Fingerprint);
            // Prints at most the first 8 characters of the cover URL; Math.Min keeps the range in
            // bounds for shorter URLs, and a null URL prints nothing.
            Console.WriteLine($"[detailcheck] local cover saved={savedPath != null} url=" +
                $"{withCover?.CoverUrl?[..Math.Min(8, withCover?.CoverUrl?.Length ?? 0)]} " +
                $"read={Covers.For(withCover!) != null} album={Covers.ForAlbum(withCover!) != null}");
            // 踩坑自检：本地图联网覆盖 / 撤销保留 / 还原入库 / 删图
            Library.SaveMetadata(coverTrack.Fingerprint, "自检曲名", "自检歌手", "自检专辑", 2020,
                "https://example.com/auto.jpg", human: false);                 // 联网刮削：不该覆盖本地图
            Library.SaveDetail(coverTrack.Fingerprint, "自检曲名", "自检歌手", "自检专辑", 2020, 1,
                "自检流派", "https://example.com/auto2.jpg", human: false);    // 信息自动补全：同上
            var afterAuto = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] local cover kept={afterAuto!.CoverUrl.StartsWith("local://")} " +
                              $"url={afterAuto.CoverUrl}");
            // A human save with a URL is expected to replace the local cover.
            Library.SaveDetail(coverTrack.Fingerprint, "自检曲名", "自检歌手", "自检专辑", 2020, 1,
                "自检流派", "https://example.com/human.jpg", human: true);      // 人工指定图：该换
            var afterHuman = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] local cover human-replace={afterHuman!.CoverUrl == "https://example.com/human.jpg"}");
            // savedPath2 is kept to check later whether this image file survives the undo and is
            // gone after ClearDetail.
            var savedPath2 = Library.SetCoverImage(coverTrack.Fingerprint, probeImg);   // 重选一张本地图
            // Saving all-null fields and then restoring them stands in for undo; the expectation
            // is a cleared cover, no edit lock, and the image file still on disk.
            Library.SaveDetail(coverTrack.Fingerprint, "自检曲名", null, null, null, null,
                null, null, human: false);                                     // 模拟撤销（还原 NULL）
            Library.RestoreDetail(coverTrack.Fingerprint, "自检曲名", null, null, null, null,
                null, null, human: false);
            var undone = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] undo clears cover={undone!.CoverUrl == null} " +
                              $"unlocked={!Library.IsMetaEdited(coverTrack.Fingerprint)} " +
                              $"file-kept-for-undo={System.IO.File.Exists(savedPath2)}");
            // The human save is expected to set the lock that the following non-human save must
            // respect; year and genre are printed so the effect on them can be seen.
            Library.SaveDetail(coverTrack.Fingerprint, "手工曲名", "手工歌手", "手工专辑", 2001, 3,
                "手工流派", null, human: true);                                      // 手工改：锁上
            Library.SaveDetail(coverTrack.Fingerprint, "机器曲名", "机器歌手", "机器专辑", 2002, 9,
                "机器流派", null, human: false);                                    // 机器自动补全：守锁
            var lockedKept = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] auto vs locked keeps=" +
                              $"{lockedKept!.Title == "手工曲名" && lockedKept.Artist == "手工歌手"} " +
                              $"year={lockedKept.Year} genre={lockedKept.Genre ?? "null"}");
            // 本地图不被联网封面覆盖，除非强制
            Library.SetCoverImage(coverTrack.Fingerprint, probeImg);
            Library.SaveMetadata(coverTrack.Fingerprint, null, null, null, null,
                coverUrl: "https://example.com/a.jpg", human: false);
            var autoKept = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Library.SaveMetadata(coverTrack.Fingerprint, null, null, null, null,
                coverUrl: "https://example.com/b.jpg", human: false, forceCover: true);
            var forced = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] cover force autoKept={autoKept!.CoverUrl.StartsWith("local://")} " +
                              $"forced={forced!.CoverUrl == "https://example.com/b.jpg"}");
            // Restore with human:true; the printed lock flag shows whether restoring re-locks the
            // entry.
            Library.RestoreDetail(coverTrack.Fingerprint, "手工曲名", "手工歌手", "手工专辑", 2001, 3,
                "手工流派", "https://example.com/c.jpg", human: true);          // 还原入库不该打坏曲库
            var restored = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] restored title={restored!.Title} cover={restored.CoverUrl} " +
                              $"locked={Library.IsMetaEdited(coverTrack.Fingerprint)}");
            // 清空详情，只留曲名
            Library.ClearDetail(coverTrack.Fingerprint, "自检曲名");
            var cleared = Library.TrackByFingerprint(coverTrack.Fingerprint);
            Console.WriteLine($"[detailcheck] cleared title={cleared!.Title} artist={cleared.Artist ?? "null"} " +
                              $"album={cleared.Album ?? "null"} year={cleared.Year?.ToString() ?? "null"} " +
                              $"genre={cleared.Genre ?? "null"} cover={cleared.CoverUrl ?? "null"} " +
                              $"py={cleared.Py ?? "null"} read={(Covers.For(cleared) == null ? "no-img" : "img")} " +
                              $"orphan-gone={!System.IO.File.Exists(savedPath2)}");
            System.IO.File.Delete(probeImg);
            // 整理：搬文件同时搬它自己的曲库记录
            var moveDest = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elteren-move-dest");
            System.IO.Directory.CreateDirectory(moveDest);
            // Skip(4) and Skip(5) need at least six tracks; with fewer, First throws and the outer
            // catch ends the probe before the removal step.
            var lockedTrack = Library.Load().Tracks.Skip(4).First();        // 挑两首来搬，第一首先人工锁上
            var otherTrack = Library.Load().Tracks.Skip(5).First();
            Library.SaveDetail(lockedTrack.Fingerprint, "锁定甲", "甲歌手", "甲专辑", 1999, 1,
                               "甲风格", null, human: true);
            var src  = System.IO.Path.Combine(moveDest, "甲.flac");
            var src2 = System.IO.Path.Combine(moveDest, "乙.flac");
            System.IO.File.WriteAllText(src, "aaa");
            System.IO.File.WriteAllText(src2, "bbb");
            // MoveTrackLocation returns a new fingerprint; the checks expect the old one to
            // resolve to nothing, the two moved tracks to differ, and the lock to follow the move.
            var newFp = Library.MoveTrackLocation(lockedTrack.Fingerprint, moveDest, src);
            var newFp2 = Library.MoveTrackLocation(otherTrack.Fingerprint, moveDest, src2);
            var moved = Library.TrackByFingerprint(newFp);
            Console.WriteLine($"[detailcheck] move a={moved!.Title}/{moved.Year} old-gone={Library.TrackByFingerprint(lockedTrack.Fingerprint) == null} " +
                              $"b-ok={newFp2 != newFp && Library.TrackByFingerprint(newFp2) != null} " +
                              $"locked-kept={Library.IsMetaEdited(newFp)}");
            // 删除：只动曲库记录不删文件
            var before = Library.Load().Tracks.Count;
            var removed = Library.RemoveTrack(t.Fingerprint);
            var after = Library.Load().Tracks.Count;
            Console.WriteLine($"[detailcheck] remove ok={removed} tracks {before} -> {after}");
        }
        catch (Exception ex) { Console.Error.WriteLine("[detailcheck] " + ex); }
        // Reached after success or after a caught exception.
        Current.Shutdown();
    }

    // 连云自检：未登录时推送、拉取，以及用错误密码登录
    private void RunCloudProbe(string[] args)
    {
        // The awaited network calls run on the thread pool; only the final shutdown goes back to
        // the UI thread.
        Task.Run(async () =>
        {
            try
            {
                Console.WriteLine("base    = " + Cloud.BaseUrl);
                Console.WriteLine($"logged  = {Cloud.HasToken}");
                Console.WriteLine("db      = " + Library.DbPath);
                // Push and pull run before any login, and each result prints its Ok flag and error
                // text.
                var pushed = await Cloud.PushAsync();
                Console.WriteLine($"[push-noauth] ok={pushed.Ok} err={pushed.Error}");
                var (dl, payload) = await Cloud.PullAsync();
                Console.WriteLine($"[pull-noauth] ok={dl.Ok} err={dl.Error} payload={(payload == null ? "null" : "yes")}");
                // A login with fixed credentials is expected to come back with Ok false and an
                // error.
                var bad = await Cloud.LoginAsync("00000000000", "definitely-not-a-password");
                Console.WriteLine($"[login-bad] ok={bad.Ok} err={bad.Error}");
            }
            catch (Exception e) { Console.WriteLine("[cloud] " + e); }
            finally
            {
                await Task.Delay(120);   // 让控制台 flush 一下
                // Application shutdown has to run on the dispatcher thread, hence Invoke instead
                // of a direct call from this pool thread.
                Dispatcher.Invoke(Current.Shutdown);
            }
        });
    }

    // 拖动自检：每种后缀挑一首，静音开播后拖动，
    // 打印拖到的位置对不对。
    private void RunSeekProbe()
    {
        var all = Library.Load().Tracks;
        // 每种后缀挑一首
        var picks = all
            .GroupBy(t => Path.GetExtension(t.Path).ToLowerInvariant())
            .Select(g => g.First()).Take(6).ToList();
        if (picks.Count == 0) { Console.WriteLine("seekprobe = 曲库空的"); Current.Shutdown(); return; }
        foreach (var t in picks)
        {
            // Each track gets its own Player, disposed in the finally block even when a step
            // fails.
            var pl = new Player();
            try
            {
                // Volume is set to zero before Open so nothing is heard.
                pl.Volume = 0;
                pl.Open(t);
                var len = pl.Length.TotalSeconds;
                pl.Play();
                // The synchronous wait blocks the calling thread so playback can start before the
                // seek.
                Task.Delay(400).GetAwaiter().GetResult();
                // Aims ten seconds before the end, kept within 5–60 s: length 200 gives 60, length
                // 40 gives 30, length 8 gives 5.
                var want = Math.Min(60, Math.Max(5, len - 10));
                pl.Position = TimeSpan.FromSeconds(want);
                var got = pl.Position.TotalSeconds;
                var how = "plain";
                // A miss of 2 s or more gets one retry that pauses, seeks and resumes, followed by
                // a 200 ms settle; how records which path was taken.
                if (Math.Abs(got - want) >= 2)
                {
                    pl.Pause();
                    pl.Position = TimeSpan.FromSeconds(want);
                    pl.Play();
                    Task.Delay(200).GetAwaiter().GetResult();
                    got = pl.Position.TotalSeconds;
                    how = "pause-seek-play";
                }
                Task.Delay(500).GetAwaiter().GetResult();             // 再播一会，看位置是否继续往前走
                // OK needs the position within 3 s of the target and not moving backwards during
                // the half second of play.
                var later = pl.Position.TotalSeconds;
                Console.WriteLine($"seek {Path.GetExtension(t.Path)} {len:0}s [{how}] want={want:0} got={got:0} after={later:0} " +
                                  $"ok={(Math.Abs(got - want) < 3 && later >= got ? "YES" : "NO")}");
                // 再拖到一半、四分之三、接近结尾，对照库里记的时长
                foreach (var frac in new[] { 0.50, 0.75, 0.95 })
                {
                    // Targets come from the Player's own length, while the library's stored
                    // duration is printed next to them for comparison.
                    var aim = len * frac;
                    pl.Position = TimeSpan.FromSeconds(aim);
                    // Position is read right after the seek with no settle delay.
                    var gotTo = pl.Position.TotalSeconds;
                    Console.WriteLine($"seek-frac {Path.GetExtension(t.Path)} {frac:0.##} want={aim:0} got={gotTo:0} " +
                                      $"db={t.DurationMs / 1000.0:0} file={Path.GetFileName(t.Path)} " +
                                      $"ok={(Math.Abs(gotTo - aim) < 3 ? "YES" : "NO")}");
                }
            }
            catch (Exception e) { Console.Error.WriteLine($"seek {t.Title} 失败：{e.Message}"); }
            finally { try { pl.Dispose(); } catch { } }
        }
        // Runs only after every picked track has been tried.
        Current.Shutdown();
    }
}
