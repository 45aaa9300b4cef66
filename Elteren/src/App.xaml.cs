using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Elteren
{
    public partial class App : System.Windows.Application
    {
        void OnStartup(object sender, StartupEventArgs e)
        {
            // shotDir decides the final launch mode: when Arg yields null the switch chain below
            // falls through to the normal window, and any non-null value sends startup to the
            // off-screen shot sequence at the end.
            var shotDir = Arg(e.Args, "--shot");
            // 单例：裸启动时只留一个进程，免得两个都去搂本地库争 SQLite 独占写。
            // 带参数的是探针/命令行，绕过去（它们填的都是临时库，也扫同一个 root）。
            if (e.Args.Length == 0 && !SingleInstance.TryAcquire())
            {
                // The bool from WakeFirst only picks which of the two console messages is printed;
                // this process exits either way.
                var woke = SingleInstance.WakeFirst();
                Console.WriteLine("[instance] 已经有一个在跑了" + (woke ? "，把它唤到前面" : "，请从任务栏或托盘切过去"));
                // Returning right after Shutdown keeps this second process from reaching any probe
                // branch or creating a window.
                Shutdown();
                return;
            }

            // 真启动阶段跑一次：记账 + 清旧换下来的文件 + 回退出问题副本。
            // 真正发起连接要等窗口活了（Apply 才带代理）。
            if (e.Args.Length == 0 || e.Args.Contains("--shot"))
            {
                // Only a bare launch or a launch with --shot runs these three calls, and they run
                // before every probe branch, so probes such as --scan or --schema skip them.
                Update.TouchStartupStamp();
                Update.CleanupOldWork();
                Update.LoadOverlayAtStartup();
            }

            // Each switch branch returns, so the first matching switch in this order wins; for
            // example, "--schema --scan x" prints the schema dump and never scans.
            if (e.Args.Contains("--schema"))
            {
                try { Console.WriteLine(Library.SchemaDump()); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                Shutdown(); return;
            }
            if (e.Args.Contains("--getsetting"))
            {
                // 只用来核实设置是真落进库了，值本身已经经过 ENC: 解密
                var k = Arg(e.Args, "--getsetting");
                // A missing value after --getsetting is looked up as an empty key. The property
                // pattern only passes a non-null stored value to Vault.UnprotectText, and a null
                // from either step prints the placeholder.
                Console.WriteLine("[setting] " + k + "=" + ((Library.GetSetting(k ?? "") is { } v ? Vault.UnprotectText(v) : null) ?? "(空)"));
                Shutdown(); return;
            }
            if (e.Args.Contains("--dbcheck"))
            {
                try { Console.WriteLine(Library.SelfTestProgress()); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                Shutdown(); return;
            }
            if (e.Args.Contains("--detailcheck"))
            {
                RunDetailProbe();   // 自己起 Task.Run 等结果、自己 Shutdown，千万别再套 Task.Run
                                    // 否则内层立刻返回，外层 t.Wait() 回来就 Shutdown——会把上面的 await 打断
                return;
            }
            if (e.Args.Contains("--queuecheck"))
            {
                RunQueueProbe();
                return;
            }
            if (e.Args.Contains("--quitcheck"))
            {
                RunQuitCheck();
                return;
            }
            if (e.Args.Contains("--detailfill"))
            {
                RunDetailFillProbe(Arg(e.Args, "--detailfill"));
                return;
            }
            if (e.Args.Contains("--online"))
            {
                RunOnlineProbe(e.Args);
                return;
            }
            if (e.Args.Contains("--enrichcheck"))
            {
                RunEnrichProbe(e.Args);
                return;
            }
            if (e.Args.Contains("--autofill"))
            {
                RunAutoFillProbe(e.Args);
                return;
            }
            if (e.Args.Contains("--organize"))
            {
                RunOrganizeProbe(e.Args);
                return;
            }
            if (e.Args.Contains("--cloud"))
            {
                RunCloudProbe(e.Args);
                return;
            }
            if (e.Args.Contains("--seekprobe"))
            {
                RunSeekProbe();
                return;
            }
            if (e.Args.Contains("--serve"))
            {
                RunServeProbe(e.Args);
                return;
            }
            if (e.Args.Contains("--remote"))
            {
                RunRemoteProbe(e.Args);
                return;
            }
            // Branches that call Shutdown right after the probe treat it as finished once the call
            // returns; branches that only return leave the application running after the call.
            if (e.Args.Contains("--storecheck"))
            {
                RunStoreCheck();
                Shutdown(); return;
            }
            if (e.Args.Contains("--davtest"))
            {
                RunDavTest();
                Shutdown(); return;
            }
            if (e.Args.Contains("--ftptest"))
            {
                RunFtpTest();
                Shutdown(); return;
            }
            if (e.Args.Contains("--indextest"))
            {
                RunIndexTest();
                Shutdown(); return;
            }
            if (e.Args.Contains("--sftpcheck"))
            {
                RunSftpCheck(e.Args);
                Shutdown(); return;
            }
            if (e.Args.Contains("--davcheck"))
            {
                RunDavCheck(e.Args);
                Shutdown(); return;
            }
            if (e.Args.Contains("--brandcheck"))
            {
                RunBrandCheck();
                return;
            }
            if (e.Args.Contains("--remoteadd"))
            {
                RunRemoteAdd();
                return;
            }
            if (e.Args.Contains("--instancesee"))
            {
                RunInstanceSee();
                Shutdown(); return;
            }
            if (e.Args.Contains("--instancecheck"))
            {
                RunInstanceCheck();
                return;
            }
            if (e.Args.Contains("--p0check"))
            {
                RunP0Check();
                Shutdown(); return;
            }
            if (e.Args.Contains("--schemamig"))
            {
                RunSchemaMig();
                Shutdown(); return;
            }
            if (e.Args.Contains("--updateself"))
            {
                RunUpdateSelfProbe();
                return;
            }
            if (e.Args.Contains("--scan"))
            {
                var root = Arg(e.Args, "--scan");
                try
                {
                    if (string.IsNullOrWhiteSpace(root))
                    {
                        Console.WriteLine("usage: --scan <root>");
                        Shutdown(); return;
                    }
                    root = System.IO.Path.GetFullPath(root);      // 相对路径会变成和 load 那边对不上的库里条目
                    // Scan reports progress through the callback, so each line appears on the
                    // console while scanning, indented by two spaces.
                    var r = Scanner.Scan(root, line => Console.WriteLine("  " + line), "local", null);
                    Console.WriteLine($"[scan] added={r.Added} missing={r.Missing} root={root}");
                    Console.WriteLine("db     = " + Library.DbPath);
                    // The library is reloaded after the scan, so the printed count is the total
                    // number of tracks stored in the database, not only the ones this scan added.
                    Console.WriteLine($"tracks = {Library.Load().Tracks.Count}");
                }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                Shutdown(); return;
            }
            if (e.Args.Contains("--modes"))
            {
                // The probe window is shown but not activated, kept out of the taskbar and placed
                // at far negative coordinates, so it has a real layout without appearing on a
                // normal screen.
                var probe = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false };
                probe.WindowStartupLocation = WindowStartupLocation.Manual;
                probe.Left = -20000; probe.Top = -20000;
                probe.Show();
                // Queuing the check at ApplicationIdle makes it wait until the dispatcher has
                // finished higher-priority work such as loading and rendering the new window.
                probe.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { Console.WriteLine(probe.ModeCheck()); }
                    catch (Exception ex) { Console.Error.WriteLine(ex); }
                    Shutdown();
                }), DispatcherPriority.ApplicationIdle);
                return;
            }
            if (e.Args.Contains("--peertest"))
            {
                RunPeerTest();
                return;   // 内层自己 Shutdown
            }
            if (shotDir == null)
            {
                // Watch is registered only after Show, so the w.BackToMain it receives belongs to
                // a window that already exists.
                var w = new MainWindow();
                w.Show();
                SingleInstance.Watch(Dispatcher, w.BackToMain);
                return;
            }
            // CreateDirectory does nothing when the folder already exists, and the folder is
            // created before the window so the shot sequence can write into it.
            System.IO.Directory.CreateDirectory(shotDir);

            var win = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false };
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -20000; win.Top = -20000;
            win.Show();
            win.Dispatcher.BeginInvoke(new Action(() =>
            {
                // An exception from the shot sequence is only logged, and Shutdown still runs
                // afterwards.
                try { win.RunShotSequence(shotDir); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Window counts are read just before and just after closing the main window. If the lyric
        /// window stays open, after is at least one and the last field prints False.
        /// </summary>
        void RunQuitCheck()
        {
            // 关主窗有没有一起把歌词、文件夹窗关掉（原来悬空不退，得任务管理器收）
            var win = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false };
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -20000; win.Top = -20000;
            win.Show();
            win.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The lyric window is opened first, so the close below has a second window to take
                // down with it.
                win.ToggleDesktopLyric();
                var before = Current.Windows.Count;
                win.Close();
                var after = Current.Windows.Count;
                Console.WriteLine($"[quitcheck] 开歌词后窗口数={before} 关主窗后={after} 没留孤窗={after == 0}");
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Uses the same off-screen, idle-deferred setup as --modes, and shuts down even when
        /// RunQueueCheck throws.
        /// </summary>
        void RunQueueProbe()
        {
            var win = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false };
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -20000; win.Top = -20000;
            win.Show();
            win.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { win.RunQueueCheck(); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The whole probe runs on the thread pool. It creates one HttpClient, releases it in the
        /// finally block and then moves on to the second stage.
        /// </summary>
        void RunDetailFillProbe(string keyword)
        {
            Task.Run(async () =>
            {
                // The 15-second timeout bounds each request made through this client, so a stalled
                // request ends up in the catch block.
                var http = new System.Net.Http.HttpClient { BaseAddress = new Uri("https://music.cenguigui.cn/"), Timeout = TimeSpan.FromSeconds(15) };
                try
                {
                    var first = await Metadata.GciSearchFirstAsync(http, keyword);
                    Console.WriteLine($"[detailfill] 首条命中={first.Name}");

                    // 同一首歌、同一个 info，三种凭据全试一遍：名字(先全匹配再部分匹配) / pay_id+pay_type / mid_str
                    var d = new Metadata.Detail();
                    // GciFillDetailAsync writes into d in place, and its bool only reports whether
                    // a detail was obtained.
                    bool got = await Metadata.GciFillDetailAsync(http, first.Name, first.PayId, first.PayType, first.Mid, d);
                    Console.WriteLine($"[detailfill] 拿到详情={got}");

                    if (!got)
                    {
                        // On failure only the last entry of the detail log is printed, and nothing
                        // is written to the library.
                        Console.WriteLine($"[detailfill] 结果={Metadata.DetailLog.Last}");
                    }
                    else
                    {
                        // 结果是不是这首歌？拿详情记下的曲名核一遍
                        var back = Metadata.NameOf(d);
                        // The match works in both directions and ignores case. For example, a
                        // result name of "Song (Live)" matches a hit named "Song". The empty-name
                        // guards are needed because any string contains "", so an empty name on
                        // either side would otherwise match every result.
                        var hit = !string.IsNullOrEmpty(first.Name) && !string.IsNullOrEmpty(back)
                               && (back.Contains(first.Name, StringComparison.OrdinalIgnoreCase) || first.Name.Contains(back, StringComparison.OrdinalIgnoreCase));
                        Console.WriteLine($"[detailfill] 详情归属={back}  命中={hit}");

                        // Every value longer than 30 characters prints as its first 30 characters
                        // plus an ellipsis, so a 45-character album name shows 30 characters
                        // followed by "…". A null value fails the length test and prints as empty
                        // text.
                        var filled = Metadata.DetailFrom("gci", d);
                        var fields = string.Join("  ", Metadata.FieldsOf(filled).Select(kv => $"{kv.Key}={(kv.Value?.Length > 30 ? kv.Value.Substring(0, 30) + "…" : kv.Value)}"));
                        Console.WriteLine($"[detailfill] 填了 {filled._Source.Count} 项: {fields}");

                        // The write and the read-back use the same key derived from d.Path, so the
                        // read-back line shows whether the filled detail was actually stored. A
                        // null path is treated as empty on both calls.
                        Library.PutDetail(Metadata.Infer(d.Path ?? ""), filled);
                        var stored = Library.GetDetail(Metadata.Infer(d.Path ?? ""));
                        // AddedAt is nullable and is printed as a date only, without the time.
                        Console.WriteLine($"[detailfill] 回读 歌手={stored.Artist} 专辑={stored.Album} 厂牌={stored.Label} 来源={stored.Source} 收录={stored.AddedAt?.ToString("yyyy-MM-dd")}");
                    }
                }
                catch (Exception ex) { Console.Error.WriteLine("[detailfill] " + ex.GetType().Name + ": " + ex.Message); }
                finally { http.Dispose(); }
                // This call comes after the try/finally, so it runs whether or not the first stage
                // threw, and by then the HttpClient above has already been disposed.
                await RunDetailFillAsync(keyword);
            });
        }
    }
}
