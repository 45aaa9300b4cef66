/*
 * Self-tests the update flow and hosts a loopback FTP/FTPS server for tests. RunUpdateSelf builds
 * a fake install directory and a new-version zip under baseDir, writes a manifest with Manifest,
 * and points the "updateChannel" setting at it. It then drives Update through fetch, a
 * bad-checksum download, staging, the apply script and a rollback, printing each check to the
 * console, and ends with OverlaySequence, which repeats the pattern for hotfix resource overlays.
 * Each step rewrites "updateChannel" before calling FetchAsync, so the order of steps matters.
 * MiniFtp runs one Session per accepted connection: it parses commands line by line, keeps login
 * state and the working directory per session, and queues each LIST or RETR in _pending for the
 * data connection, where SendOver and Line write file bytes or a listing in one of three styles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Elteren;

public partial class App
{
    // 更新流程的自检：假安装目录 → 本地渠道 → 校验 → 暂存 → 换包 → 回滚 → 热更新覆盖层。
    private static void RunUpdateSelf(string baseDir)
    {
        // 假安装目录：一个会被换掉的可执行文件 + 一个没在新版里的独有文件。
        var appDir = Update.AppDir;
        // dist plays the channel side and holds the package zip and every manifest the test
        // writes.
        var dist = Path.Combine(baseDir, "dist");
        // Wiping baseDir first lets each run start from an empty tree; the catch covers the first
        // run, when the directory does not exist yet.
        try { Directory.Delete(baseDir, true); } catch { }
        Directory.CreateDirectory(appDir);
        Directory.CreateDirectory(dist);
        Directory.CreateDirectory(Update.WorkDir);
        // The old exe is a couple of raw bytes and the new one is text, so a successful swap
        // visibly changes its content.
        File.WriteAllBytes(Path.Combine(appDir, "Elteren.exe"), new byte[] { 0x4D, 0x5A });
        File.WriteAllText(Path.Combine(appDir, "Elteren.dll"), "老 dll");
        // mark.txt is the version marker read after each step: "v-old" before applying, "v-new"
        // after.
        File.WriteAllText(Path.Combine(appDir, "mark.txt"), "v-old");
        // 独有文件：新版里没有，换完必须还在。
        File.WriteAllText(Path.Combine(appDir, "只此一份.txt"), "新版里没有这个文件，换完必须还在");

        // 新版解压出来的样子
        var payload = Path.Combine(baseDir, "newver");
        // The payload reuses the three old names so they must be overwritten, and adds 新增文件.txt,
        // which must show up after applying.
        Directory.CreateDirectory(payload);
        File.WriteAllText(Path.Combine(payload, "Elteren.exe"), "新版 exe 内容");
        File.WriteAllText(Path.Combine(payload, "Elteren.dll"), "新 dll");
        File.WriteAllText(Path.Combine(payload, "mark.txt"), "v-new");
        File.WriteAllText(Path.Combine(payload, "新增文件.txt"), "新带来的");

        var zip = Path.Combine(dist, "elteren-test.zip");
        // The two-argument overload zips the directory's contents without the directory itself, so
        // the files sit at the zip root.
        ZipFile.CreateFromDirectory(payload, zip);

        // The hash is taken from the finished zip; the broken manifest below replaces exactly this
        // string.
        var hash = Update.Sha256(zip);
        var manifest = Path.Combine(dist, "update.json");

        // 渠道地址从设置里来
        File.WriteAllText(manifest, Manifest("elteren-test.zip", hash, new FileInfo(zip).Length,
            null, null, null));
        // The manifest names the package only by file name, yet the check below compares
        // PackageUrl with the full zip path. The test therefore expects the name to be resolved
        // next to the manifest.
        Library.SetSetting("updateChannel", manifest);

        Console.WriteLine($"[setup] 假安装={appDir}");
        // Only the first 12 hex characters are printed to keep the line short.
        Console.WriteLine($"[setup] 渠道={manifest} 包校验码={hash[..12]}");
        Console.WriteLine($"[version] 程序自己报的版本={Update.Version} 状态行={Update.StatusLine()}");

        // 取清单
        var (info, why) = Update.FetchAsync().GetAwaiter().GetResult();
        Console.WriteLine($"[check] 取到={info != null} 出错='{why}' 版本={info?.Version} " +
                          $"算新版={info != null && Update.IsNewer(info.Version)} " +
                          $"包地址认对={info?.PackageUrl == zip}");
        // Each printed flag is true when IsNewer behaves as expected. The 0.5.10 case checks a
        // numeric compare: as numbers 10 beats 9, but an ordinal string compare puts "10" before
        // "9".
        Console.WriteLine($"[check-old] 同一个版本不算新={!Update.IsNewer(Update.Version)} " +
                          $"更旧的不算新={!Update.IsNewer("0.0.1")} " +
                          $"两位小版本号按数字比（0.5.10 算新，不是字符串比）={Update.IsNewer("0.5.10")}");

        // 校验码对不上就停住，什么都不动
        var broken = Path.Combine(dist, "update-broken.json");
        // Only the checksum changes; it becomes 64 '0' characters, the length of a SHA-256 hex
        // string. URL and size still match, so the checksum is the only thing the download can
        // reject on.
        File.WriteAllText(broken, File.ReadAllText(manifest).Replace(hash, new string('0', 64)));
        Library.SetSetting("updateChannel", broken);
        (info, why) = Update.FetchAsync().GetAwaiter().GetResult();
        // info! assumes the broken manifest still parses; the returned message is printed as-is.
        var badHash = Update.DownloadPackageAsync(info!).GetAwaiter().GetResult();
        Console.WriteLine($"[badhash] {badHash}");
        Console.WriteLine($"[badhash] 安装目录没动={File.ReadAllText(Path.Combine(appDir, "mark.txt")) == "v-old"} " +
                          $"没留待换包={!Update.HasPending()}");
        // Restores the good channel, because every later fetch reads this setting.
        Library.SetSetting("updateChannel", manifest);  // 后面正式流程还要用

        // 正常下载：只进暂存，安装目录不动
        var good = Update.FetchAsync().GetAwaiter().GetResult().info!;
        // Staging should fill PayloadDir and record a pending swap without touching appDir; the
        // next line reads the staged marker from there.
        var staged = Update.DownloadPackageAsync(good).GetAwaiter().GetResult();
        var stagedMark = Path.Combine(Update.PayloadDir, "mark.txt");
        Console.WriteLine($"[stage] {staged}");
        Console.WriteLine($"[stage] 暂存里是新版={File.Exists(stagedMark) && File.ReadAllText(stagedMark) == "v-new"} " +
                          $"待换包记下了={Update.HasPending()} 安装目录还是老的={File.ReadAllText(Path.Combine(appDir, "mark.txt")) == "v-old"}");

        // 换包：新版起来写了鲜度戳，算成功
        RunApplyScript(appDir, true, 3);
        var mark = File.ReadAllText(Path.Combine(appDir, "mark.txt"));
        var uniqueKept = File.Exists(Path.Combine(appDir, "只此一份.txt"));
        var addedIn = File.Exists(Path.Combine(appDir, "新增文件.txt"));
        var dll = File.ReadAllText(Path.Combine(appDir, "Elteren.dll"));
        var cleared = !Update.HasPending();
        Console.WriteLine($"[apply-ok] 换完 mark={mark} 换上了={mark == "v-new"} dll={dll} 新文件带进来了={addedIn} 独有文件没被删={uniqueKept} 待换包已清={cleared}");

        // 回滚：恢复老版本，再暂存一次，这回新版不写鲜度戳
        File.WriteAllText(Path.Combine(appDir, "mark.txt"), "v-old");
        File.WriteAllText(Path.Combine(appDir, "Elteren.dll"), "老 dll");
        if (File.Exists(Path.Combine(appDir, "新增文件.txt")))
            File.Delete(Path.Combine(appDir, "新增文件.txt"));
        // Stages again, because the successful apply above cleared the pending swap.
        Update.DownloadPackageAsync(good).GetAwaiter().GetResult();
        // With alive=false no stamp is written during the 2-second wait; the printed line expects
        // exit code 1 and the old marker and dll back in place.
        var exitCode = RunApplyScript(appDir, false, 2);
        var back = File.ReadAllText(Path.Combine(appDir, "mark.txt"));
        Console.WriteLine($"[rollback] 脚本退出码={exitCode} 期望 1；安装目录退回={back} " +
                          $"老 dll 回来了={File.ReadAllText(Path.Combine(appDir, "Elteren.dll")) == "老 dll"}");

        // Runs last and reuses baseDir for its hotfix files.
        OverlaySequence(baseDir);
        Console.WriteLine($"[update] 清理：安装目录与临时渠道都留在 {baseDir}（下次跑之前会整只删掉）");
    }

    // 热更新覆盖层：同版本盖上且只盖一层，版本对不上则撤回
    private static void OverlaySequence(string baseDir)
    {
        // The colour and the merged-dictionary count are recorded before any overlay, so both can
        // be compared after applying and after reverting.
        var before = BrushHex("AccentBrush");
        var layersBefore = Current.Resources.MergedDictionaries.Count;
        // A hotfix targeted at the running version should be applied, adding exactly one
        // dictionary.
        MakeHotfix(baseDir, Update.Version, "#00FF00");
        var applied = Update.ApplyHotfixAsync(FetchOrFail(baseDir)).GetAwaiter().GetResult();
        var after = BrushHex("AccentBrush");
        var layersAfter = Current.Resources.MergedDictionaries.Count;
        // Reloading the overlay should replace it rather than stack a second layer, so the count
        // must stay at layersAfter.
        Update.ReloadOverlay();
        var layersReload = Current.Resources.MergedDictionaries.Count;
        Console.WriteLine($"[hotfix-apply] {applied} | 朱红 {before} → {after} 真盖上={after != before} " +
                          $"只盖一层={layersAfter - layersBefore == 1}（{layersBefore}→{layersAfter}） " +
                          $"重复套用不堆层={layersReload == layersAfter}（{layersAfter}→{layersReload}）");

        // "1.2.3" is used as a version different from Update.Version, so the overlay is expected
        // to be removed and the colour and count to return to their starting values.
        MakeHotfix(baseDir, "1.2.3", "#0000FF");
        var mismatch = Update.ApplyHotfixAsync(FetchOrFail(baseDir)).GetAwaiter().GetResult();
        var reverted = BrushHex("AccentBrush");
        var layersReverted = Current.Resources.MergedDictionaries.Count;
        Console.WriteLine($"[hotfix-mismatch] {mismatch} | 颜色撤回原来的={reverted == before}（现在是 {reverted}） " +
                          $"层数退回={layersReverted == layersBefore}（{layersReload}→{layersReverted}）");
    }

    /// <summary>
    /// Turns a failed fetch into an exception carrying the reason text, so overlay checks never run
    /// on a null Info.
    /// </summary>
    private static Update.Info FetchOrFail(string baseDir)
    {
        var (info, why) = Update.FetchAsync().GetAwaiter().GetResult();
        if (info == null) throw new InvalidOperationException("取清单失败：" + why);
        return info;
    }

    /// <summary>
    /// Recreates the source directory so the zip holds only theme.xaml. The old zip is deleted
    /// because CreateFromDirectory throws when the target file exists. The manifest gets only a
    /// hotfix section, whose url is the bare file name.
    /// </summary>
    private static void MakeHotfix(string baseDir, string forVersion, string hex)
    {
        var src = Path.Combine(baseDir, "hotfix-src");
        if (Directory.Exists(src)) Directory.Delete(src, true);
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Combine(src, "theme.xaml"),
            "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<SolidColorBrush x:Key=\"AccentBrush\" Color=\"" + hex + "\" /></ResourceDictionary>");
        var zip = Path.Combine(baseDir, "hotfix.zip");
        if (File.Exists(zip)) File.Delete(zip);
        ZipFile.CreateFromDirectory(src, zip);
        var manifest = Path.Combine(baseDir, "update-hotfix.json");
        File.WriteAllText(manifest, Manifest(null, null, 0, "hotfix.zip", Update.Sha256(zip), forVersion));
        Library.SetSetting("updateChannel", manifest);
    }

    /// <summary>
    /// Returns "(没有)" when the key is missing or is not a SolidColorBrush. WPF prints colours as
    /// #AARRGGBB, so "#00FF00" reads back as "#FF00FF00".
    /// </summary>
    private static string BrushHex(string key)
    {
        var brush = Current.Resources[key] as System.Windows.Media.SolidColorBrush;
        return brush == null ? "(没有)" : brush.Color.ToString();
    }

    // 跑一遍换包脚本；alive=true 时模拟新版起来后写下鲜度戳
    private static int RunApplyScript(string appDir, bool alive, int waitSeconds)
    {
        // 脚本本来要等本进程退出，换成一个不存在的进程号让它直接开工
        var script = Update.ApplyScript(waitSeconds)
            .Replace($"$WaitPid = {Environment.ProcessId}", "$WaitPid = 999999");
        // The script is written into WorkDir, the same directory the apply log is read from
        // afterwards.
        var path = Path.Combine(Update.WorkDir, "apply-test.ps1");
        Directory.CreateDirectory(Update.WorkDir);
        // The BOM matters because Windows PowerShell reads a BOM-less script in the system ANSI
        // code page, which would garble the Chinese text.
        File.WriteAllText(path, script, new UTF8Encoding(true));
        if (alive)
        {
            // Waits 1.2 s, then tries to write the stamp up to 40 times, 100 ms apart while the
            // file is locked, and stops at the first success, so it gives up after about 5 s.
            // "9.9.9" matches the version in Manifest.
            Task.Run(() =>
            {
                Thread.Sleep(1200);
                for (var i = 0; i < 40; i++)
                {
                    try { File.WriteAllText(Update.StampFile, $"9.9.9|{DateTime.Now:O}"); }
                    catch { Thread.Sleep(100); continue; }
                    break;
                }
            });
        }
        // UseShellExecute must be false for redirection; Bypass lets the unsigned temporary script
        // run.
        var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{path}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var proc = Process.Start(psi)!;
        // Both pipes drain at once while waiting, so the script cannot block on a full pipe and a
        // hung script still runs into the 60 s limit.
        var drain = Task.WhenAll(proc.StandardOutput.ReadToEndAsync(), proc.StandardError.ReadToEndAsync());
        // If the script is still running after 60 s, HasExited stays false and the method returns
        // -1.
        proc.WaitForExit(60000);
        // Index 1 is stderr; it is used only if both reads finish within a second of the wait.
        var err = drain.Wait(1000) ? drain.Result[1] : "";
        // The log is read and then deleted, so the next run counts only its own lines; File.Delete
        // does nothing when the file is absent.
        var log = Path.Combine(Update.WorkDir, "apply.log");
        var lines = File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
        File.Delete(log);
        var code = proc.HasExited ? proc.ExitCode : -1;
        var tail = string.Join(" / ", lines.Skip(Math.Max(0, lines.Length - 3)));
        Console.WriteLine($"[apply] alive={alive} 退出码={code} 脚本说了 {lines.Length} 行：{tail}");
        if (!string.IsNullOrWhiteSpace(err)) Console.WriteLine($"[apply] stderr: {err.Trim()}");
        return code;
    }

    /// <summary>
    /// The top-level version is fixed at "9.9.9", the same value the stamp writer uses. A package
    /// section is added only with a package name, and a hotfix section only with a hotfix name, so
    /// one call builds either kind of manifest.
    /// </summary>
    private static string Manifest(string? pkgName, string? pkgSha, long pkgSize, string? hotName, string? hotSha, string? hotFor)
    {
        var root = new JsonObject
        {
            ["version"] = "9.9.9",
            ["notes"] = pkgName != null ? "自检版" : "自检热更",
            ["publishedAt"] = "2026-11-08",
        };
        if (pkgName != null)
            root["package"] = new JsonObject { ["url"] = pkgName, ["sha256"] = pkgSha, ["size"] = pkgSize };
        if (hotName != null)
            root["hotfix"] = new JsonObject { ["url"] = hotName, ["sha256"] = hotSha, ["forVersion"] = hotFor };
        return root.ToJsonString();
    }

    // 本机回环上的迷你 FTP/FTPS 服务，供自检用
    private sealed partial class MiniFtp : IDisposable
    {
        /// <summary>
        /// Records every LIST path as it is resolved, including paths that turn out to be missing
        /// on disk.
        /// </summary>
        public List<string> Dirs = new();   // 按先后记着每条 LIST 的路径
        /// <summary>
        /// Holds the message of the most recent exception that ended a session.
        /// </summary>
        public string LastError = "";
        private readonly string _root;
        private readonly string _flavor;
        private readonly TcpListener _listener;
        /// <summary>
        /// Only the "ftps" flavor enables TLS; the other flavors change SYST and the listing style.
        /// </summary>
        private readonly bool _tls;
        /// <summary>
        /// Created in Start, and only for TLS, so AUTH TLS on other flavors gets 534.
        /// </summary>
        private System.Security.Cryptography.X509Certificates.X509Certificate2? _cert;
        /// <summary>
        /// The LIST or RETR each session has queued for its next data connection, keyed by that
        /// session's control stream.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Stream, (bool Retr, string Arg)> _pending = new();

        /// <summary>
        /// The constructor only binds the endpoint; listening starts inside RunAsync after Start.
        /// </summary>
        public MiniFtp(string root, int port, string flavor)
        {
            _root = root; _flavor = flavor; _tls = flavor == "ftps";
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            // The certificate is made before the accept loop starts, so no session can see it
            // half-built.
            if (_tls) _cert = SelfSigned();
            _ = Task.Run(RunAsync);
        }

        private static System.Security.Cryptography.X509Certificates.X509Certificate2 SelfSigned()
        {
            using var rsa = System.Security.Cryptography.RSA.Create(2048);
            var req = new System.Security.Cryptography.X509Certificates.CertificateRequest(
                "CN=localhost", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(false, false, 0, false));
            req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment, false));
            var san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost"); san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            using var cer = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
            // SslStream 在 Windows 上要能携带私钥
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(
                cer.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), (string?)null,
                System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Each client gets its own task; when Dispose stops the listener, the pending accept
        /// throws and the loop ends.
        /// </summary>
        private async Task RunAsync()
        {
            _listener.Start();
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { break; }
                _ = Task.Run(() => Session(client));
            }
        }

        /// <summary>
        /// Per-connection state lives in locals: the current stream (plain or TLS), login flag and
        /// cwd. The verb is upper-cased but the argument keeps its case: "cwd Music" gives CWD and
        /// "Music", and "PWD" gives an empty argument.
        /// </summary>
        private async void Session(TcpClient client)
        {
            Stream control = client.GetStream();
            var sr = new StreamReader(control, System.Text.Encoding.UTF8);
            bool authed = false; string cwd = "/";
            try
            {
                await Write(control, "220 elteren-mini-ftp");
                while (true)
                {
                    var line = await sr.ReadLineAsync();
                    // A null line means the client closed the connection, which ends the session
                    // without an error.
                    if (line == null) break;
                    var sp = line.IndexOf(' ');
                    var cmd = (sp < 0 ? line : line[..sp]).ToUpperInvariant();
                    var arg = sp < 0 ? "" : line[(sp + 1)..];
                    switch (cmd)
                    {
                        case "AUTH":
                            if (arg.StartsWith("TLS", StringComparison.OrdinalIgnoreCase))
                            {
                                // Without a certificate the session answers 534 and stays
                                // unencrypted.
                                if (_cert == null) { await Write(control, "534 no tls here"); break; }
                                await Write(control, "234 Proceed with negotiation.");
                                // With leaveInnerStreamOpen false, disposing the TLS stream also
                                // closes the socket stream.
                                var ssl = new System.Net.Security.SslStream(control, leaveInnerStreamOpen: false);
                                await ssl.AuthenticateAsServerAsync(new System.Net.Security.SslServerAuthenticationOptions
                                {
                                    ServerCertificate = _cert, ClientCertificateRequired = false,
                                    // 协议版本交给系统默认
                                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.None,
                                });
                                control = ssl;  // 此后一切走加密通路
                                sr = new StreamReader(ssl, System.Text.Encoding.UTF8);
                                break;
                            }
                            await Write(control, "502 not implemented"); break;
                        case "PBSZ":
                            await Write(control, "200 Buffer size now 0"); break;
                        case "PROT":
                            // On FTPS only "P" is accepted and anything else gets 534; on plain
                            // flavors any level is echoed back, so "PROT c" gives "200 Protection
                            // set to C".
                            await Write(control,
                                _tls && arg.Equals("P", StringComparison.OrdinalIgnoreCase)
                                ? "200 Protection set to P"
                                : _tls ? "534 data channel must be private" : $"200 Protection set to {arg.ToUpperInvariant()}");
                            break;
                        case "USER":
                            await Write(control, "331 need password"); break;
                        case "PASS":
                            // Any user name is taken and only the password "p" logs in; a wrong
                            // PASS clears an earlier login.
                            authed = arg == "p";
                            await Write(control, authed ? "230 logged in" : "530 bad password"); break;
                        case "SYST":
                            // The iis flavor reports Windows_NT, which matches the DOS-style lines
                            // Line writes for it.
                            await Write(control, _flavor == "iis" ? "215 Windows_NT" : "215 UNIX Type: L8"); break;
                        case "FEAT":
                            // A multi-line reply: "211-" opens it, the features are indented, and
                            // "211 end" closes it.
                            await Write(control, $"211-Features\r\n AUTH TLS\r\n PBSZ\r\n PROT\r\n UTF8\r\n211 end"); break;
                        case "OPTS":
                            await Write(control, "200 UTF8 set to on"); break;
                        case "TYPE":
                            await Write(control, "200 OK"); break;
                        case "PWD":
                            await Write(control, $"257 \"{cwd}\""); break;
                        case "CWD":
                            // cwd takes the new path only when it exists, so after a 550 later
                            // commands still resolve against the old directory.
                            var dir = Resolve(cwd, arg);
                            // Disk maps the resolved path under _root before the existence check.
                            var there = Directory.Exists(Disk(dir));
                            if (there) cwd = dir;
                            await Write(control, there ? "250 OK" : "550 no such dir"); break;
                        case "PASV":
                            // Each PASV opens its own listener on an OS-chosen port, which the
                            // reply splits into high and low bytes: port 50000 gives 195,80, since
                            // 195*256+80 = 50000.
                            var data = new TcpListener(IPAddress.Loopback, 0);
                            data.Start();
                            var dep = (IPEndPoint)data.LocalEndpoint;
                            await Write(control, $"227 Entering Passive Mode (127,0,0,1,{dep.Port / 256},{dep.Port % 256})");
                            // The session's entry in _pending is read when the data connection is
                            // accepted, not when PASV runs, so a LIST or RETR sent just after the
                            // connection still gets there; other sessions have their own entries.
                            _ = AcceptLoop(data, control);
                            break;
                        case "LIST":
                            // LIST and RETR only queue work and answer 150. Both write the same
                            // key, so a later command replaces an earlier one not yet sent.
                            if (!authed) { await Write(control, "530 login first"); break; }
                            var p = Resolve(cwd, arg); _pending[control] = (false, p); Dirs.Add(p);
                            await Write(control, "150 here comes the list"); break;
                        case "RETR":
                            if (!authed) { await Write(control, "530 login first"); break; }
                            _pending[control] = (true, Resolve(cwd, arg));
                            await Write(control, "150 here comes the file"); break;
                        case "QUIT":
                            // Returning instead of breaking skips the read loop; finally still
                            // disposes the client.
                            await Write(control, "221 bye"); return;
                        default:
                            await Write(control, "502 not implemented"); break;
                    }
                }
            }
            catch (Exception e) { LastError = e.Message; }   // 不吞掉：控制通道读坏了=协议不认得，不能当成 QUIT 收场
            finally { try { client.Dispose(); } catch { } }
        }

        /// <summary>
        /// Chooses by what is on disk: a file is sent as raw bytes, a directory as a listing with
        /// subdirectories first, and a missing path sends nothing. Directories are listed with size
        /// 0 and creation time, files with their length and last write time.
        /// </summary>
        private async Task SendOver(Stream ns, string path, bool isFile)
        {
            var disk = Disk(path);
            if (File.Exists(disk))
            {
                var bytes = await File.ReadAllBytesAsync(disk);
                await ns.WriteAsync(bytes);
                await ns.FlushAsync();
                return;
            }
            if (!Directory.Exists(disk)) return;
            var sb = new StringBuilder();
            foreach (var d in Directory.GetDirectories(disk))
                sb.Append(Line(new DirectoryInfo(d + Path.DirectorySeparatorChar), true, 0,
                    Directory.GetCreationTimeUtc(d))).Append("\r\n");
            foreach (var f in Directory.GetFiles(disk))
            {
                var fi = new FileInfo(f);
                sb.Append(Line(fi, false, fi.Length, fi.LastWriteTimeUtc)).Append("\r\n");
            }
            await ns.WriteAsync(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
            await ns.FlushAsync();
        }

        /// <summary>
        /// The trailing separator added for directories is trimmed first so GetFileName yields the
        /// last segment. ls2 uses "MMM dd HH:mm" but switches to "yyyy-MM-dd HH:mm" for names
        /// ending in 02.mp3; iis right-aligns sizes to 14 or writes &lt;DIR&gt;; the default style
        /// uses "MMM dd yyyy". Invariant culture keeps month names in English.
        /// </summary>
        private string Line(FileSystemInfo info, bool isDir, long size, DateTime utc)
        {
            var name = Path.GetFileName(info.FullName.TrimEnd(Path.DirectorySeparatorChar));
            return _flavor switch
            {
                "ls2" => $"{(isDir ? 'd' : '-')}rw-r--r-- 1 u u {size,10} {(name.EndsWith("02.mp3", StringComparison.Ordinal) ? utc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " " + utc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : utc.ToString("MMM dd", System.Globalization.CultureInfo.InvariantCulture) + " " + utc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))} {name}",
                "iis" => $"{utc.ToString("MM-dd-yy", System.Globalization.CultureInfo.InvariantCulture)}  {utc.ToString("hh:mmtt", System.Globalization.CultureInfo.InvariantCulture)}   {(isDir ? "<DIR>        " : size.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(14))} {name}",
                _ => $"{(isDir ? 'd' : '-')}rw-r--r-- 1 u u {size,10} {utc.ToString("MMM dd yyyy", System.Globalization.CultureInfo.InvariantCulture)} {name}",
            };
        }

        /// <summary>
        /// Strips leading slashes and swaps separators, so "/a/b.txt" becomes root\a\b.txt on
        /// Windows.
        /// </summary>
        private string Disk(string virt) => Path.Combine(_root, virt.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        /// <summary>
        /// A blank argument keeps cwd and surrounding quotes are dropped. Absolute paths collapse
        /// to one leading slash ("//x" gives "/x"), and relative names are appended, so "/music/"
        /// plus "a" gives "/music/a". For "..", cwd "/music/a" gives "/music/".
        /// </summary>
        private static string Resolve(string cwd, string arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return cwd;
            var a = arg.Trim('"');
            if (a.StartsWith('/')) return "/" + a.TrimStart('/');
            // At the root, "/" trims to "", GetDirectoryName gives null, and the path stays "/".
            // GetDirectoryName answers with '\' on Windows, so its result is turned back into '/'.
            if (a == "..") { var up = Path.GetDirectoryName(cwd.TrimEnd('/'))?.Replace('\\', '/'); return up == null ? "/" : up.TrimEnd('/') + "/"; }
            return cwd.TrimEnd('/') + "/" + a;
        }
        /// <summary>
        /// Adds CRLF and flushes after every reply; the FEAT text already carries its inner CRLFs.
        /// </summary>
        private static async Task Write(Stream control, string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text + "\r\n");
            await control.WriteAsync(bytes); await control.FlushAsync();
        }

        /// <summary>
        /// Stopping the listener ends the accept loop in RunAsync; the certificate, when one
        /// exists, is released here.
        /// </summary>
        public void Dispose()
        {
            try { _listener.Stop(); } catch { }
            _cert?.Dispose();
        }
    }
}
