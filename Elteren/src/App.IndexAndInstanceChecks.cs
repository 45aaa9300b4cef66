/*
 * Runs three self-checks that print tagged results to the console. RunIndexTest serves a temp
 * folder over an in-process HttpListener as an autoindex-style page (ServeIndexAsync, Row), then
 * drives RemoteStore through parsing, listing and mirroring it. RunInstanceCheck starts two copies
 * of this executable, one with no arguments and one with the argument that makes the copy run
 * RunInstanceSee, and watches whether the first copy wakes this process. RunP0Check builds probe
 * folders, scans them into the library copy named by ELTEREN_LIBRARY, and checks fingerprints,
 * sources and removal through Library, Scanner and a read-only SQLite query (SourceIdsOf).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace Elteren;

public partial class App : Application
{
    /// <summary>
    /// 用进程内的 HttpListener 冒充一个 nginx autoindex 风格的目录页，
    /// 验证远程存储能从中列出可播的文件、带上大小与 mtime，并能镜像下来。
    /// </summary>
    private static void RunIndexTest()
    {
        // Fixed temp folder that holds the served tree; the finally block deletes it even when a
        // step throws.
        var root = Path.Combine(Path.GetTempPath(), "elteren-index-root");
        HttpListener? listener = null;
        try
        {
            BuildFtpTree(root);
            var port = FreeTcpPort();
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            // The serving loop is not awaited; it ends once the finally block stops the listener,
            // because GetContextAsync then throws and the loop breaks.
            Task.Run(() => ServeIndexAsync(listener, root));

            // 直接把目录 GET 打开读，确认这个自制页到底有几条链接——后面 List()
            // 只收能读的音频，读不出数就分不清是「页里没有」还是「正则筛没了」。
            using (var raw = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
            {
                var dirUrl = $"http://localhost:{port}/音乐/";
                // Running the call on the thread pool keeps its continuations off any captured
                // synchronization context while this thread blocks on GetResult.
                var body = Task.Run(() => raw.GetStringAsync(dirUrl)).GetAwaiter().GetResult();
                // Captures every double-quoted href, including the parent and sorting links, so
                // the printed list is the page's raw link set before any filtering.
                var links = Regex.Matches(body, "<a\\s+href=\"([^\"]*)\"");
                Console.WriteLine($"[index-target] 目录GET={body.Length}字节 链接=["
                    + string.Join(" ", links.Select(m => m.Groups[1].Value)) + "]");
            }

            var store = RemoteStore.Parse($"http://localhost:{port}/音乐", "u", "p", out var err);
            // ok is true only when the http address is parsed as the WebDav kind, which is the
            // store type the rest of the test drives.
            Console.WriteLine($"[index-parse] kind={store?.Kind} url={store?.Url} err={err} ok={store != null && store.Kind == StoreKind.WebDav}");
            if (store == null) return;

            var entries = Task.Run(() =>
            {
                // A throw from List is printed and turned into an empty list, so the later lines
                // still print instead of jumping to the outer catch.
                try { return store.List(); }
                catch (Exception ex) { Console.WriteLine("[index-list] 抛了：" + ex.GetType().Name + " " + ex.Message); return new List<RemoteStore.Entry>(); }
            }).GetAwaiter().GetResult();
            var sample = entries.FirstOrDefault(e => e.Rel.EndsWith("01.mp3", StringComparison.Ordinal));
            var spaced = entries.FirstOrDefault(e => e.Rel.Contains(' '));
            // MtimeMs counts milliseconds from the Unix epoch. With no sample the value stays
            // default(DateTime), whose month and day are 1, so the month/day check prints false.
            var sampleTime = sample != null ? DateTime.UnixEpoch.AddMilliseconds(sample.MtimeMs) : default;
            // The test expects exactly 3 entries; a different count shows that List kept non-audio
            // links or dropped playable files.
            Console.WriteLine($"[index-list] n={entries.Count} rel=[{string.Join(" ; ", entries.Select(e => e.Rel))}] "
                + $"只收音频={entries.Count == 3} 大小={sample?.Size} 时间={sampleTime:yyyy-MM-dd HH:mm} "
                + $"月日没丢={sampleTime.Month == 7 && sampleTime.Day == 8} 不是今天={sampleTime.Date != DateTime.UtcNow.Date} "
                + $"带空格名={spaced?.Rel ?? "无"}");

            // The first Mirror call passes true; the second, below, reuses the same entries with
            // false and prints how many it pulled that time.
            var pulled = Task.Run(() => store.Mirror(entries, true)).GetAwaiter().GetResult();
            var mirrored = Path.Combine(store.MirrorDir, "专辑A", "01.mp3");
            var exists = File.Exists(mirrored);
            var mirroredMtime = exists ? new FileInfo(mirrored).LastWriteTimeUtc : default(DateTime);
            var same = exists && File.ReadAllText(mirrored) == "ftp-audio-1";
            Console.WriteLine($"[index-mirror] pulled={pulled} exists={exists} same={same} "
                + $"mtime保留={exists && Math.Abs((mirroredMtime - sampleTime).TotalSeconds) < 2}");
            var second = Task.Run(() => store.Mirror(entries, false)).GetAwaiter().GetResult();
            Console.WriteLine($"[index-inc] second={second}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[indextest] 炸了：" + ex.Message);
        }
        finally
        {
            try { listener?.Stop(); listener?.Close(); } catch { }
            try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// 路径解出来是目录就返回 nginx 风格的索引页，是文件就吐字节，其余 404。
    /// </summary>
    private static async Task ServeIndexAsync(HttpListener listener, string root)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Any failure to get a request, including the one caused by stopping the listener,
            // ends the loop.
            try { ctx = await listener.GetContextAsync(); } catch { break; }
            try
            {
                // Unescaping turns the percent-encoded Chinese path segments back into real folder
                // names before they are mapped to disk.
                var requested = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
                if (ctx.Request.HttpMethod == "PROPFIND")
                {
                    // WebDAV 枚举的入口；这个页面不实现它，一律 405。
                    ctx.Response.StatusCode = 405;
                    ctx.Response.Close();
                    continue;
                }
                // The leading slash is trimmed because Path.Combine returns a rooted second
                // argument on its own, which would escape root.
                var fsPath = Path.Combine(root, requested.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(fsPath))
                {
                    var sb = new StringBuilder("<html><head><title>Index of " + WebUtility.HtmlEncode(requested) + "</title></head><body>")
                        .Append("<h1>Index of " + WebUtility.HtmlEncode(requested) + "</h1>")
                        .Append("<address>nginx/1.24.0</address><hr><pre>")
                        .Append("<a href=\"../\">Parent Directory</a>")
                        .Append("<a href=\"?C=N;O=D\">Name</a><a href=\"?C=M;O=A\">Last modified</a>");
                    // Directory rows pass size 0, which Row prints as "-".
                    foreach (var sub in Directory.GetDirectories(fsPath))
                        sb.Append(Row(Path.GetFileName(sub) + "/", 0, Directory.GetLastWriteTimeUtc(sub)));
                    foreach (var f in Directory.GetFiles(fsPath))
                    {
                        var info = new FileInfo(f);
                        sb.Append(Row(info.Name, info.Length, info.LastWriteTimeUtc));
                    }
                    sb.Append("</pre><hr></body></html>");
                    var body = Encoding.UTF8.GetBytes(sb.ToString());
                    ctx.Response.ContentType = "text/html";
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else if (File.Exists(fsPath))
                {
                    var bytes = await File.ReadAllBytesAsync(fsPath);
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                // Every branch ends here; a 404 goes out with an empty body.
                ctx.Response.Close();
            }
            catch
            {
                // If any step throws, the response is aborted so the client sees a broken
                // connection rather than a hang.
                try { ctx.Response.Abort(); } catch { }
            }
        }
    }

    /// <summary>
    /// The href is the URL-encoded name. A trailing slash is removed before encoding and added back
    /// after, and "+" becomes "%20": "a b.mp3" is encoded as "a+b.mp3" and written as "a%20b.mp3".
    /// The date uses the invariant culture's abbreviated month names. A size of 0, as for folders
    /// and empty files, prints "-".
    /// </summary>
    private static string Row(string name, long size, DateTime utc) =>
        $"<a href=\"{WebUtility.UrlEncode(name.EndsWith('/') ? name[..^1] : name).Replace("%2f", "/").Replace("+", "%20") + (name.EndsWith('/') ? "/" : "")}\">{WebUtility.HtmlEncode(name)}</a> "
            + $"{utc.ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)} "
            + (size > 0 ? size.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-");

    /// <summary>
    /// 用同一个 exe 起两个子进程：先一个空参数（等价于桌面快捷方式的双击），
    /// 再一个带自检参数。第一个应当自己退了并把已在跑的这个唤醒；
    /// 第二个若能走到自检输出，就证明带参数的没被挡掉。
    /// </summary>
    private void RunInstanceCheck()
    {
        // This process tries to take the single-instance lock first, so the children started below
        // should find it held.
        var first = SingleInstance.TryAcquire();

        var woken = 0;
        // The callback may run off the UI thread, so the wake counter is changed with Interlocked
        // and read with Volatile.
        SingleInstance.Watch(Dispatcher, () => Interlocked.Add(ref woken, 1));
        Console.WriteLine($"[instance-first] 占到独占={first} 唤回通道={SingleInstance.Holds}");

        // ProcessPath can be null, in which case no child can be started.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            Console.WriteLine("[instance] 拿不到自身路径，验不了");
            Shutdown();
            return;
        }

        Task.Run(() =>
        {
            try
            {
                // With empty arguments StartSelf does not redirect output, so this child behaves
                // like a plain launch.
                var bare = StartSelf(exe, "");
                var alone = bare.WaitForExit(25_000);
                // 等本进程真的收到唤回——只看子进程退没退，分不清唤回有没有送到。
                var waitedMs = 0;
                // Polls every 100 ms for at most 10 seconds; waitedMs shows how long the wake-up
                // took to arrive.
                while (Volatile.Read(ref woken) == 0 && waitedMs < 10_000) { Thread.Sleep(100); waitedMs += 100; }
                Console.WriteLine($"[instance-bare] 不带参数再起一个：自己退了={alone} 退出码={ExitCode(bare)} "
                    + $"送醒先起来的那个={Volatile.Read(ref woken) > 0}（等了 {waitedMs}ms）");

                var arg = StartSelf(exe, "--instancesee");
                // Output is read to the end before WaitForExit so a full pipe cannot block the
                // child while this thread waits.
                var output = arg.StandardOutput.ReadToEnd();
                arg.WaitForExit(25_000);
                Console.WriteLine(output.Trim());
                Console.WriteLine($"[instance-args] 带自检参数的没被挡在门外={output.Contains("[instance-see]")}");
                Console.WriteLine($"[instance-结论] 独占只认第一个={first} "
                    + $"双击被挡住且唤回={alone && Volatile.Read(ref woken) > 0}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { Dispatcher.Invoke(Shutdown); }
        });
    }

    /// <summary>带自检参数的子进程：只回答「有没有拿到独占」。</summary>
    private void RunInstanceSee()
    {
        // Runs in the child started with the self-check argument; false is the expected answer
        // because the parent already holds the lock.
        var got = SingleInstance.TryAcquire();
        Console.WriteLine($"[instance-see] 占到独占={got}（false 才对：前面已经有一个在跑）");
    }

    private static Process StartSelf(string exe, string args) =>
        Process.Start(new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = args.Length > 0,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("子进程没起来");

    private static string ExitCode(Process p)
    {
        // HasExited and ExitCode can throw for a process in an odd state; "?" marks that case.
        try { return p.HasExited ? p.ExitCode.ToString() : "还没退"; } catch { return "?"; }
    }

    private static void RunP0Check()
    {
        var library = Environment.GetEnvironmentVariable("ELTEREN_LIBRARY");
        // Refuses to run unless ELTEREN_LIBRARY names an existing file, so the scans and removals
        // below only ever touch a copy of the library.
        if (string.IsNullOrWhiteSpace(library) || !File.Exists(library))
        {
            Console.WriteLine("[p0] 拒绝运行：必须用 ELTEREN_LIBRARY 指一个库副本，不动真实库");
            return;
        }
        Console.WriteLine("[p0] 库副本 = " + library);
        Console.WriteLine("[p0] " + Schema.Describe());

        // Probe folders sit under the temp path, and the cleanup check at the end matches sources
        // by this prefix.
        var baseDir = Path.Combine(Path.GetTempPath(), "ys-p0");
        var sharesA = Path.Combine(baseDir, "A");
        var sharesB = Path.Combine(baseDir, "B");
        var mirrorTree = Path.Combine(Library.CacheDir, "mirrors", "sftp-probe");
        foreach (var dir in new[] { sharesA, sharesB, mirrorTree })
        {
            // Leftovers from an earlier run are removed first, so scan counts only reflect the
            // files written below.
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
        Directory.CreateDirectory(Path.Combine(sharesA, "专辑A"));
        Directory.CreateDirectory(Path.Combine(sharesB, "专辑A"));
        Directory.CreateDirectory(Path.Combine(mirrorTree, "专辑C"));

        // same.mp3：两个分享下大小与修改时间完全一致，形同同一个文件的两份拷贝（相同摘要）。
        // diff.mp3：同一相对路径，但大小不同，形同同名不同件（指纹必须能把它们拆开）。
        // only-nas.mp3：只在镜像目录里有，模拟一首「旧端已经删掉、但还在 NAS 上」的歌。
        File.WriteAllText(Path.Combine(sharesA, "专辑A\\same.mp3"), "12345");
        File.WriteAllText(Path.Combine(sharesA, "专辑A\\diff.mp3"), "12345");
        File.WriteAllText(Path.Combine(sharesB, "专辑A\\same.mp3"), "12345");
        File.WriteAllText(Path.Combine(sharesB, "专辑A\\diff.mp3"), "1234567");
        File.WriteAllText(Path.Combine(mirrorTree, "专辑C\\only-nas.mp3"), "12345");
        // Both same.mp3 copies get an identical write time, so path, size and mtime all match. The
        // diff.mp3 files keep their natural times.
        var fixedTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(sharesA, "专辑A\\same.mp3"), fixedTime);
        File.SetLastWriteTimeUtc(Path.Combine(sharesB, "专辑A\\same.mp3"), fixedTime);

        var ra = Scanner.Scan(sharesA, null, "local", null);
        var rb = Scanner.Scan(sharesB, null, "local", null);
        var rm = Scanner.Scan(mirrorTree, null, "mirror", "NAS 探针");
        Console.WriteLine($"[scan] A={ra.Added} B={rb.Added} 镜像={rm.Added}");

        // 这次扫描后按指纹反查：same.mp3 连过两个分享，应当有两个来源、同一个指纹。
        var sameFp = Scanner.Fingerprint("专辑A\\same.mp3", 5, MsUtc(fixedTime));
        var shortFp = Scanner.Fingerprint("专辑A\\diff.mp3", 5, MsUtc(File.GetLastWriteTimeUtc(Path.Combine(sharesA, "专辑A\\diff.mp3"))));
        var longFp = Scanner.Fingerprint("专辑A\\diff.mp3", 7, MsUtc(File.GetLastWriteTimeUtc(Path.Combine(sharesB, "专辑A\\diff.mp3"))));
        var sourcesOfSame = SourceIdsOf(sameFp);
        Console.WriteLine($"[both-sources] same.mp3 的来源数={sourcesOfSame.Count} 两个都在={sourcesOfSame.Count == 2} 来源=[{string.Join(" ", sourcesOfSame)}]");

        var loaded = Library.Load();
        Console.WriteLine($"[load] 读到={loaded.Tracks.Count} 首 出错={loaded.Error ?? "(没有)"}");

        // 指纹不同、大小不同的两首 diff.mp3 在列表里必须各自成曲。
        var allTracks = loaded.Tracks;
        var diffShort = allTracks.FirstOrDefault(t => t.Fingerprint == shortFp);
        var diffLong = allTracks.FirstOrDefault(t => t.Fingerprint == longFp);
        Console.WriteLine($"[distinct] 两个 diff.mp3 各自成曲={diffShort != null && diffLong != null} "
            + $"短={diffShort?.Path} 长={diffLong?.Path}");

        // 数列表里 same.mp3 出现几行：同一指纹只应成一曲。
        var sameTracks = allTracks.Count(t => t.Fingerprint == sameFp);
        Console.WriteLine($"[once-in-list] same.mp3 在列表里出现={sameTracks} 行 只一遍={sameTracks == 1} 认的路径={allTracks.FirstOrDefault(t => t.Fingerprint == sameFp)?.Path}");

        // 「专辑A」新扫描后应有 same.mp3 + 短版 + 长版，共 3 条。
        var album = Library.Load().Albums.FirstOrDefault(x => x.Name == "专辑A");
        // TotalTracks and a fresh Load are compared so that both counting paths give the same
        // number.
        var totalTracks = Library.TotalTracks();
        var loadedCount = Library.Load().Tracks.Count;
        Console.WriteLine($"[album-count] 专辑A 曲目数={album?.Tracks.Count} 该是 3={album?.Tracks.Count == 3}");
        Console.WriteLine($"[totals] TotalTracks={totalTracks} Load={loadedCount} 口径一致={totalTracks == loadedCount}");

        // ---- 只删掉一个源：两边共享的那条歌必须保留；只有 B 独有的那条 ----
        // （diff.mp3 的长版）是这边的独占、应该被清掉的那个。
        Scanner.RemoveSource(Scanner.SourceId(sharesB));
        var afterB = SourceIdsOf(sameFp);
        var otherTracks = Library.Load().Tracks;
        Console.WriteLine($"[remove-one] 移除 B 后 same.mp3 剩余来源=[{string.Join(" ", afterB)}] 还剩一条={afterB.Count == 1}");
        Console.WriteLine($"[remove-one] 列表里 same 还在={otherTracks.Any(t => t.Fingerprint == sameFp)} "
            + $"A 里的 diff 还在={otherTracks.Any(t => t.Fingerprint == shortFp)} "
            + $"被移走的 diff 不在了={!otherTracks.Any(t => t.Fingerprint == longFp)}");

        // ---- 镜像来源：身份必须是 mirror，而且不能被当成 local 进入重扫名单/云快照 ----
        var sources = Library.Load().Sources;
        // The mirror source is picked by root location, not by its stored kind, so a mirror saved
        // under the wrong kind is still found and reported.
        var mirrorSource = sources.FirstOrDefault(s => Library.IsMirrorRoot(s.Root));
        var cloudJson = Cloud.BuildSnapshot();
        // This list holds the non-remote, non-mirror roots, which is the set
        // eligible for rescanning. No mirror root should appear in it.
        var rescanRoots = sources.Where(s => s.Kind != "remote" && s.Kind != "mirror").Select(s => s.Root).ToList();
        Console.WriteLine($"[mirror-kind] 身份={mirrorSource?.Kind} 是 mirror={mirrorSource?.Kind == "mirror"} 标签={mirrorSource?.Label}");
        Console.WriteLine($"[mirror-kind] 来源名单里按 local 混着={sources.Count(s => s.Kind == "local" && Library.IsMirrorRoot(s.Root))} 应为 0");
        // Backslashes are doubled to match the paths as they appear escaped inside the JSON
        // snapshot.
        Console.WriteLine($"[mirror-cloud] 云快照含镜像路径={cloudJson.Contains(mirrorTree.Replace("\\", "\\\\"))} 含缓存目录={cloudJson.Contains(Library.CacheDir.Replace("\\", "\\\\"))}");
        Console.WriteLine($"[mirror-rescan] 重扫名单含镜像={rescanRoots.Any(r => Library.IsMirrorRoot(r))} 名单={rescanRoots.Count} 个");

        // 即便自动重扫收不到镜像，已入库的 NAS 那首歌仍应能播（路径确实认镜像目录）。
        var nasOnly = Library.Load().Tracks.FirstOrDefault(t => t.Title.Contains("only-nas"));
        Console.WriteLine($"[mirror-only] NAS 独占那首还在={nasOnly != null} 路径认镜像={nasOnly?.Path.Contains("mirrors") ?? false}");

        // 清理：删掉三棵探针树并移除对应来源，不让下一次运行把幽灵路径扫回来。
        foreach (var dir in new[] { sharesA, sharesB, mirrorTree })
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
        // Removal errors are ignored so that one failed source does not stop the others from being
        // removed.
        foreach (var id in new[] { Scanner.SourceId(sharesA), Scanner.SourceId(sharesB), Scanner.SourceId(mirrorTree) })
        {
            try { Scanner.RemoveSource(id); } catch { }
        }
        // 复核：库里不再有指向探针路径或镜像目录的来源。
        var leftSources = Library.Load().Sources.Count(s => s.Root.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || Library.IsMirrorRoot(s.Root));
        Console.WriteLine($"[p0] 探针来源已清理，残留={leftSources}");
    }

    /// <summary>
    /// The cast truncates toward zero, so 1.5 seconds after the epoch gives 1500 and 1.9999 ms
    /// gives 1.
    /// </summary>
    private static long MsUtc(DateTime utc) => (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;

    /// <summary>列出某个指纹在 location 表里登记的所有 source_id（未缺失的那批）。</summary>
    private static List<string> SourceIdsOf(string fingerprint)
    {
        var list = new List<string>();
        // Opened read-only with a private cache, so this lookup cannot write to the library file.
        var builder = new SqliteConnectionStringBuilder { DataSource = Library.DbPath, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private };
        using var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Rows marked missing are left out, and ordering by source_id keeps the printed list
        // stable between runs.
        cmd.CommandText = "SELECT source_id FROM location WHERE fingerprint = $fp AND missing = 0 ORDER BY source_id";
        cmd.Parameters.AddWithValue("$fp", fingerprint);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }
}
