/*
 * Manages remote music folders and the paged track and album lists of the main window. On the
 * sources page, a folder address is parsed, test-listed with a timeout and saved. A saved folder
 * is pulled (or scanned in place) and then added to the library, or removed with its library
 * records. _pulling and _storePull are shared by the probe, the pull and the Stop button so that
 * only one job runs at a time. _storeProgress and _storeStop are rebuilt with the page, and
 * background threads reach them through the Dispatcher. The track list and album wall load 600
 * items at a time, first from ShowListPage or ShowAlbumsPage and then from the scroll handlers,
 * while Ctrl+A widens the batch to the whole list.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Elteren;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// All pages through the library by offset, Search pages through search results for _needle,
    /// and Fixed pages through the in-memory list _fixed.
    /// </summary>
    private enum ListMode { All, Search, Fixed }

    // 曲目清单：哪种清单、总共几首、已载几首、是否处在 Ctrl+A 全选
    private ListMode _listMode;
    /// <summary>
    /// _shown is both the next load offset and the base for row numbers. _listTotal is only an
    /// expectation that AppendPage corrects.
    /// </summary>
    private int _listTotal, _shown;
    /// <summary>
    /// While true, BatchOf returns _view (the whole list) instead of only the rows that are loaded
    /// and selected.
    /// </summary>
    private bool _selectAll;
    // 专辑墙已载到第几张
    private int _albumShown;
    // 远程文件夹：正在拉、拉取的停止开关、进度行和停止键、上次刷进度的时刻
    private bool _pulling;
    /// <summary>
    /// Cancel source of the job that owns _pulling. The Stop button cancels through it, and it is
    /// cleared to null when that job ends.
    /// </summary>
    private CancellationTokenSource? _storePull;
    /// <summary>
    /// Created by BuildStoreRows only when at least one store exists. While it is null,
    /// ShowProgress and SetStop do nothing.
    /// </summary>
    private TextBlock? _storeProgress;
    private Button? _storeStop;
    /// <summary>
    /// Stopwatch timestamp of the last progress refresh, read by ThrottledProgress.
    /// </summary>
    private long _lastProgressTick;

    /// <summary>
    /// remote-add 自检：把 AddRemoteStoreCoreAsync 的返回值、本机记录和「文件夹」页的分组统计逐行记下来，
    /// 返回整段文字。
    /// </summary>
    internal async Task<string> RemoteAddSequenceAsync(string addr, string user, string secret)
    {
        // Collects every step's line so that the whole report can be returned and also written to
        // disk.
        var lines = new System.Text.StringBuilder();

        // Distinct library root count before adding, which is printed later as "before→after".
        var before = Library.FolderSummaries().Select(g => g.RootPath).Distinct().Count();
        var result = await AddRemoteStoreCoreAsync(addr, user, secret);
        // Rewrites the whole report file after each line, so the steps so far stay on disk if a
        // later step hangs. Write errors are swallowed so that logging never stops the check.
        void AddLine(string t) { lines.AppendLine(t); try { File.WriteAllText(Library.DbPath + ".selfcheck.txt", lines.ToString()); } catch { } }
        AddLine("[remote-add] " + result);
        var stores = RemoteStore.Load();
        // Parses the same address again only to get the Id under which AddRemoteStoreCoreAsync
        // saved it.
        var id = RemoteStore.Parse(addr, user, secret, out _)?.Id;
        RemoteStore? mine = stores.FirstOrDefault(s => s.Id == id);
        AddLine($"[remote-save] 存进本机列表={mine != null} 一共 {stores.Count} 条 kind={(mine?.Kind)} id={(mine?.Id)}");
        if (mine == null) { AddLine("[remote-结论] 没存下来，后面验不了"); return lines.ToString(); }

        // Pulls with all set to true. If another job already holds _pulling, PullStoreAsync
        // returns at once and the counts below reflect the earlier state.
        await PullStoreAsync(mine, all: true);
        var mirrored = Directory.Exists(mine.MirrorDir)
            ? Directory.GetFiles(mine.MirrorDir, "*", SearchOption.AllDirectories).Length : 0;

        // A folder group counts as this store's when its label equals the store label, or when its
        // root path contains the label case-insensitively.
        var mineFolders = Library.FolderSummaries().Where(g => g.RootLabel == mine.Label
            || g.RootPath.Contains(mine.Label, StringComparison.OrdinalIgnoreCase)).ToList();
        var after = Library.FolderSummaries().Select(g => g.RootPath).Distinct().Count();
        AddLine($"[remote-pull] 镜像目录里 {mirrored} 个文件 库里认出 {mineFolders.Sum(g => g.TrackCount)} 首");
        AddLine($"[remote-folders] 「文件夹」页里这个来源的目录组数={mineFolders.Count} "
            + $"目录名=[{string.Join(" ; ", mineFolders.Take(4).Select(g => g.RootLabel))}] "
            + $"来源总数 {before}→{after}");
        AddLine($"[remote-结论] 能加上={mine != null} 能拉下来={mirrored > 0} 能入库={mineFolders.Sum(g => g.TrackCount) > 0} "
            + $"文件夹页能看到={mineFolders.Count > 0}");
        // Tracks were added but no folder group matched, so grouping and not pulling is the step
        // to inspect.
        if (mineFolders.Sum(g => g.TrackCount) > 0 && mineFolders.Count == 0)
            AddLine("[remote-提示] 歌进了库但文件夹页没分组：多半是相对路径没算对，查 Scanner.Scan 的 kind/label 那条口径");
        return lines.ToString();
    }

    /// <summary>「数据来源」页：把记住的远程文件夹列出来，每条都能重新拉、能移除。</summary>
    private UIElement BuildStoreRows()
    {
        // Reloads the saved stores on every build so that the rows match what is on disk after an
        // add or remove.
        _stores = RemoteStore.Load();
        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var add = new Button { Content = "添加远程文件夹…", Style = (Style)FindResource("GhostButton") };
        add.Click += async (_, _) => await AddRemoteStoreAsync();
        var refresh = new Button { Content = "刷新这一页", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
        // Refreshing rebuilds the whole page through SelectPage, which calls this builder again.
        refresh.Click += (_, _) => SelectPage("sources");
        bar.Children.Add(add);
        bar.Children.Add(refresh);
        stack.Children.Add(bar);

        if (_stores.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "还没加远程文件夹。NAS 上的共享目录、SSH 后面的音乐盘、WebDAV 都能接。",
                FontSize = 12.5, Foreground = (Brush)FindResource("Ink45Brush"),
            });
            // Returns early, so _storeProgress and _storeStop keep whatever they held before.
            return stack;
        }

        foreach (var s in _stores) stack.Children.Add(StoreRow(s));

        // 抓取进度 + 中止。
        _storeProgress = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("AccentBrush") };
        // IsEnabled follows _pulling, so a page rebuilt during a pull still offers Stop.
        _storeStop = new Button
        {
            Content = "停止", Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(9, 2, 9, 2), FontSize = 12, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsEnabled = _pulling,
        };
        // Cancels whichever job currently owns the cancel source. If none is running, the click
        // does nothing.
        _storeStop.Click += (_, _) => _storePull?.Cancel();
        var storeBusy = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        storeBusy.Children.Add(_storeProgress);
        storeBusy.Children.Add(_storeStop);
        stack.Children.Add(storeBusy);

        return stack;
    }

    private UIElement StoreRow(RemoteStore s)
    {
        // Direct stores are scanned where they are, with no mirror copy, so they get no full
        // re-pull button.
        bool direct = s.Kind == StoreKind.Direct;

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = s.Label, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)FindResource("InkBrush"),
        });
        string detail = RemoteStore.KindLabel(s.Kind)
            + (direct ? " · 直接原地扫，不占本地空间" : " · 镜像到 " + s.MirrorDir);
        if (!string.IsNullOrEmpty(s.User)) detail += " · 账号 " + s.User;
        info.Children.Add(new TextBlock
        {
            Text = detail, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Ink25Brush"), Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The task is discarded because PullStoreAsync catches its own failures and reports them
        // through _flash.
        actions.Children.Add(StoreButton(direct ? "扫描入库" : "拉取并入库", () => _ = PullStoreAsync(s, all: false)));
        if (!direct) actions.Children.Add(StoreButton("全量重拉", () => _ = PullStoreAsync(s, all: true)));
        actions.Children.Add(StoreButton("移除", () => RemoveStore(s)));
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        var card = new Border
        {
            Child = grid,
            BorderBrush = (Brush)FindResource("HairlineBrush"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 6),
        };
        return card;
    }

    private Button StoreButton(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text, Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(9, 2, 9, 2), FontSize = 12, Margin = new Thickness(8, 0, 0, 0),
        };
        b.Click += (_, _) =>
        {
            // While a job is running, every action except remove is ignored. The check compares
            // the button text, so renaming that label changes this rule.
            if (_pulling && text != "移除") return;
            onClick();
        };
        return b;
    }

    private async Task AddRemoteStoreAsync()
    {
        // Prompts run in order: address, then account, then secret. An empty address quits, while
        // empty account or secret values are allowed.
        string? addr = Prompt("添加远程文件夹", "填一个放歌的目录：\\\\nas\\音乐、D:\\音乐、sftp://192.168.1.5/music、webdav://主机/音乐、https://主机/dav/音乐、ftp://主机/music：", "");
        if (string.IsNullOrWhiteSpace(addr)) return;

        // Parsed here with blank credentials only to learn the kind, which chooses the wording of
        // the next two prompts.
        var store = RemoteStore.Parse(addr, "", "", out var why);
        if (store == null) { MessageBox.Show(why, "这个地址认不出来", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        string? user = Prompt("添加远程文件夹",
            store.Kind == StoreKind.Direct
                ? "这台是共享文件夹。要账号密码吗？留空就用 Windows 当前登录身份：\n账号："
                : $"这台是{RemoteStore.KindLabel(store.Kind)}。账号（SFTP 没填就用 ssh 配置里的用户名）：", "");
        // A null result from Prompt is treated as cancel, which is different from an empty answer.
        if (user == null) return;
        string? pass = Prompt("添加远程文件夹",
            store.Kind == StoreKind.Sftp ? "密码；想用密钥就填 key:C:\\Users\\你\\.ssh\\id_ed25519：\n（只存本机）" : "密码 / 令牌（只存本机，不会往外发）：", "");
        if (pass == null) return;

        await AddRemoteStoreCoreAsync(addr, user, pass);
    }

    /// <summary>添加远程来源的正体：解析、试连、存下来。返回的是屏幕上露出来的那句话。</summary>
    internal async Task<string> AddRemoteStoreCoreAsync(string addr, string user, string secret)
    {
        // Null credentials become empty strings before parsing.
        var store = RemoteStore.Parse(addr, user ?? "", secret ?? "", out var why);
        if (store == null) { _flash = "这个地址认不出来：" + why; SelectPage("sources"); return _flash!; }

        // 试连一下就回来，别让用户以为卡死了
        // A pull already running keeps the busy flag and its cancel source, so Stop still reaches
        // it and no second pull starts while this probe runs.
        bool ownsPull = !_pulling;
        _pulling = true;
        // The probe stops itself after 25 seconds, which shows up below as
        // OperationCanceledException.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        if (ownsPull) _storePull = cts;
        _flash = "正在试连一下…";
        SelectPage("sources");
        string? fail = null;
        // Listing runs off the UI thread. The closure sets fail, and -1 marks failure.
        int n = await Task.Run(() =>
        {
            try { return store.List(cts.Token).Count; }
            catch (OperationCanceledException) { fail = "二十多秒没回话，先停了。地址或网络确认后再试。"; return -1; }
            catch (Exception ex) { fail = ex.Message; return -1; }
        });
        // Releases the busy flag only if this probe took it, so a pull that was already running
        // keeps it.
        if (ownsPull) { _pulling = false; _storePull = null; }
        if (fail != null) { _flash = "连不上：" + fail; SelectPage("sources"); return _flash; }

        // A folder with zero playable files is still saved, so that it can be pulled after the
        // path is corrected.
        _flash = n == 0
            ? "连上了，但这个目录里一个能播的音频文件都没有。先存下来，路径改对了再拉。"
            : $"连上了，{n} 个文件。点「{(store.Kind == StoreKind.Direct ? "扫描入库" : "拉取并入库")}」才会真正用起来。";
        var all = RemoteStore.Load();
        // Replaces any entry with the same Id, so adding the same address twice leaves one record
        // with the newest credentials.
        all.RemoveAll(x => x.Id == store.Id);
        all.Add(store);
        RemoteStore.Save(all);
        SelectPage("sources");
        return _flash;
    }

    internal async Task PullStoreAsync(RemoteStore s, bool all)
    {
        // Returns without any message while a probe or another pull holds the busy flag.
        if (_pulling) return;
        _pulling = true;
        var cts = new CancellationTokenSource();
        _storePull = cts;

        ShowProgress($"「{s.Label}」正在列目录…");
        SetStop(true);

        string? fail = null;
        // The result tuple is read below. Item2 == 0 means no playable audio was found, and Item1
        // < 0 with Item2 > 0 means an in-place scan. Errors return (-1, 0), so the scan step is
        // skipped.
        var result = await Task.Run(() =>
        {
            try
            {
                bool direct = s.Kind == StoreKind.Direct;
                var src = direct
                    ? new SourceDescriptor(s.ScannedRoot, s.ScannedRoot)   // 原地放歌
                    : Scanner.SourceFor(s.MirrorDir);
                return s.Pull(all, src, cts.Token);
            }
            catch (OperationCanceledException) { fail = "抓取被停了"; return (-1, 0); }
            catch (Exception ex) { fail = ex.Message; return (-1, 0); }
        });

        int scanned = 0;
        // 抓回来了还要入库
        if (fail == null && result.Item2 > 0)
        {
            // The same Item1 < 0 test chooses the wording for a direct scan or a mirror scan.
            ShowProgress(result.Item1 < 0 ? "正在直接扫这个共享目录…" : "拉完了，正在扫入库…");
            await Task.Run(() =>
            {
                try
                {
                    bool direct = s.Kind == StoreKind.Direct;
                    var src = direct
                        ? new SourceDescriptor(s.ScannedRoot, s.ScannedRoot)   // 原地放歌
                        : Scanner.SourceFor(s.MirrorDir);
                    // The Progress is constructed on a pool thread with no synchronization
                    // context, so its callbacks arrive off the UI thread. ThrottledProgress and
                    // ShowProgress deal with that.
                    var ar = Scanner.AddSource(src.Root, new Progress<ScanProgress>(p =>
                        ThrottledProgress(p.AddedTracks, p.TotalFiles, p.CurrentFile)));
                    scanned = ar.AddedTracks;
                }
                catch (Exception ex) { fail = ex.Message; }
            });
        }

        // Busy state is released on every path, including failure and cancel. SetStop(false) also
        // clears the progress line.
        _pulling = false;
        _storePull = null;
        SetStop(false);

        if (fail != null) { _flash = "没拉成：" + fail; SelectPage("sources"); return; }
        if (result.Item2 == 0) { _flash = "这个目录里没找到能播的音频文件（支持 mp3 flac m4a aac ogg wav wma aiff）。"; SelectPage("sources"); return; }

        // Reloads the library before the page is rebuilt, so the new tracks are counted.
        LoadLibrary();
        _flash = result.Item1 < 0
            ? $"直接扫了「{s.Label}」，收录 {scanned} 首——文件还在对方机器上，拔掉网线就播不了。"
            : $"从「{s.Label}」拉了 {result.Item1} 个文件，收录 {scanned} 首，存在 {s.MirrorDir}。";
        SelectPage("sources");
    }

    /// <summary>抓取进度：每 10 个文件或每半秒才刷一次 UI。</summary>
    private void ThrottledProgress(int done, int total, string name)
    {
        long now = Stopwatch.GetTimestamp();
        // Refreshes when done is a multiple of 10, or when half a second has passed (Frequency / 2
        // ticks). For example, done=20 always shows, but done=23 only 0.2s after the last refresh
        // is skipped.
        if (done % 10 != 0 && now - _lastProgressTick < Stopwatch.Frequency / 2) return;
        _lastProgressTick = now;
        ShowProgress($"正在拉 {done}/{total}：{name}");
    }

    private void ShowProgress(string text)
    {
        // Copied to a local variable so that the captured reference stays the same if the page is
        // rebuilt before the dispatched update runs.
        var box = _storeProgress;
        if (box == null) return;
        if (Dispatcher.CheckAccess()) box.Text = text;
        else Dispatcher.BeginInvoke(() => box.Text = text);
    }

    private void SetStop(bool on)
    {
        var button = _storeStop;
        var box = _storeProgress;
        if (button == null || box == null) return;
        // Calls from background threads post the same call back onto the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => SetStop(on)); return; }
        button.IsEnabled = on;
        if (!on) box.Text = "";
    }

    private void RemoveStore(RemoteStore s)
    {
        // Cancel is the default answer, so pressing Enter does not remove anything.
        if (MessageBox.Show(
                $"移除「{s.Label}」？\n只删这条来源设置和由它入库的记录，本机已镜像的文件留在 {s.MirrorDir}，需要的话自己清。",
                "移除远程文件夹", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;

        // 把登记成来源的镜像目录也撤掉
        foreach (var root in new[] { s.ScannedRoot, s.MirrorDir, s.Url })
        {
            // Trailing slashes are trimmed and case is ignored, so a source root "\\nas\music\"
            // matches "\\nas\music". Each of the three candidate roots removes at most one source.
            var old = _data.Sources.FirstOrDefault(x => string.Equals(x.Root.TrimEnd('\\', '/'),
                root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            if (old != null) Scanner.RemoveSource(old.Id);
        }
        // The store record is deleted even when no matching library source was found.
        var all = RemoteStore.Load();
        all.RemoveAll(x => x.Id == s.Id);
        RemoteStore.Save(all);
        _flash = "已移除这条远程文件夹，连同它入库的那批记录。";
        LoadLibrary();
        SelectPage("sources");
    }

    // 清单标题下方的说明行，好几个地方要一模一样的样式
    private static TextBlock NewResultLine() =>
        new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) };

    private void ShowListPage(ListMode mode, string title, int total,
        string needle = "", List<Track>? fixedList = null, string origin = "")
    {
        _listMode = mode;
        _needle = needle;
        _listTotal = total;
        _fixed = fixedList ?? new List<Track>();
        // Only All mode forces the origin "all". The back button appears only for album, artist
        // and folder origins.
        _listOrigin = mode == ListMode.All ? "all" : origin;
        ListBack.Visibility = _listOrigin is "album" or "artist" or "folder" ? Visibility.Visible : Visibility.Collapsed;
        // In Fixed mode, _view is the fixed list itself. Otherwise it stays empty until Ctrl+A
        // fills it.
        _view = mode == ListMode.Fixed ? _fixed : new List<Track>();
        _viewTitle = title;
        _selectAll = false;

        // All paging state is reset before the first batch is appended, so numbering restarts at
        // 1.
        _lastBatch = 0;
        _shown = 0;
        _paged.Clear();
        AppendPage();

        TrackList.ItemsSource = _paged;      // ItemsSource 绑的是同一个集合：之后 AppendPage 往集合里加项，列表会收到 CollectionChanged 自己刷新
        TrackList.UnselectAll();
        TracksTitle.Text = title;
        SetTracksSub();
    }

    /// <summary>往清单末尾多载一批。</summary>
    private void AppendPage()
    {
        // Each batch holds up to 600 tracks from the source chosen by the mode. For example, with
        // _shown=600 a full page is numbered 601 to 1200.
        if (_shown >= _listTotal) return;
        List<Track> page = _listMode switch
        {
            ListMode.All => Library.LoadTracks(_shown, 600),
            ListMode.Search => Library.SearchTracks(_needle, _shown, 600),
            _ => _fixed.Skip(_shown).Take(600).ToList(),   // 固定清单（最近添加/播放列表等）也走滚动加载
        };
        for (int i = 0; i < page.Count; i++)    // 序号列：接着前面的编号往下编
        {
            page[i].IndexText = (_shown + i + 1).ToString();
            _paged.Add(page[i]);
        }
        _shown += page.Count;
        // Fixed lists take their true size. Other modes treat an empty page as the end and lower
        // the total to what was loaded.
        if (_listMode == ListMode.Fixed) _listTotal = _fixed.Count;
        else if (page.Count == 0) _listTotal = _shown;   // 已经翻到底了，更正总数
        // SetTracksSub() 不在这里做：由调用方（滚动处理/初次筛选）统一算一次
    }

    private void OnTrackListScroll(object sender, ScrollChangedEventArgs e)
    {
        // Only scrolling down with rows still unloaded can trigger a load.
        if (e.VerticalChange <= 0 || _shown >= _listTotal) return;
        if (sender is not ScrollViewer sv) return;
        // Loads when the viewport comes within 400 pixels of the bottom.
        if (sv.VerticalOffset + sv.ViewportHeight < sv.ScrollableHeight - 400) return;
        AppendPage();
        SetTracksSub();   // 副标题随加载更新
    }

    private void OnAlbumScroll(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange <= 0 || _albumShown >= _albumsAll.Count) return;
        if (sender is not ScrollViewer sv) return;
        // The album wall uses a larger 600-pixel margin before loading the next batch.
        if (sv.VerticalOffset + sv.ViewportHeight < sv.ScrollableHeight - 600) return;
        AppendAlbumPage();
        AlbumsSub.Text = AlbumCaption();
    }

    private void OnTrackListKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+A makes the batch the whole list, not only the loaded rows: the full library, the
        // search run again without a limit, or the fixed list. TrackList.SelectAll only marks rows
        // that are loaded.
        if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            _selectAll = true;
            _view = _listMode == ListMode.All ? FullList() : (_listMode == ListMode.Search ? Library.SearchTracks(_needle, 0, int.MaxValue) : _fixed);
            TrackList.SelectAll();
            SetTracksSub();
            e.Handled = true;
            return;
        }
        // Esc is left unhandled when nothing is selected, so it still reaches other handlers.
        if (e.Key == Key.Escape && BatchOf().Count > 0)   // Esc 清掉选择；没选东西时不吞按键
        {
            _selectAll = false;
            _view = new();
            TrackList.UnselectAll();
            SetTracksSub();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && TrackList.SelectedItem is Track st) { PlayTrack(st); e.Handled = true; }
    }

    /// <summary>整库的歌。首次调用会把整库装进内存，之后读缓存。</summary>
    private List<Track> FullList()
    {
        // EnsureFull fills _all, which this method returns.
        EnsureFull();
        return _all;
    }

    /// <summary>
    /// 不带 Ctrl/Shift 单击一行：退出 Ctrl+A 的全选状态，把选择收成这一行。
    /// </summary>
    private void OnRowPointerDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // Ctrl or Shift clicks are left to the ListBox's own multi-select.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) return;
        _selectAll = false;
        _lastBatch = 0;
        if (!(TrackList.ContainerFromElement(e.OriginalSource as DependencyObject) is ListBoxItem item)) return;
        if (item.Content is not Track t) return;
        // Assigns only when the selection is not already exactly this row, which avoids an extra
        // SelectionChanged.
        if (TrackList.SelectedItems.Count != 1 || !ReferenceEquals(TrackList.SelectedItem, t)) TrackList.SelectedItem = t;
    }

    /// <summary>
    /// 选择变了：判断是否还处在 Ctrl+A 的全选状态，再更新副标题。
    /// </summary>
    private void OnTrackSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 换选成了单独一项：不再是 Ctrl+A 的整张清单
        if (e.AddedItems.Count == 1 && e.RemovedItems.Count >= 1) _selectAll = false;
        // Once the selection drops to one row or none, the whole-list mode ends.
        if (_selectAll && TrackList.SelectedItems.Count <= 1) _selectAll = false;
        SetTracksSub();
    }

    /// <summary>
    /// 多选时作用于这些歌；右键落在了没选中的那一首上时只作用于它自己（Windows 的习惯）。
    /// Ctrl+A 之后作用于整张清单。
    /// </summary>
    private List<Track> BatchOf()
    {
        // _view can hold many more tracks than the loaded rows after Ctrl+A.
        if (_selectAll) return _view;
        return TrackList.SelectedItems.Cast<Track>().ToList();
    }

    private List<Track> SelectedOrDefault(Track t)
    {
        var batch = BatchOf();
        // For example, with three rows selected, acting on one of them returns all three, while
        // acting on an unselected row returns only that row.
        return batch.Count > 1 && batch.Contains(t) ? batch : new List<Track> { t };
    }

    /// <summary>专辑封面墙：先载第一批，其余随滚动加载。</summary>
    private void ShowAlbumsPage()
    {
        // The full album list is sorted once here, and batches are then cut from it in order.
        _albumsAll = SortByLetter(_data.Albums, a => a.Name);
        _albumShown = 0;
        _albumsPaged.Clear();
        AppendAlbumPage();
        AlbumList.ItemsSource = _albumsPaged;   // 同上：一次绑定，AppendAlbumPage 增量加项
        AlbumsSub.Text = AlbumCaption();
    }

    /// <summary>
    /// 再载一批专辑格。还没封面的专辑按指纹一次查出对应曲目，补上封面。
    /// </summary>
    private void AppendAlbumPage()
    {
        // Up to 600 albums per batch, clamped to the end of the list.
        int end = Math.Min(_albumsAll.Count, _albumShown + 600);
        var need = new List<AlbumGroup>();
        for (int i = _albumShown; i < end; i++)
        {
            var a = _albumsAll[i];
            _albumsPaged.Add(a);
            // Only albums that have no cover yet and have a fingerprint are looked up.
            if (a.Cover == null && a.Fingerprint.Length > 0) need.Add(a);
        }
        _albumShown = end;
        if (need.Count == 0) return;

        // Several albums can share one fingerprint, so each key maps to all of them. Keys are
        // compared by ordinal.
        var byFp = need.GroupBy(a => a.Fingerprint)
                       .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // One query for the whole batch instead of one per album.
        var hits = Library.TracksByFingerprint(byFp.Keys.ToList());   // 整批一次查
        foreach (var t in hits)
        {
            var art = Covers.For(t);
            // Tracks with no artwork or with an unrequested fingerprint are skipped. Later hits
            // for the same fingerprint overwrite earlier covers.
            if (art == null || !byFp.TryGetValue(t.Fingerprint, out var group)) continue;
            foreach (var a in group) a.Cover = art;
        }
    }

    /// <summary>
    /// The 600 threshold equals the batch size, so the loaded/total form appears only when a second
    /// batch exists.
    /// </summary>
    private string AlbumCaption() =>
        _albumsAll.Count > 600
            ? $"已显示 {_albumsPaged.Count} / {_albumsAll.Count} 张 · 往下滚继续加载"
            : $"{_albumsAll.Count} 张 · 按专辑浏览";
}
