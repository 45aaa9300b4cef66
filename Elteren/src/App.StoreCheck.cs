/*
 * Runs two console-driven self-tests on App. RunStoreCheck works through remote store parsing,
 * listing and mirroring of a temporary folder, the path-traversal guard, encrypted persistence of
 * the store setting, ssh config user lookup, SyncHub device, token and follow handling, SFTP key
 * loading, a network scan and the SFTP tree walk. It prints labelled lines with boolean flags
 * instead of asserting. Because it writes to the real settings and to SyncHub, its finally block
 * removes the temp folders, mirrors and test device and puts back the store list read at the
 * start. RunUpdateSelfProbe checks three environment variables and the app directory, then runs
 * RunUpdateSelf on an off-screen window and shuts down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elteren;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// 存储床自检（--storecheck）：结果一行一行打到控制台。
    /// 它摸真实配置：检查完把自检写进去的条目删掉。
    /// 覆盖解析、Id、列举与拉取、路径穿越、持久化与加密、SSH config、同传、扫描和 SFTP 遍历。
    /// </summary>
    private static void RunStoreCheck()
    {
        // Source tree for the direct-store test; Rebuild empties it first so files left by an
        // earlier run cannot change the listed count.
        var parent = Path.Combine(Path.GetTempPath(), "elteren-storecheck-src");
        // Declared outside the try so finally can delete their mirror folders; they stay null if
        // the check fails before parsing them, and that cleanup is then skipped.
        RemoteStore? probe = null, rp = null;
        // The real store list is kept as stored, so the finally block can put it back after the
        // check has saved its own entries over it.
        var realStores = Library.GetSetting("remoteStores");
        // Any exception ends all remaining checks with a single stderr line, but the finally block
        // still cleans up.
        try
        {
            // ① provider 的一锤子买卖：同一串目标，同一处判决
            foreach (var (url, kind) in new[]
                     {
                         (@"\\nas\音乐", StoreKind.Direct),
                         (@"D:\music", StoreKind.Direct),
                         ("sftp://10.0.0.9/music", StoreKind.Sftp),
                         ("webdav://10.0.0.9/dav/music", StoreKind.WebDav),
                         ("davs://host/dav/music", StoreKind.WebDav),
                         ("https://host/dav/music", StoreKind.WebDav),
                         ("ftp://10.0.0.9/music", StoreKind.Ftp),
                         ("ftps://10.0.0.9/music", StoreKind.Ftp)
                     })
            {
                // Parse returns null and fills why when it rejects a target; user and secret are
                // empty here because only the kind is being judged.
                var s = RemoteStore.Parse(url, "", "", out var why);
                // ok needs both a parsed store and the expected kind, so an https URL that parsed
                // as anything but WebDav prints ok=False.
                Console.WriteLine($"[parse] {url,-28} → {(s is null ? "报错：" + why : s.Kind + " " + s.Url)}  ok={s is not null && s.Kind == kind}");
            }
            // ok only checks that a reason text came back; the printed verdict shows whether Parse
            // accepted the bare name.
            Console.WriteLine($"[parse] garbage → {(RemoteStore.Parse("就一个名字", "", "", out var why2) is null ? "报错：" + why2 : "居然认了")}  ok={why2.Length > 0}");

            // This store carries user and secret, so the persistence step below can check that
            // both survive a save and load.
            probe = RemoteStore.Parse(@"\\nas\音乐", "guest", "pw", out _)!;
            // The UNC source is full of backslashes, so this checks that the Id can still serve as
            // a single file or folder name.
            var safeId = probe.Id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !probe.Id.Contains(':') && !probe.Id.Contains('\\');
            Console.WriteLine($"[id]    {probe.Id}  safe={safeId}  mirror={probe.MirrorDir}");

            // ② 直连：真的列、真的拉、拉下来长得一样
            Rebuild(parent);
            // Two audio files, one image and one text file, so a List that filters by extension
            // returns exactly 2 entries.
            Directory.CreateDirectory(Path.Combine(parent, "专辑A"));
            File.WriteAllText(Path.Combine(parent, "专辑A", "01.mp3"), "fake-audio-1");
            File.WriteAllText(Path.Combine(parent, "专辑A", "02.flac"), "fake-audio-2");
            File.WriteAllText(Path.Combine(parent, "专辑A", "cover.jpg"), "not-audio");   // 非音频扩展名要过滤
            File.WriteAllText(Path.Combine(parent, "notes.txt"), "not-audio");
            rp = RemoteStore.Parse(parent, "", "", out _)!;
            var items = rp.List();
            // audioOnly is only a count check: the two expected entries are 01.mp3 and 02.flac
            // under the album folder.
            Console.WriteLine($"[list]  n={items.Count} rel=[{string.Join(" | ", items.Select(e => e.Rel))}] audioOnly={items.Count == 2}");
            // all: true pulls every listed entry; n is the count Mirror reports as pulled.
            var n = rp.Mirror(items, all: true);
            var p01 = Path.Combine(rp.MirrorDir, "专辑A", "01.mp3");
            Console.WriteLine($"[mirror] pulled={n} exists={File.Exists(p01)} same={File.Exists(p01) && File.ReadAllText(p01) == "fake-audio-1"} " +
                              $"noNonAudio={!File.Exists(Path.Combine(rp.MirrorDir, "notes.txt"))}");
            // Mirrors the unchanged files again without all; the count is printed but not judged.
            Console.WriteLine($"[mirror-inc] second={rp.Mirror(items, all: false)}");

            // ③ 路径穿越：列出来的一条路有 "../" 时，拉取必须拦住、不写出镜床
            var evil = new List<RemoteStore.Entry> { new("..\\evil.mp3", 3, 0) };
            // The entry's Rel climbs one level, so an unguarded Mirror would write evil.mp3 into
            // the folder that holds MirrorDir, which is exactly where escaped looks.
            string guardResult;
            try { rp.Mirror(evil, all: true); guardResult = "没拦住"; }
            catch (Exception ex) { guardResult = "拦住：" + ex.Message; }
            Console.WriteLine($"[guard] {guardResult} escaped={File.Exists(Path.Combine(Path.GetDirectoryName(rp.MirrorDir)!, "evil.mp3"))}");

            // ④ 持久化：存进 settings，读回来是一样的；且库里绝不落明文账号
            RemoteStore.Save(new[] { probe });
            // Load reads back what Save just wrote into the real remoteStores setting.
            var loaded = RemoteStore.Load();
            Console.WriteLine($"[persist] n={loaded.Count} same={loaded.Count == 1 && loaded[0].Id == probe.Id && loaded[0].User == "guest" && loaded[0].Secret == "pw" && loaded[0].Kind == StoreKind.Direct}");
            // The raw setting must contain neither the user name nor the property name Secret, so
            // a plain JSON serialization would fail both flags.
            var raw = Library.GetSetting("remoteStores") ?? "";
            Console.WriteLine($"[vault] 密文前缀={Vault.IsEncrypted(raw)} 库里没有账号={!raw.Contains("guest")} 库里没有 Secret 字样={!raw.Contains("Secret")} 读回来原样={RemoteStore.Load().FirstOrDefault()?.Secret == "pw"}");

            // ⑤ 老规矩：设置里攒下来的明文条目，读进来原样、再读时已是密文
            Library.SetSetting("remoteStores", "[{\"Id\":\"legacy-1\",\"Label\":\"老库那条\",\"Url\":\"ftp://10.0.0.9/music\",\"Kind\":3,\"User\":\"u\",\"Secret\":\"p\",\"ScannedRoot\":null}]");
            // Load must accept the plaintext JSON and rewrite the setting, which the
            // encrypted-prefix check on the re-read value confirms.
            var legacy = RemoteStore.Load();
            var cipher = Library.GetSetting("remoteStores") ?? "";
            Console.WriteLine($"[vault-legacy] 明文读回={legacy.Count == 1 && legacy[0].Secret == "p"} 重读后已转密文={Vault.IsEncrypted(cipher)}");
            // The legacy step replaced the whole setting, so the probe is saved again here; the
            // cleanup below then puts the real list back in place of both.
            RemoteStore.Save(new[] { probe });

            // ⑥ SSH config 认 User
            var sshCases = new[]
            {
                ("nas", RemoteStore.SshConfigUserOf("nas", new[] { "Host nas", "  User mira" })),
                ("通配段", RemoteStore.SshConfigUserOf("10.0.0.2", new[] { "Host *", "User guest" })),
                ("排除段", RemoteStore.SshConfigUserOf("nas", new[] { "Host * !nas", "User guest", "Host nas", "User mira" })),
                ("全局默认", RemoteStore.SshConfigUserOf("任意", new[] { "User rowan", "Host other", "User nope" })),             // ssh_config 是 first-match-wins：缺省在前
                ("先命中的赢", RemoteStore.SshConfigUserOf("nas", new[] { "Host nas", "User first", "Host nas", "User second" })),
                ("等号写法", RemoteStore.SshConfigUserOf("nas", new[] { "Host=nas", "User=mira" })),
                ("没配就回空", RemoteStore.SshConfigUserOf("nas", new[] { "Host other", "User x" })),
                ("注释不认", RemoteStore.SshConfigUserOf("nas", new[] { "#Host nas", "# User x" })),
            };
            // A null result prints as a placeholder so every case keeps its position in the line.
            Console.WriteLine("[ssh-config] " + string.Join(" ", sshCases.Select(c => c.Item2 ?? "(空)")));
            // The exclusion case must skip the wildcard block because of the negated host and
            // reach the later nas block; the global User, placed before any Host, applies
            // everywhere; commented lines yield null.
            Console.WriteLine($"[ssh-config] 全对={sshCases[0].Item2 == "mira" && sshCases[1].Item2 == "guest" && sshCases[2].Item2 == "mira" && sshCases[3].Item2 == "rowan" && sshCases[4].Item2 == "first" && sshCases[5].Item2 == "mira" && sshCases[6].Item2 == null && sshCases[7].Item2 == null}");

            // ⑥b 同传同放：勾选是"这台设备"的属性，回执与 state 自相一致
            SyncHub.Report("chk-1", "自检音箱", "speaker", "esp32", "player", "10.0.0.77", "http://10.0.0.77:80/sync", true, null);
            SyncHub.SetSynced("chk-1", false);
            var d1 = SyncHub.Find("chk-1");
            // The per-device state JSON must carry synced false once that device is unticked.
            Console.WriteLine($"[synced] off={d1 is not null && !d1.Synced} jsonHasFalse={SyncHub.StateJson(null, d1).Contains("\"synced\":false")}");
            SyncHub.SetSynced("chk-1", true);
            Console.WriteLine($"[synced] on={SyncHub.Find("chk-1") is { Synced: true }}");

            // ⑥c 匿名放行不能吞掉"没人同传"的语义：全部不勾同传，音箱拿到的仍是 synced:false
            var ids = SyncHub.DevicesNow().Select(d => d.Id).ToList();
            // Every known device is unticked, not only the test one, so the anonymous state has no
            // synced device at all.
            foreach (var id in ids) SyncHub.SetSynced(id, false);
            // StateJson with no device must still say synced false here, and must flip to true
            // once a single device is ticked.
            var anonAllOff = SyncHub.StateJson().Contains("\"synced\":false");
            SyncHub.SetSynced("chk-1", true);
            var anonOneOn = SyncHub.StateJson().Contains("\"synced\":true");
            Console.WriteLine($"[synced-anon] 全部 {ids.Count} 台都没勾回false={anonAllOff} 只勾回一台={anonOneOn}");

            // ⑥d 带同传令牌的 URL
            var tokenUrls = new[]
            {
                SyncHub.WithToken("http://10.0.0.5:7788/sync?playlist=3", "AB"),
                SyncHub.WithToken("http://10.0.0.5:7788/sync?artist=t=1", "AB"),
                SyncHub.WithToken("http://10.0.0.5:7788/s/spot=1/x", "AB"),
                SyncHub.WithToken("http://10.0.0.5:7788/sync?t=OLD", "AB"),          // 已有令牌：不再追加
                SyncHub.WithToken("http://10.0.0.5:7788/sync?a=1#frag", "AB"),
            };
            // Entry 3 is left out because it already carries a token and must not get a second
            // one.
            var mustCarry = new[] { tokenUrls[0], tokenUrls[1], tokenUrls[2], tokenUrls[4] };
            // A token counts as carried whether appended with ? or &; for the fragment case it has
            // to sit before the # part.
            Console.WriteLine($"[token-url] {string.Join(" | ", tokenUrls)} " +
                              $"每条都带={mustCarry.All(u => u.Contains("?t=AB") || u.Contains("&t=AB"))} " +
                              $"不重复={tokenUrls[3].Contains("OLD") && !tokenUrls[3].Contains("AB")} " +
                              $"拼在片段前={tokenUrls[4].EndsWith("#frag") && tokenUrls[4].Contains("&t=AB")}");

            // ⑥d' 日志镜像脱敏
            var sample = "{\"callback\":\"http://10.0.0.5:7788/sync?t=SEKR3T&x=1\"}";
            // Only the token value may go; the parameter after it must stay as it was.
            var redacted = LanServer.RedactToken(sample);
            Console.WriteLine($"[log-redact] {redacted} 令牌没了={!redacted.Contains("SEKR3T")} 别的参数没动={redacted.Contains("&x=1")}");

            // ⑥d'' 从设备侧看同传（被控侧）。只验纯成形/解析这一半，不碰任何端口
            var pushed = new List<SyncHub.PeerState>();
            // Collects every follow push; the handler is removed again after the checks.
            Action<SyncHub.PeerState> onPush = s => pushed.Add(s);
            SyncHub.FollowPush += onPush;
            // Snapshot of the published state; publishSuppressed holds only if Publish while
            // following left this same instance in place.
            var prev = SyncHub.Current;
            // Revision 9001 is taken first, so the later revision 9000 must be ignored and the
            // first push must carry fp-push.
            SyncHub.ReceiveFollow("{\"revision\":9001,\"fingerprint\":\"fp-push\",\"positionMs\":12000,\"playing\":true}");
            var wasFollowing = SyncHub.IsFollowing;
            SyncHub.ReceiveFollow("{\"revision\":9000,\"fingerprint\":\"fp-old\",\"positionMs\":1000,\"playing\":true}");  // 旧修订：不采纳
            SyncHub.Publish(new SyncHub.SyncState(0, "fp-local", "本机歌", "本机", null, 0, 0, true, "顺序", 0), true);   // 跟随中压住本机发布
            Console.WriteLine($"[follow] got={pushed.Count} high={pushed.FirstOrDefault()?.Fingerprint} " +
                              $"following={wasFollowing} oldIgnored={pushed.All(p => p.Fingerprint != "fp-old")} " +
                              $"publishSuppressed={ReferenceEquals(SyncHub.Current, prev)}");
            SyncHub.FollowPush -= onPush;

            // ⑦ SFTP 私钥：ssh-keygen 生成 OpenSSH 私钥，看 SSH.NET 认不认；坏路径要给清楚的报错
            var keyDir = Path.Combine(Path.GetTempPath(), "elteren-storecheck-key");
            var keyPath = Path.Combine(keyDir, "id_ed25519");
            Directory.CreateDirectory(keyDir);
            // Removes an old key so ssh-keygen writes a fresh one instead of asking whether to
            // overwrite.
            try { File.Delete(keyPath); } catch { }
            // Ed25519 key with an empty passphrase, quiet output, both streams redirected so
            // nothing reaches the console.
            var kg = new System.Diagnostics.ProcessStartInfo("ssh-keygen", $"-t ed25519 -f \"{keyPath}\" -N \"\" -q") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Waits at most 15000 ms; if ssh-keygen is missing or no key file appears afterwards, the
            // SSH.NET part is skipped rather than failed.
            try { System.Diagnostics.Process.Start(kg)?.WaitForExit(15000); }
            catch (System.ComponentModel.Win32Exception) { }
            var keyVerdict = File.Exists(keyPath) ? "生成了 OpenSSH 私钥" : "ssh-keygen 不可用，跳过";
            if (File.Exists(keyPath))
            {
                // Loads the generated file through SSH.NET; the verdict names the parsed key type,
                // or ? if none.
                try { using var s = File.OpenRead(keyPath); using var pk = new Renci.SshNet.PrivateKeyFile(s); keyVerdict = $"SSH.NET 认了（{pk.Key?.GetType().Name ?? "?"}）"; }
                catch (Exception ex) { keyVerdict = "SSH.NET 不认：" + ex.Message; }
                // The key: secret points at the .pub file, which is not a private key, so List
                // must fail with the readable message checked below.
                var keyRemote = RemoteStore.Parse("sftp://10.0.0.9/music", "u", "key:" + keyPath + ".pub", out _)!;
                try { keyRemote.List(); keyVerdict += " | 坏路径没报错"; }
                catch (Exception ex) { keyVerdict += ex.Message.Contains("读不了这把私钥") ? " | 坏路径提示清楚" : " | 坏路径提示是裸异常"; }
            }
            Console.WriteLine($"[sftp-key] {keyVerdict}");
            // Best-effort removal of the key folder; a failure here is ignored.
            try { Directory.Delete(keyDir, true); } catch { }

            // ⑧ 扫描：看耗时
            var swScan = System.Diagnostics.Stopwatch.StartNew();
            // Blocks on the async scan; the elapsed time shows what a scan costs when no host
            // answers.
            var found = SyncHub.ScanAsync(1, LanServer.EnsureToken()).GetAwaiter().GetResult();
            swScan.Stop();
            Console.WriteLine($"[scan] hosts={found.Count} ms={swScan.ElapsedMilliseconds} （扫的是本机网段，端口 1 上没人监听）");

            // ⑨ SFTP 遍历的两条活：防环（回指）和上限
            var tree = new Dictionary<string, List<RemoteStore.SftpItem>>
            {
                ["/music"] = new()
                {
                    new RemoteStore.SftpItem("专辑A", "/music/专辑A", IsDir: true, 0, default),
                    new RemoteStore.SftpItem("cover.jpg", "/music/cover.jpg", false, 5, new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
                    new RemoteStore.SftpItem("01.mp3", "/music/01.mp3", false, 11, new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc)),
                },
                ["/music/专辑A"] = new()
                {
                    new RemoteStore.SftpItem("回音壁", "/music", IsDir: true, 0, default),   // 回指 music：没有防环这里就死
                    new RemoteStore.SftpItem("02.flac", "/music/专辑A/02.flac", false, 22, new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc)),
                    new RemoteStore.SftpItem("名字 带 空格.mp3", "/music/专辑A/名字 带 空格.mp3", false, 33, new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc)),
                },
            };
            // Serves the fake tree; a directory not in the map lists as empty.
            IEnumerable<RemoteStore.SftpItem> List(string d) => tree.TryGetValue(d, out var v) ? v : Array.Empty<RemoteStore.SftpItem>();
            var walked = new List<RemoteStore.Entry>();
            // Expected 3 files: 01.mp3 plus the two in the album; cover.jpg is filtered and the
            // entry pointing back to /music must not be walked again.
            RemoteStore.Collect("/music", List, walked, RemoteStore.MaxFiles, default);
            var capped = new List<RemoteStore.Entry>();
            // A cap of 2 must stop collecting after the second file.
            RemoteStore.Collect("/music", List, capped, 2, default);
            // Nested entries must be prefixed with the album folder and a backslash; MtimeMs is
            // read as milliseconds since the Unix epoch.
            Console.WriteLine($"[sftp-walk] n={walked.Count} rel=[{string.Join(" ; ", walked.Select(e => e.Rel))}] " +
                              $"防环={walked.Count == 3} 上限={capped.Count == 2} 只收音频={walked.All(e => !e.Rel.EndsWith(".jpg"))} " +
                              $"嵌套带目录={walked.Count(e => e.Rel.StartsWith("专辑A\\")) == 2} " +
                              $"mtime={(walked.Count > 0 ? DateTime.UnixEpoch.AddMilliseconds(walked[0].MtimeMs) : (DateTime?)null)?.ToString("yyyy-MM-dd HH:mm:ss") ?? "?"}");
        }
        catch (Exception ex) { Console.Error.WriteLine($"[storecheck] 炸了：{ex}"); }
        finally
        {
            // Cleanup is best-effort so one failed delete does not stop the rest.
            try { if (Directory.Exists(parent)) Directory.Delete(parent, true); } catch { }
            try { if (rp is not null && Directory.Exists(rp.MirrorDir)) Directory.Delete(rp.MirrorDir, true); } catch { }
            if (probe is not null)
            {
                // The setting is restored only when probe exists, since nothing was saved before
                // it was parsed; a missing original becomes an empty string.
                try { if (Directory.Exists(probe.MirrorDir)) Directory.Delete(probe.MirrorDir, true); } catch { }
                // The entries the check saved are dropped by putting back the real store list
                // exactly as it was stored before the check.
                Library.SetSetting("remoteStores", realStores ?? "");
            }
            // Runs even when parsing failed early, removing the test device if it was reported.
            SyncHub.Forget("chk-1");
        }
    }

    /// <summary>
    /// Deletes the folder recursively and recreates it empty; a locked file makes the delete throw,
    /// which the caller's catch reports.
    /// </summary>
    private static void Rebuild(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// 自更新的演练（--updateself）：在离屏窗口里跑 RunUpdateSelf，跑完就退出。
    /// 三个环境变量缺任一都拒绝运行；安装目录必须在临时目录里，免得换掉真实安装。
    /// </summary>
    private static void RunUpdateSelfProbe()
    {
        // Working folder handed to RunUpdateSelf.
        var baseDir = Path.Combine(Path.GetTempPath(), "ys-updateself");
        var realLib = Environment.GetEnvironmentVariable("ELTEREN_LIBRARY");   // 库副本
        var appDir = Environment.GetEnvironmentVariable("ELTEREN_APP_DIR");    // 假安装目录
        var dataDir = Environment.GetEnvironmentVariable("ELTEREN_DATA_DIR");  // 更新工作目录
        if (string.IsNullOrWhiteSpace(realLib) || string.IsNullOrWhiteSpace(appDir) || string.IsNullOrWhiteSpace(dataDir))
        { Console.WriteLine("[update] 拒绝运行：要同时给 ELTEREN_LIBRARY（库副本）、ELTEREN_APP_DIR（假安装目录）、ELTEREN_DATA_DIR（更新工作目录）"); Current.Shutdown(); return; }

        // Unifies slashes and drops a trailing one before the case-insensitive prefix test, e.g.
        // T:/tmp/fake/ becomes T:\tmp\fake.
        var appDirNorm = appDir.Replace('/', '\\').TrimEnd('\\');
        if (!appDirNorm.StartsWith(Path.GetTempPath().Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))
        { Console.WriteLine("[update] 拒绝运行：ELTEREN_APP_DIR 不在临时目录里（" + appDirNorm + "），不能拿真安装目录演练换文件"); Current.Shutdown(); return; }

        // Placed far off-screen, not activated and not in the taskbar, so the run shows nothing to
        // the user.
        var win = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false,
                                   WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000 };
        win.Show();
        // Waits for ApplicationIdle so the window has finished loading; shutdown follows even when
        // RunUpdateSelf throws.
        win.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { RunUpdateSelf(baseDir); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            System.Windows.Application.Current.Shutdown();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
