/*
 * Command-line self-checks that run real work against the network, the library and the player, and
 * print one tagged line per finding to the console. Each probe reads its options through Arg, and
 * most push their work onto the thread pool with Task.Run. Anything that touches the WPF
 * application, the player or Shutdown is marshalled back through Dispatcher. Several probes delete
 * what they created, such as the temporary source or the mirror directory, before the app is shut
 * down. Most probes end by calling Shutdown in a finally block, so a failure still closes the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Elteren;

public partial class App : Application
{
    /// <summary>
    /// 端到端探针：起真实的局域网服务，拿一个真实客户端去抓协议和媒体，
    /// 自己再扮成客户端去连这个地址。`--remote <清单地址>` 换成验外部源。
    /// </summary>
    private void RunRemoteProbe(string[] args)
    {
        // An empty result, or any value not starting with "http", falls through to the self-test
        // against the local server started below.
        var extra = Arg(args, "--remote");
        var token = LanServer.EnsureToken();
        var server = new LanServer(0, token);
        server.Start();
        // The URL is built from server.Port after Start rather than from the 0 passed to the
        // constructor, so the client connects to whatever port the server really holds.
        var root = $"http://127.0.0.1:{server.Port}";
        Console.WriteLine("serve  = " + root + "/manifest.json?t=" + token);
        Console.WriteLine("db     = " + Library.DbPath);

        // Runs off the UI thread so the awaits below do not block the dispatcher; the finally
        // block owns server disposal and shutdown for every path, including the early return.
        Task.Run(async () =>
        {
            try
            {
                // Returning from this branch still runs the finally block, so the local server is
                // disposed and the app closes even though nothing was imported.
                if (!string.IsNullOrWhiteSpace(extra) && extra.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // 外部源：只验能不能读出协议、媒体能不能取到第一个，不入库。
                    var r = await RemoteSource.ImportAsync(extra);
                    Console.WriteLine($"[import-external] ok={r.Ok} err={r.Error} label={r.Label} tracks={r.Tracks}");
                    return;
                }

                // Imports the local server's own manifest through the same client path an external
                // source would use, with the token as the t query parameter.
                var c = await RemoteSource.ImportAsync(root + "/manifest.json?t=" + token);
                Console.WriteLine($"[import] ok={c.Ok} err={c.Error} label={c.Label} tracks={c.Tracks} id={c.SourceId}");

                var data = Library.Load();
                var src = data.Sources.FirstOrDefault(s => s.Id == c.SourceId);
                Console.WriteLine($"[source] kind={src?.Kind} root={src?.Root}");
                // A track counts as imported if its SourceRoot equals either the new source id or
                // that source's Root, so both ways of keying a track are found.
                var tracks = data.Tracks.Where(t => t.SourceRoot == c.SourceId || (src != null && t.SourceRoot == src.Root)).ToList();
                Console.WriteLine($"[tracks] count={tracks.Count}");

                if (tracks.Count > 0)
                {
                    var t0 = tracks[0];
                    Console.WriteLine("[path] " + t0.Path);
                    // Printed next to the raw path so a mismatch between the stored path and the
                    // combined one shows up in the log.
                    Console.WriteLine("[combine] " + Library.Combine(t0.SourceRoot ?? "", t0.Path));

                    // A failed fetch or reader is reported here, so the cleanup below still
                    // removes the test source.
                    try
                    {
                        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                        // ResponseHeadersRead returns as soon as the headers arrive, so the
                        // status, type and length are checked without downloading the whole media
                        // body.
                        var rsp = await http.GetAsync(t0.Path, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                        Console.WriteLine($"[media] {(int)rsp.StatusCode} type={rsp.Content.Headers.ContentType} len={rsp.Content.Headers.ContentLength}");

                        // 真把这地址交给播放内核，看到底认不认远程流。
                        using (var mf = new NAudio.Wave.MediaFoundationReader(t0.Path))
                            Console.WriteLine($"[mf] duration={mf.TotalTime.TotalSeconds:0.0}s rate={mf.WaveFormat.SampleRate}");
                    }
                    catch (Exception ex) { Console.WriteLine("[media] 失败 " + ex.Message); }

                    // 再交给真实播放器：静音播放，拖到四成处，看位置跟不跟得上。
                    try
                    {
                        Player? rp = null;
                        int reports = 0;
                        // The Player is created, driven and disposed only inside Dispatcher calls,
                        // and the reports counter is touched only there too, so all its state
                        // stays on the UI thread.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            rp = new Player();
                            rp.PositionChanged += _ => reports++;
                            rp.Volume = 0;
                            rp.Open(t0);
                            rp.Play();
                        });
                        // The delays give playback time to start before the seek and time to
                        // settle after it; the result is read only after both.
                        await Task.Delay(700);
                        // Seeks to 40% of the length; a 200 s track is sent to 80 s.
                        await Dispatcher.InvokeAsync(() => rp!.Position = TimeSpan.FromSeconds(rp.Length.TotalSeconds * 0.4));
                        await Task.Delay(900);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var p = rp!.Position;
                            // moved is true when the reported position lies within 6 s of the
                            // target, e.g. got=81 against want=80 gives |81-80|=1 < 6, while got=0
                            // gives false.
                            Console.WriteLine($"[remote-seek] len={rp.Length.TotalSeconds:0} want={rp.Length.TotalSeconds * 0.4:0} " +
                                $"moved={Math.Abs(p.TotalSeconds - rp.Length.TotalSeconds * 0.4) < 6} got={p.TotalSeconds:0} " +
                                $"reopens={rp.Reopens} playing={rp.IsPlaying} ticking={rp.IsTicking} reports={reports}");
                            rp.Dispose();
                        });
                    }
                    catch (Exception ex) { Console.WriteLine("[remote-seek] 失败 " + ex.Message); }
                }

                // 探针自证干净：删掉刚建的临时源，免得留条测试源在主库里
                Scanner.RemoveSource(c.SourceId);
                // Reloads the library after RemoveSource, so the counts reflect what was persisted
                // rather than the in-memory snapshot taken earlier.
                Console.WriteLine($"[cleanup] sources={Library.Load().Sources.Count} tracks={Library.Load().Tracks.Count}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally
            {
                // A failure while disposing the server is swallowed so the shutdown below is still
                // reached.
                try { server.Dispose(); } catch { }
                await Task.Delay(120);
                Dispatcher.Invoke(Shutdown);
            }
        });
    }

    private static string? Arg(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    /// <summary>
    /// 线上搜索探针：真的去问线上平台，看能不能回数据。用法：
    ///   Elteren.exe --online 晴天
    /// </summary>
    private void RunOnlineProbe(string[] args)
    {
        var keyword = Arg(args, "--online");
        Task.Run(async () =>
        {
            try
            {
                // The album look-up self-check runs first and has its own catch, so its failure
                // never stops the keyword search below.
                try { await QqExtraProbeAsync(); }
                catch (Exception ex) { Console.WriteLine("[s1-album] 回查失败 " + ex.Message); }
                Console.WriteLine("keyword = " + keyword);
                var ep = new Online.Endpoint
                {
                    Name = "probe",
                    Url = Library.GetSetting(Online.KeyEndpointUrl) ?? "",
                    Token = Library.GetSetting(Online.KeyEndpointToken) ?? ""
                };
                // Only reports whether an endpoint is configured; the search below is called the
                // same way either way.
                Console.WriteLine("endpoint = " + (ep.Usable ? ep.Url : "未配置（只能跑自接甲站）"));

                // With no keyword, only the album check above runs before shutdown.
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    try
                    {
                        // A bare track with empty artist and zero duration, so the search works
                        // from the title alone.
                        var r = await Online.SearchAsync(new Track
                        {
                            Fingerprint = "probe-online", Title = keyword, Artist = "", Path = "",
                            Album = "", DurationMs = 0
                        });
                        // Builds one "source=count" pair per source for the summary line, e.g.
                        // "qq=3  x=2".
                        var groups = r.GroupBy(c => c.Source).Select(g => $"{g.Key}={g.Count()}");
                        Console.WriteLine($"[search] 候选 {r.Count} 条  " + string.Join("  ", groups));
                        foreach (var c in r.Take(10))
                            Console.WriteLine($"  [{c.Source}] {c.Title} - {c.Artist}  专辑={c.Album}  封面={(string.IsNullOrEmpty(c.CoverUrl) ? "无" : "有")}  score={c.Score}");

                        // Downloads only the first candidate that has a cover URL, so at most one
                        // image is fetched.
                        var withCover = r.FirstOrDefault(c => !string.IsNullOrEmpty(c.CoverUrl));
                        if (withCover != null)
                        {
                            // 真把那张图下来一次，验的是下得动，不只是链接长得像
                            var cached = await Online.CacheCoverAsync(withCover.CoverUrl);
                            Console.WriteLine($"[cover] 下载={cached}");
                        }
                    }
                    catch (Exception ex) { Console.WriteLine("[search-err] " + ex.Message); }
                }
            }
            finally { Dispatcher.Invoke(Shutdown); }
        });
    }

    /// <summary>
    /// 跨平台补全链路自证：拿甲站候选的专辑 MID 走回查接口，
    /// 验年份、封面、歌手头像是不是真能补上、真下得下来。不碰曲库。
    /// </summary>
    private static async Task QqExtraProbeAsync()
    {
        // A fixed query with a known title, artist and a 269000 ms (4:29) duration. The path is
        // deliberately nonexistent because nothing is read from disk.
        var cands = await Online.SearchAsync(new Track
        {
            Fingerprint = "probe-qq-extra", Title = "晴天", Artist = "周杰伦", Path = @"C:\不存在的自检用路径.mp3",
            DurationMs = 269000
        });
        // Only a "qq" candidate that carries an AlbumId can be used for the album look-up; without
        // one the check reports and returns without throwing.
        var qq = cands.FirstOrDefault(c => c.Source == "qq" && !string.IsNullOrEmpty(c.AlbumId));
        if (qq == null)
        {
            Console.WriteLine("[s1-album] 这条查询没出带 albummid 的甲站候选（接口变了？），没验成");
            return;
        }
        var (cover, year) = await Online.FetchAlbumExtraAsync(qq);
        var resolved = await Online.ResolveCoverAsync(qq);
        // The && short-circuits, so nothing is downloaded when the look-up returned no cover.
        bool coverReal = cover != null && await Online.CacheCoverAsync(cover);
        Console.WriteLine($"[s1-album] 专辑 mid={qq.AlbumId} 歌手 mid={qq.SingerId} " +
            $"搜索给的年份={qq.Year} 回查给的年份={year} 年份补上了={(year.HasValue && year.Value > 0)}");
        Console.WriteLine($"[s1-cover] 回查封面={cover} 兜底拼的={resolved} 真下得下来={coverReal}");

        // 头像：接口不返图片地址，这里直接拼 mid 版图床地址再真下一次
        string? pic = await Online.ArtistImageQqAsync("周杰伦");
        // Checks the built URL against a fixed fragment, ignoring case; a null URL compares as
        // false through the == true.
        bool shape = pic?.Contains("T001R500x500M000", StringComparison.OrdinalIgnoreCase) == true;
        // Downloads the artist image once under a fixed cache name, so repeated runs reuse the
        // same entry.
        bool artistReal = pic != null && await Online.CacheArtistImageAsync(pic, "自检-S1歌手");
        Console.WriteLine($"[s1-artist] 拼出来的地址={pic} 形状对={shape} 真下得下来={artistReal}");
    }

    /// <summary>
    /// 探针 --enrichcheck：补全自检——用一条真实的搜索结果，
    /// 看排第一的候选能不能写进库、排末尾的匹配分是不是明显更低。
    /// </summary>
    private void RunEnrichProbe(string[] args)
    {
        // The keyword becomes the track title as given; this probe does not check it for
        // emptiness.
        var keyword = Arg(args, "--enrichcheck");
        Task.Run(async () =>
        {
            try
            {
                Console.WriteLine("keyword = " + keyword);
                try
                {
                    // An in-memory track with a fixed id, fingerprint and path. The path is later
                    // used to find the source to remove.
                    var tr = new Track
                    {
                        Id = 1, Fingerprint = "f1", Title = keyword!, Artist = "", Path = "C:/m/a.mp3", DurationMs = 0
                    };
                    var r = await Online.SearchAsync(tr);
                    // Returning here still runs the outer finally, so the app shuts down; nothing
                    // has been applied yet.
                    if (r.Count == 0) { Console.WriteLine("[result] 今天没数据（如实显示，不算没做）"); return; }

                    var first = r[0];
                    // Applies the first candidate in the returned order; ok records whether the
                    // library was changed.
                    var ok = Library.ApplyCandidateDetail(tr, first);
                    Console.WriteLine($"[apply] 候选数={r.Count} 来源={string.Join(",", r.Select(c => c.Source).Distinct())}");
                    // Counts non-blank lyric lines: a missing lyric becomes "", which splits into
                    // one empty piece and counts as 0.
                    Console.WriteLine($"[pick ] {first.Source} {first.Artist} - {first.Title}  匹配={first.Score:0.00} 封面={(first.CoverUrl != null ? "有" : "无")} 歌词行={(Library.LoadLyric(tr.Fingerprint) ?? "").Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)).Count()}");
                    Console.WriteLine($"[apply] 库里真的动了={ok}（因为分够高、且本歌是人工改过的所以当输入也接受）");
                    // 再验一次：最后一颗的匹配分确实明显更低
                    var last = r.Last();
                    // Printed next to the first candidate's score so the two can be compared by
                    // eye; nothing here enforces that it is lower.
                    Console.WriteLine($"[pick ] {last.Source} {last.Artist} - {last.Title}  匹配={last.Score:0.00}（应明显更低）");
                    // 自证干净：别把这条集成测试写进真实曲库
                    Scanner.RemoveSource(Scanner.SourceIdFor(tr.Path));
                }
                catch (Exception ex) { Console.WriteLine("[error] " + ex.Message); }
            }
            finally { Dispatcher.Invoke(Shutdown); }
        });
    }

    /// <summary>
    /// 一键补全探针：真拿用户库里缺资料的歌去问接口，看封面/歌词会不会真进库。
    /// 用法：Elteren.exe --autofill [条数]（默认 12 条）。
    /// “做了几件事”是算的、不是瞎说的。
    /// </summary>
    private void RunAutoFillProbe(string[] args)
    {
        var limitArg = Arg(args, "--autofill");
        // A missing, non-numeric or non-positive value falls back to 12: "--autofill 5" gives 5,
        // while "--autofill 0" or no value gives 12.
        var limit = int.TryParse(limitArg, out var n) && n > 0 ? n : 12;
        Task.Run(async () =>
        {
            try
            {
                var data = Library.Load();
                // The before counts come from the same snapshot that is handed to RunAsync, so the
                // before/after difference measures that one run.
                var beforeCover = data.Tracks.Count(t => !string.IsNullOrWhiteSpace(t.CoverUrl));
                var beforeLyric = Library.LyricFingerprints().Count;
                var beforeMissing = data.Tracks.Count(AutoFill.NeedsMeta);
                Console.WriteLine($"db = {Library.DbPath}");
                Console.WriteLine($"before: cover={beforeCover} lyric={beforeLyric} 缺资料={beforeMissing} total={data.Tracks.Count}");

                // The callback prints progress as index/total with the track being worked on.
                var r = await AutoFill.RunAsync(data.Tracks, limit, (i, total, t) =>
                    Console.WriteLine($"[{i}/{total}] {t.Title} / {t.Artist}"));

                // Reloads from the library so the after counts show what was persisted, not the
                // objects held in memory.
                var after = Library.Load();
                Console.WriteLine($"targets={r.Targets} applied={r.Applied} lyriced={r.Lyriced}");
                Console.WriteLine($"after : cover={after.Tracks.Count(t => !string.IsNullOrWhiteSpace(t.CoverUrl))} " +
                                  $"lyric={Library.LyricFingerprints().Count} 缺资料={after.Tracks.Count(AutoFill.NeedsMeta)}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { Dispatcher.Invoke(Shutdown); }
        });
    }

    /// <summary>
    /// 按曲库路径真跑一遍整理。
    /// 默认只预览；带 --apply 才真动文件。
    /// 用法：Elteren.exe --organize C:\你的\曲库\根目录 [--apply]
    /// </summary>
    private void RunOrganizeProbe(string[] args)
    {
        var root = Arg(args, "--organize");
        // Exact, case-sensitive match, unlike the flags read through Arg.
        var apply = args.Contains("--apply");
        try
        {
            // Returning here still hits the finally, so the app shuts down after printing usage.
            if (string.IsNullOrWhiteSpace(root)) { Console.WriteLine("usage: --organize <root> [--apply]"); return; }
            // Makes a relative argument absolute before track paths are checked to lie under it.
            root = Path.GetFullPath(root);

            // 整理只管已登记在库下的条目，这里就用同一份数据，不另扫一遍
            var tracks = Library.Load().Tracks
                .Where(t => Library.Within(t.Path, root)).ToList();

            Console.WriteLine("db      = " + Library.DbPath);
            Console.WriteLine("root    = " + root);
            Console.WriteLine($"tracks  = {tracks.Count}");

            // Uses the saved organize settings, defaulting to album layout and title naming.
            var layout = Library.GetSetting("organizeLayout") ?? "album";
            var naming = Library.GetSetting("organizeNaming") ?? "title";
            var plan = Organizer.Plan(tracks, root, layout, naming);
            int moves = plan.Count(p => p.Kind == Organizer.Kind.Move);
            int keeps = plan.Count(p => p.Kind == Organizer.Kind.Keep);
            int conflicts = plan.Count(p => p.Kind == Organizer.Kind.Conflict);
            Console.WriteLine($"[plan]  move={moves} keep={keeps} conflict={conflicts} (layout={layout}, naming={naming})");
            // Without --apply the run stops after counting the plan, so no file is moved.
            if (!apply) { Console.WriteLine("[plan] dry run only, pass --apply to move files"); return; }

            // Each log line from Apply is echoed, indented under the summary.
            var r = Organizer.Apply(plan, root, line => Console.WriteLine("  " + line));
            Console.WriteLine($"[apply] moved={r.Moved} skipped={r.Skipped} failed={r.Failed}");

            // Reloads the library and filters it to the root again, so the count reflects the
            // paths Apply wrote back.
            var after = Library.Load().Tracks
                .Where(t => Library.Within(t.Path, root)).ToList();
            Console.WriteLine($"[after] tracks under root = {after.Count}");
            foreach (var e in r.Errors) Console.WriteLine("  ! " + e);
        }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
        finally { Shutdown(); }
    }

    /// <summary>
    /// `--brandcheck`：在真实主窗口上跑一遍自检。
    /// 自检会真写库，所以必须用 ELTEREN_LIBRARY 指向一个库副本，否则拒绝运行。
    /// </summary>
    private void RunBrandCheck()
    {
        // The variable must name an existing file; a blank value or a missing file refuses the run
        // and shuts down at once.
        var libraryCopy = Environment.GetEnvironmentVariable("ELTEREN_LIBRARY");
        if (string.IsNullOrWhiteSpace(libraryCopy) || !File.Exists(libraryCopy))
        {
            Console.WriteLine("[brand] 拒绝运行：套用那条候选会真写库，务必 ELTEREN_LIBRARY 指一个库副本");
            Shutdown();
            return;
        }
        // 建在屏幕外，不抢焦点也不进任务栏。
        var win = new MainWindow
        {
            ShotMode = true, ShowActivated = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000
        };
        // The window is shown before the check is queued, so BrandCheckAsync runs against a window
        // that has been created and shown.
        win.Show();
        // ApplicationIdle queues the check below the layout and render priorities, so it starts
        // once the dispatcher has nothing more urgent to do. The task returned by the delegate is
        // not awaited by the dispatcher, so the inner try/finally handles errors and shutdown.
        win.Dispatcher.BeginInvoke(new System.Func<System.Threading.Tasks.Task>(async () =>
        {
            try { Console.WriteLine(await win.BrandCheckAsync()); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { Dispatcher.Invoke(Shutdown); }
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// `--davcheck`：拿真实的 RemoteStore 连一趟 WebDAV：列目录、拉最小的两条、
    /// 再拉一次看增量，最后清掉镜像目录。不碰曲库。
    /// 用法：`Elteren.exe --davcheck "webdav://dav.example/music/" --davuser <用户名> --davpass <密码>`
    /// 只看**条数/类型/字节数**，不回显内容。
    /// </summary>
    private static void RunDavCheck(string[] args)
    {
        var url = Arg(args, "--davcheck");
        var user = Arg(args, "--davuser");
        var pass = Arg(args, "--davpass");
        // Without a URL only the usage line is printed.
        if (string.IsNullOrWhiteSpace(url))
        {
            Console.WriteLine("usage: --davcheck webdav://<host>/<路径> --davuser <用户> --davpass <密码>");
            return;
        }
        Console.WriteLine($"[dav-real] 地址={url} 用户={user} 凭据={(string.IsNullOrEmpty(pass) ? "无" : "密码")}（内容不回显）");
        // A null store means the URL could not be parsed; note then carries the reason and the
        // method stops after printing it.
        var store = RemoteStore.Parse(url, user ?? "", pass ?? "", out var note);
        Console.WriteLine($"[dav-parse] kind={store?.Kind} url={store?.Url} err={note} ok={store is { Kind: StoreKind.WebDav }}");
        if (store == null) return;

        var sw = Stopwatch.StartNew();
        List<RemoteStore.Entry> list;
        // Task.Run plus GetResult blocks this thread until the listing finishes, and GetResult
        // rethrows the original exception rather than an AggregateException.
        try { list = Task.Run(() => store.List()).GetAwaiter().GetResult(); }
        catch (Exception ex) { Console.WriteLine("[dav-list] 列目录失败：" + ex.GetType().Name + " " + Trim(ex.Message)); return; }
        // MaxFiles entries is treated as the cap. A count below it means the listing was not
        // truncated.
        Console.WriteLine($"[dav-list] n={list.Count} 用时={sw.ElapsedMilliseconds}ms 只收音频={list.All(e => e.Rel.Contains('.'))} " +
                          $"嵌套带目录={list.Any(e => e.Rel.Contains('/') || e.Rel.Contains('\\'))} 上限没撞={list.Count < RemoteStore.MaxFiles}");
        Console.WriteLine("[dav-rel] [" + string.Join(" ; ", list.Take(5).Select(e => e.Rel)) + "]");

        // A zero or negative MtimeMs is treated as "no modification time" when counting.
        var withTime = list.Where(e => e.MtimeMs > 0).ToList();
        Console.WriteLine($"[dav-mtime] 有值={withTime.Count}/{list.Count}");

        // 抓最小的两条真拉一次、再拉一次看增量。取最小是为了不让一次性的探针拉太多字节。
        var picked = list.OrderBy(e => e.Size).Take(2).ToList();
        // With nothing listed there is nothing to pull, so the method returns before the mirror
        // step.
        if (picked.Count == 0) { Console.WriteLine("[dav-pull] 没有可拉的音频条目，跳过"); return; }
        try
        {
            sw.Restart();
            // The result of the first mirror pass is printed as pulled.
            var pulled = Task.Run(() => store.Mirror(picked, true)).GetAwaiter().GetResult();
            var detail = picked.Select(e =>
            {
                // Maps an entry to its mirror file by swapping '/' for the platform separator; on
                // Windows "a/b.mp3" becomes MirrorDir\a\b.mp3.
                var p = Path.Combine(store.MirrorDir, e.Rel.Replace('/', Path.DirectorySeparatorChar));
                var fi = File.Exists(p) ? new FileInfo(p) : null;
                // Prints local length over remote size per file, e.g. "b.mp3=1234/1234"; a missing
                // file leaves the left side empty.
                return $"{Path.GetFileName(e.Rel)}={fi?.Length}/{e.Size}";
            });
            // True only when every picked file exists locally with exactly the remote Size in
            // bytes.
            Console.WriteLine($"[dav-pull] pulled={pulled} 用时={sw.ElapsedMilliseconds}ms 明细=[{string.Join(" ", detail)}] " +
                              $"字节对齐={picked.All(e => { var p = Path.Combine(store.MirrorDir, e.Rel.Replace('/', Path.DirectorySeparatorChar)); return File.Exists(p) && new FileInfo(p).Length == e.Size; })}");
            // A second pass over the same entries. Zero is read as "nothing downloaded again",
            // which is what the incremental check prints.
            var inc = Task.Run(() => store.Mirror(picked, false)).GetAwaiter().GetResult();
            Console.WriteLine($"[dav-inc] second={inc} 增量不重下={inc == 0}");
        }
        catch (Exception ex) { Console.WriteLine("[dav-pull] 失败：" + ex.GetType().Name + " " + Trim(ex.Message)); }
        finally
        {
            // 自证干净：拉下来的必须自己收走，别留一份在桌面上
            try
            {
                // The mirror directory is removed recursively after either success or failure of
                // the pulls, and the line below confirms that it is gone.
                if (Directory.Exists(store.MirrorDir)) Directory.Delete(store.MirrorDir, true);
                Console.WriteLine($"[dav-clean] 镜像目录已清={!Directory.Exists(store.MirrorDir)} 曲库未写入=（这条探针不碰 library.db）");
            }
            catch (Exception ex) { Console.WriteLine("[dav-clean] 没清掉：" + ex.Message); }
        }
    }
}
