/*
 * Exercises RemoteStore end to end against servers started inside the process, printing one tagged
 * line per stage with an ok-style flag. RunDavTest builds a temp tree, starts an HttpListener on a
 * free loopback port and serves it from a background ServeAsync loop. That loop answers PROPFIND
 * with XML built by MultiStatus and AppendResponse, and any other method with file bytes, all
 * behind one fixed Basic credential. The test then lists, mirrors twice, sends a raw PROPFIND for
 * comparison, and checks that a wrong password is refused. RunFtpTest repeats list and mirror for
 * four MiniFtp flavors, one server and port each. Both remove their temp tree, saved store record
 * and mirror folder in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Elteren;

public partial class App : Application
{
    /// <summary>
    /// The hits list and serverError are written by the server task and read here with no locking.
    /// </summary>
    static void RunDavTest()
    {
        // A fixed path under the temp folder; BuildTree deletes it first, so leftovers from an
        // earlier run cannot change the counts.
        string tmp = Path.Combine(Path.GetTempPath(), "elteren-dav-root");
        string tree = BuildTree(tmp);
        int port = FreePort();
        HttpListener listener = new();
        // HttpListener prefixes must end with a slash; the host here is localhost, while FreePort
        // probes the loopback address.
        listener.Prefixes.Add($"http://localhost:{port}/");
        List<string> hits = new();
        string? serverError = null;
        try
        {
            listener.Start();
            // This is fire-and-forget: the loop ends only when finally stops the listener, and
            // per-request failures reach serverError through the callback.
            _ = Task.Run(() => ServeAsync(listener, tree, hits, e => serverError = e));
            // If Parse returns null the method returns here, but finally still stops the listener
            // and deletes the tree.
            RemoteStore store = RemoteStore.Parse($"webdav://localhost:{port}/dav/音乐", "u", "p", out string err);
            Console.WriteLine($"[dav-parse] kind={store?.Kind} url={store?.Url} "
                + $"err={err} ok={store != null && store.Kind == StoreKind.WebDav}");
            if (store == null) return;

            // 拿清单
            List<RemoteStore.Entry> entries = Task.Run(() => store.List()).GetAwaiter().GetResult();
            // 清单返回的 Rel 必须不带 dav/ 前段。
            // 原始报文：直接发到 listener，绕开所有库的猜测。
            using (HttpClient hc = new())
            {
                // This raw PROPFIND bypasses RemoteStore so the printed line shows exactly what
                // ServeAsync sends; the credential must match the string built in ServeAsync.
                hc.DefaultRequestHeaders.Authorization = new(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")));
                using HttpRequestMessage rq = new(new HttpMethod("PROPFIND"), $"http://localhost:{port}/dav/音乐/");
                // ServeAsync ignores Depth; MultiStatus always returns the collection plus its
                // direct children.
                rq.Headers.TryAddWithoutValidation("Depth", "1");
                rq.Content = new StringContent(
                    "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/></d:prop></d:propfind>",
                    Encoding.UTF8, "application/xml");
                HttpResponseMessage r = hc.SendAsync(rq).GetAwaiter().GetResult();
                string raw = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                System.Xml.XmlDocument doc = new();
                // On a parse error the document stays empty, so both counts below come out as zero
                // rather than throwing.
                try { doc.LoadXml(raw); }
                catch (Exception ex) { Console.WriteLine("[dav-raw] 解析不了：" + ex.Message); }
                // One count matches response elements by local name whatever their prefix, the
                // other through the d prefix bound by Ns. For the folder requested here both
                // should be two: the folder itself and its one subfolder.
                Console.WriteLine($"[dav-raw] {(int)r.StatusCode} bytes={raw.Length} "
                    + $"responses={doc.SelectNodes("//*[local-name()='response']")?.Count ?? -1} "
                    + $"prefixed={doc.SelectNodes("//d:response", Ns())?.Count ?? -1} "
                    + $"head={Trunc(raw.Replace("\n", " "), 90)}");
            }
            // ok needs exactly two entries, the two mp3 files in the tree, and no Rel still
            // carrying a dav/ prefix.
            Console.WriteLine($"[dav-list] n={entries.Count} hits=[{string.Join(" | ", hits)}] "
                + $"rel=[{string.Join(" ; ", entries.Select(e => e.Rel))}] "
                + $"ok={entries.Count == 2 && entries.All(e => !e.Rel.Contains("dav/"))}");

            // 整本拉
            int pulled = Task.Run(() => store.Mirror(entries, true)).GetAwaiter().GetResult();
            // If 01.mp3 is missing, local stays empty and exists is false, so the mirror line
            // reports failure instead of throwing.
            RemoteStore.Entry? e01 = entries.FirstOrDefault(e => e.Rel.EndsWith("01.mp3", StringComparison.Ordinal));
            string local = e01 == null ? "" : Path.Combine(store.MirrorDir, e01.Rel.Replace('/', Path.DirectorySeparatorChar));
            bool exists = local.Length > 0 && File.Exists(local);
            DateTime got = exists ? new FileInfo(local).LastWriteTimeUtc : default;
            // MtimeMs is milliseconds since the Unix epoch; kept allows two seconds of drift from
            // the fixed time BuildTree stamped.
            DateTime want = e01 != null ? DateTime.UnixEpoch.AddMilliseconds(e01.MtimeMs) : default;
            Console.WriteLine($"[dav-mirror] pulled={pulled} exists={exists} "
                + $"same={exists && File.ReadAllText(local) == "dav-audio-1"} "
                + $"mtime={(exists ? got.ToString("yyyy-MM-dd HH:mm:ss") : "没落")} "
                + $"kept={exists && Math.Abs((got - want).TotalSeconds) < 2}");

            // 第二次增量
            Console.WriteLine("[dav-inc] second=" + Task.Run(() => store.Mirror(entries, false)).GetAwaiter().GetResult());

            // 错口令：服务端 401
            RemoteStore bad = RemoteStore.Parse($"webdav://localhost:{port}/dav/音乐", "u", "wrong", out _);
            // A List that succeeds produces a text with none of the markers, so rejected is false
            // in that case.
            string badErr = "";
            try { badErr = "抛了：" + Task.Run(() => bad.List()).GetAwaiter().GetResult().Count; }
            catch (Exception ex) { badErr = ex.Message; }
            // Refusal counts if the message contains 401 or either of two fixed fragments.
            Console.WriteLine($"[dav-auth] rejected={badErr.Contains("401") || badErr.Contains("没找到") || badErr.Contains("不接受")} "
                + $"detail={Trunc(badErr, 90)}");
        }
        catch (Exception ex)
        {
            // Any server-side error is appended so a client failure can be traced to the handler
            // that caused it.
            Console.Error.WriteLine("[davtest] 炸了：" + ex.Message + (serverError == null ? "" : " / 服务端：" + serverError));
        }
        finally
        {
            // Stopping the listener makes the pending GetContextAsync throw, which ends the
            // ServeAsync loop.
            try { listener.Stop(); listener.Close(); } catch { }
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            try
            {
                // Re-parsing the same URL yields a store whose Id is used to drop matching saved
                // entries and delete its mirror folder.
                List<RemoteStore> stores = RemoteStore.Load();
                RemoteStore mine = RemoteStore.Parse($"webdav://localhost:{port}/dav/音乐", "u", "p", out _);
                if (mine != null)
                {
                    stores.RemoveAll(x => x.Id == mine.Id);
                    RemoteStore.Save(stores);
                    if (Directory.Exists(mine.MirrorDir))
                        Directory.Delete(mine.MirrorDir, true);
                }
            }
            catch { }
        }
    }

    /// <summary>建一棵测试树：dav/ 下 音乐/专辑A/01.mp3 02.mp3 cover.jpg，mtime 固定。</summary>
    static string BuildTree(string root)
    {
        // Deleting first keeps the tree at exactly three files.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        string dir = Path.Combine(root, "dav", "音乐", "专辑A");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "01.mp3"), "dav-audio-1");
        File.WriteAllText(Path.Combine(dir, "02.mp3"), "dav-audio-2");
        File.WriteAllText(Path.Combine(dir, "cover.jpg"), "not-audio");
        // Every file gets the same UTC write time, which the mirror check compares against.
        DateTime newer = new(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        foreach (string f in Directory.GetFiles(dir)) File.SetLastWriteTimeUtc(f, newer);
        return root;
    }

    /// <summary>
    /// Requests are handled one at a time; each is answered and closed before the next context is
    /// awaited.
    /// </summary>
    static async Task ServeAsync(HttpListener listener, string root, List<string> hits, Action<string> note)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped or closed, which is the only way
            // out of the loop.
            try { ctx = await listener.GetContextAsync(); } catch { break; }
            try
            {
                HttpListenerRequest rq = ctx.Request;
                HttpListenerResponse res = ctx.Response;
                string? header = rq.Headers["Authorization"];
                string want = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p"));
                // An exact string match: a missing header or any other credential gets 401 with a
                // Basic challenge.
                if (header != want)
                {
                    res.StatusCode = 401;
                    res.AddHeader("WWW-Authenticate", "Basic realm=\"elteren-dav\"");
                    res.Close();
                    continue;
                }
                // Percent-encoding is decoded so non-ASCII and spaced names match the disk names.
                // For example, /dav/音乐/专辑A/01.mp3 gives rel 音乐/专辑A/01.mp3 and disk
                // root/dav/音乐/专辑A/01.mp3.
                string path = Uri.UnescapeDataString(rq.Url!.AbsolutePath);
                string rel = path.StartsWith("/dav/") ? path["/dav".Length..].TrimStart('/') : path.TrimStart('/');
                string disk = Path.Combine(root, "dav", rel.Replace('/', Path.DirectorySeparatorChar));
                // Each hit is recorded as method:rel and printed in the dav-list line.
                hits.Add(rq.HttpMethod + ":" + rel);
                // PROPFIND always returns 207; every other method is served like a GET.
                if (rq.HttpMethod == "PROPFIND")
                {
                    string xml = MultiStatus(disk, rel);
                    byte[] b = Encoding.UTF8.GetBytes(xml);
                    res.StatusCode = 207;
                    res.ContentType = "application/xml; charset=utf-8";
                    res.ContentLength64 = b.Length;
                    await res.OutputStream.WriteAsync(b);
                }
                else if (File.Exists(disk))
                {
                    byte[] b = await File.ReadAllBytesAsync(disk);
                    res.StatusCode = 200;
                    res.ContentLength64 = b.Length;
                    await res.OutputStream.WriteAsync(b);
                }
                else res.StatusCode = 404;
                res.Close();
            }
            catch (Exception ex)
            {
                // The error is reported and the response aborted, so the client sees a broken
                // connection instead of waiting.
                note(ex.Message);
                try { ctx.Response.Abort(); } catch { }
            }
        }
    }

    /// <summary>最小的多状态响应：目录自身 + 直属项。</summary>
    static string MultiStatus(string disk, string rel)
    {
        // When disk is not a folder, its parent folder is listed instead.
        string dir = Directory.Exists(disk) ? disk : Path.GetDirectoryName(disk)!;
        // With an empty self, the child hrefs skip the extra slash so they read /dav/name.
        string self = rel.TrimEnd('/');
        StringBuilder sb = new("<?xml version=\"1.0\" encoding=\"utf-8\"?><d:multistatus xmlns:d=\"DAV:\">");
        // The collection's own entry comes first, then subfolders with trailing slashes, then
        // files with size and time.
        AppendResponse(sb, "/dav/" + self + "/", true, 0, default);
        foreach (string sub in Directory.GetDirectories(dir))
            AppendResponse(sb, "/dav/" + (self.Length == 0 ? "" : self + "/") + Path.GetFileName(sub) + "/", true, 0, default);
        foreach (string f in Directory.GetFiles(dir))
        {
            FileInfo fi = new(f);
            AppendResponse(sb, "/dav/" + (self.Length == 0 ? "" : self + "/") + Path.GetFileName(f), false, fi.Length, fi.LastWriteTimeUtc);
        }
        sb.Append("</d:multistatus>");
        return sb.ToString();
    }

    static void AppendResponse(StringBuilder sb, string href, bool isDir, long size, DateTime mtime)
    {
        // Each segment is escaped separately so slashes survive. Splitting /dav/音乐/ gives an empty
        // segment at each end, which keeps the leading and trailing slash on rejoin.
        string enc = string.Join('/', href.Split('/').Select(seg => Uri.EscapeDataString(seg)));
        sb.Append("<d:response><d:href>").Append(enc).Append("</d:href>");
        sb.Append("<d:propstat><d:prop><d:resourcetype>")
            .Append(isDir ? "<d:collection/>" : "")
            .Append("</d:resourcetype>");
        if (!isDir)
        {
            sb.Append("<d:getcontentlength>").Append(size).Append("</d:getcontentlength>");
            // The R format writes an RFC 1123 HTTP date with whole seconds only, which is why the
            // mirror checks allow two seconds.
            sb.Append("<d:getlastmodified>").Append(mtime.ToString("R")).Append("</d:getlastmodified>");
        }
        sb.Append("</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat>");
        // Folders also carry a 404 propstat for length and type, so a client must cope with mixed
        // status blocks.
        if (isDir)
            sb.Append("<d:propstat><d:prop><d:getcontentlength/><d:getcontenttype/></d:prop>"
                + "<d:status>HTTP/1.1 404 Not Found</d:status></d:propstat>");
        sb.Append("</d:response>");
    }

    /// <summary>
    /// Binds prefix d to the DAV: namespace for the prefixed XPath count.
    /// </summary>
    static System.Xml.XmlNamespaceManager Ns()
    {
        System.Xml.XmlNamespaceManager n = new(new System.Xml.NameTable());
        n.AddNamespace("d", "DAV:");
        return n;
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read and then released.
    /// </summary>
    static int FreePort()
    {
        System.Net.Sockets.TcpListener l = new(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static string Trunc(string s, int max)
    {
        // The ellipsis is added after max characters, so the result can be max + 1 long.
        if (s.Length > max) return s.Substring(0, max) + "…";
        return s;
    }

    /// <summary>
    /// FTP 四种方言各跑一遍：列清单、镜像、增量。
    /// </summary>
    static void RunFtpTest()
    {
        // Shared by all four flavors; each flavor gets its own server on a new port.
        string tmp = Path.Combine(Path.GetTempPath(), "elteren-ftp-root");
        try
        {
            string tree = BuildFtpTree(tmp);
            // RunOneFlavor catches its own failures, so one broken flavor does not stop the rest;
            // this outer catch mostly covers BuildFtpTree.
            foreach (string flavor in new[] { "unix", "iis", "ftps", "ls2" })
                RunOneFlavor(tree, flavor);
        }
        catch (Exception ex) { Console.Error.WriteLine("[ftptest] 炸了：" + ex); }
        finally
        {
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }
    }

    static void RunOneFlavor(string tree, string flavor)
    {
        // The port is chosen just before the server for this flavor binds it.
        int port = FreeTcpPort();
        using MiniFtp srv = new(tree, port, flavor);
        // The server must be running before Parse and List connect.
        srv.Start();
        string text;
        // Only the ftps flavor uses the ftps scheme, yet the parse check still expects
        // StoreKind.Ftp.
        RemoteStore store = RemoteStore.Parse(
            $"{(flavor == "ftps" ? "ftps" : "ftp")}://127.0.0.1:{port}/音乐",
            "u", "p", out text)!;
        Console.WriteLine($"[ftp-parse-{flavor}] kind={store?.Kind} url={store?.Url} err={text} "
            + $"ok={store != null && store.Kind == StoreKind.Ftp}");
        // Returning here skips the try, so no store cleanup runs for a failed parse.
        if (store == null) return;
        try
        {
            List<RemoteStore.Entry> entries = Task.Run(() => store.List()).GetAwaiter().GetResult();
            // 只留下两条音频 + 空格名；cover.jpg 要被过滤掉
            Console.WriteLine($"[ftp-list-{flavor}] n={entries.Count} rel=[{string.Join(" ; ", entries.Select(e => e.Rel))}] "
                + $"audioOnly={entries.Count == 3} walked={string.Join(">", srv.Dirs)}");
            // For ls2, both stamps must fall in the tree's month, not on today's date, and share
            // hour and minute. First throws if a name is missing, which the catch below reports.
            if (flavor == "ls2")
            {
                long mt0 = entries.First(e => e.Rel.EndsWith("01.mp3", StringComparison.Ordinal)).MtimeMs;
                long mt1 = entries.First(e => e.Rel.EndsWith("02.mp3", StringComparison.Ordinal)).MtimeMs;
                RemoteStore.Entry? withSpace = entries.FirstOrDefault(e => e.Rel.Contains(' '));
                DateTime t0 = DateTime.UnixEpoch.AddMilliseconds(mt0), t1 = DateTime.UnixEpoch.AddMilliseconds(mt1);
                Console.WriteLine($"[ftp-stamp] 不带年份={t0:yyyy-MM-dd HH:mm} ISO={t1:yyyy-MM-dd HH:mm} "
                    + $"月都对={t0.Month == 7 && t1.Month == 7} 没认成今天={t0.Date != DateTime.UtcNow.Date && t1.Date != DateTime.UtcNow.Date} "
                    + $"时分没丢={t0.ToString("HH:mm") == t1.ToString("HH:mm")} 带空格名={withSpace?.Rel ?? "无"}");
            }

            // 第一次镜像
            int pulled = Task.Run(() => store.Mirror(entries, true)).GetAwaiter().GetResult();
            RemoteStore.Entry? e01 = entries.FirstOrDefault(e => e.Rel.EndsWith("01.mp3", StringComparison.Ordinal));
            string local = e01 == null ? "" : Path.Combine(store.MirrorDir, e01.Rel.Replace('/', Path.DirectorySeparatorChar));
            bool exists = local.Length > 0 && File.Exists(local);
            DateTime got = exists ? new FileInfo(local).LastWriteTimeUtc : default;
            DateTime want = e01 != null ? DateTime.UnixEpoch.AddMilliseconds(e01.MtimeMs) : default;
            Console.WriteLine($"[ftp-mirror-{flavor}] pulled={pulled} exists={exists} "
                + $"same={exists && File.ReadAllText(local) == "ftp-audio-1"} "
                + $"kept={exists && Math.Abs((got - want).TotalSeconds) < 2}");

            // 第二次：没变就不该再下一个字节
            int second = Task.Run(() => store.Mirror(entries, false)).GetAwaiter().GetResult();
            // Remote sizes are printed next to local file lengths so a re-download or a truncated
            // copy shows up; a file not yet present prints a placeholder.
            string sizes = string.Join(" ; ", entries.Select(e => e.Rel + "=" + e.Size));
            string localSizes = string.Join(" ; ", entries.Select(e =>
            {
                string p = Path.Combine(store.MirrorDir, e.Rel.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(p) ? new FileInfo(p).Length.ToString() : "无";
            }));
            Console.WriteLine($"[ftp-inc-{flavor}] second={second} sizes=[{sizes}] local=[{localSizes}]");
        }
        catch (Exception ex)
        {
            // The server's last error is appended when it has one.
            Console.WriteLine($"[ftp-{flavor}] 失败：{Trunc(ex.Message, 150)}"
                + (srv.LastError?.Length > 0 ? " / 服务端：" + Trunc(srv.LastError, 120) : ""));
        }
        finally
        {
            try
            {
                // Removes this flavor's saved store and mirror folder so later flavors start
                // clean.
                List<RemoteStore> stores = RemoteStore.Load();
                stores.RemoveAll(x => x.Id == store.Id);
                RemoteStore.Save(stores);
                if (Directory.Exists(store.MirrorDir)) Directory.Delete(store.MirrorDir, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// FTP 的树：注意第三个文件名带**空格**。
    /// </summary>
    static string BuildFtpTree(string root)
    {
        // Deleting first keeps the tree at exactly four files.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        string dir = Path.Combine(root, "音乐", "专辑A");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "01.mp3"), "ftp-audio-1");
        File.WriteAllText(Path.Combine(dir, "02.mp3"), "ftp-audio-2");
        // A name with spaces checks that listing lines are split into fields correctly.
        File.WriteAllText(Path.Combine(dir, "名字 带 空格.mp3"), "ftp-audio-3");
        File.WriteAllText(Path.Combine(dir, "cover.jpg"), "not-audio");
        // All files share one UTC time, which the mirror and stamp checks compare against.
        DateTime t = new(2020, 7, 8, 9, 10, 11, DateTimeKind.Utc);
        foreach (string f in Directory.GetFiles(dir)) File.SetLastWriteTimeUtc(f, t);
        return root;
    }

    /// <summary>
    /// Same port-0 probe as FreePort.
    /// </summary>
    static int FreeTcpPort()
    {
        TcpListener l = new(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

}
