/*
 * Runs scripted self-checks against the live main window and writes what each one finds as a log
 * or console line. RunShotSequence moves through the pages and a few off-screen top-level windows
 * in a fixed order, calls WaitForLayout before each Capture, and saves PNGs into the given folder.
 * Between shots it probes seek maths, seek dragging, hit testing, queue reordering, letter jumps,
 * lyric editing, remote import and the LAN server, and puts back the lyric text, queue, lyric
 * offset and remote source it changed. ModeCheck, RunQueueCheck and BrandCheckAsync are separate
 * single-purpose checks that report in one line each. Later steps lean on earlier state: the seek
 * probes use the track opened by the candidate loop, and several shots use the highlighted track
 * lit.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Elteren;

public partial class MainWindow
{
    // ──────────────────────────────
    // 自检：逐页截图
    // ──────────────────────────────
    // 让主窗各页和几个顶层窗各画一遍、落盘，供看图核对。

    public void RunShotSequence(string dir)
    {
        // Applies the pending restore first so the queue count logged next is what start-up read
        // back, before any check clears _queue.
        ApplyPendingRestore();
        Program.Log($"[queue-restore] 开机读回={_queue.Count} 首");
        SelectPage("all");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "main.png"));

        // ── 进度条：位置换算 ──
        var probeSlider = new Slider { Minimum = 0, Maximum = 200, Value = 42 };
        // Feeds ValueAt a throwaway slider (0–200, value 42) and a 400-wide track at x = 0, 400,
        // 900 and 205, and checks that x = 105 maps lower than x = 205. The noWidthHolds term
        // records whether a width of 8 leaves the value within 0.001 of 42.
        Program.Log(
            $"[seek] left={ValueAt(0, 400, probeSlider):0} right={ValueAt(400, 400, probeSlider):0}"
            + $" over={ValueAt(900, 400, probeSlider):0} "
            + $"half={ValueAt(205, 400, probeSlider):0} mono={ValueAt(105, 400, probeSlider) < ValueAt(205, 400, probeSlider)} "
            + $"noWidthHolds={Math.Abs(ValueAt(120, 8, probeSlider) - 42) < 0.001} "
            + $"realWidth={SeekSlider.ActualWidth:0} realMax={SeekSlider.Maximum:0}");

        // Read once so every drag below uses the same width, e.g. 400 px gives drag points at 100
        // and 300.
        double seekWidth = SeekSlider.ActualWidth;

        // ── 进度条：拖动 ──
        foreach (var candidate in _all.Where(x => x.DurationMs > 60_000).Take(8))
        {
            // Tries up to eight library tracks longer than 60 s, muted. The first one whose player
            // length is within 5 s of the library duration is played (e.g. 240000 ms against a 243
            // s length passes). If none matches, the last opened candidate stays loaded but is not
            // started.
            _player.Volume = 0;
            _player.Open(candidate);
            if (Math.Abs(_player.Length.TotalSeconds - candidate.DurationMs / 1000.0) <= 5)
            {
                _player.Play();
                Task.Delay(400).GetAwaiter().GetResult();
                break;
            }
        }
        double lenSec = _player.Length.TotalSeconds;
        // These values are read between StartSeek and EndSeek, so they show the player state while
        // the thumb is held, not after release.
        StartSeek();
        SeekDragToX(seekWidth * 0.25);
        double atQuarter = SeekSlider.Value;
        SeekDragToX(seekWidth * 0.75);
        double atThreeQuarters = SeekSlider.Value;
        bool heldPlaying = _player.IsPlaying;
        double heldAt = _player.Position.TotalSeconds;
        bool heldLoading = _loading, heldHasTrack = _player.HasTrack;
        // Commits the drag. The moved test needs the 3/4 reading to beat the 1/4 reading by more
        // than 20% of the length, e.g. len 200: 150 > 50 + 40.
        EndSeek(commit: true);
        double audioAfter = _player.Position.TotalSeconds;

        // Sets the position directly, bypassing the slider, and reads it right away and again
        // after 250 ms to see whether it settles near 201 s.
        _player.Position = TimeSpan.FromSeconds(201);
        double direct = _player.Position.TotalSeconds;
        Task.Delay(250).GetAwaiter().GetResult();
        double settled = _player.Position.TotalSeconds;

        Program.Log(
            $"[seek-drag] file={Path.GetExtension(_player.Current?.Path ?? "?")} remote={(_player.Current?.Path ?? "").StartsWith("http")} "
            + $"len={lenSec:0} down={atQuarter:0} move={atThreeQuarters:0} "
            + $"moved={atThreeQuarters > atQuarter + lenSec * 0.2} released={!_seeking} "
            + $"playing={heldPlaying} loading={heldLoading} hasTrack={heldHasTrack} before={heldAt:0} "
            + $"audio={audioAfter:0} direct={direct:0} settle={settled:0} want≈{lenSec * 0.75:0}");

        // 连着快拖四次，每次松手后看是否还在播
        var rapidLog = new List<string>();
        // Drags to 20%, 35%, 50% and 65% of the width in turn. Each entry is
        // "IsPlaying/WantsPlay", so the all-playing test only looks at the first half of each
        // entry.
        for (int k = 0; k < 4; k++)
        {
            StartSeek();
            SeekDragToX(seekWidth * (0.2 + 0.15 * k));
            EndSeek(commit: true);
            rapidLog.Add($"{_player.IsPlaying}/{_player.WantsPlay}");
        }
        // The pause-state term only checks whether the glyph path text contains the fragment
        // "M4,3".
        Program.Log($"[seek-rapid] 四次快拖 {string.Join(" ", rapidLog)}"
            + $" 每次都还在播={rapidLog.All(x => x.StartsWith("True"))} "
            + $"按钮是暂停态={PlayGlyph.Data.ToString().Contains("M4,3", StringComparison.Ordinal)} "
            + $"进度定时器还在跑={_player.IsTicking}");

        // 命中链：进度条中点与窗口最下沿各打一次 HitTest
        try
        {
            // Converts the slider's centre into window coordinates so the hit test uses the same
            // point a mouse click there would.
            var vt = SeekSlider.TransformToVisual(this);
            var mid = vt.Transform(new Point(SeekSlider.ActualWidth * 0.5, SeekSlider.ActualHeight * 0.5));
            var vh = VisualTreeHelper.HitTest(this, mid)?.VisualHit;
            var hitChain = new List<string>();
            // Walks from the topmost hit visual up through its parents, adding "#Name" for named
            // elements, so the log shows whether SeekSlider sits on the chain.
            for (DependencyObject? cur = vh; cur != null; cur = VisualTreeHelper.GetParent(cur))
                hitChain.Add(cur.GetType().Name + (cur is FrameworkElement tf && tf.Name.Length > 0 ? "#" + tf.Name : ""));
            // A second probe 2 px above the window's bottom edge at the same X. An empty chain is
            // logged as 空.
            var bottomY = base.ActualHeight - 2;
            var bottomChain = new List<string>();
            for (DependencyObject? cur = VisualTreeHelper.HitTest(this, new Point(mid.X, bottomY))?.VisualHit;
                 cur != null; cur = VisualTreeHelper.GetParent(cur))
                bottomChain.Add(cur.GetType().Name + (cur is FrameworkElement tf && tf.Name.Length > 0 ? "#" + tf.Name : ""));
            Program.Log($"[seek-hit] 线上点={mid.X:0},{mid.Y:0} 窗口={ActualWidth:0}x{ActualHeight:0} "
                + $"命中链={string.Join(" < ", hitChain.Take(7))} 链含SeekSlider={hitChain.Contains("Slider#SeekSlider")} "
                + $"可见={SeekSlider.IsVisible} 可命中={SeekSlider.IsHitTestVisible} 启用={SeekSlider.IsEnabled} "
                + $"高={SeekSlider.ActualHeight:0} 宽={SeekSlider.ActualWidth:0} 最下沿命中={(bottomChain.Count == 0 ? "空" : string.Join(" < ", bottomChain.Take(3)))}");
        }
        catch (Exception hitEx) { Program.Log("[seek-hit] 探针自己炸了：" + hitEx.Message); }

        Program.Log($"[handle-fallback] _view第一首={(_view.FirstOrDefault() == null ? "空（旧写法在这会误报库里没歌）" : "有")}"
            + $" _paged第一首={_paged.FirstOrDefault()?.Title ?? "空"} _all第一首={_all.FirstOrDefault()?.Title ?? "空"} "
            + $"把手可见={DrawerTab.Visibility}");

        // 抽屉：没有详情时点把手
        _detail = null;
        // _detail is cleared first so the tab click must find a track by itself. The log shows
        // which title it picked, if any.
        OnDrawerTabClick(DrawerTab, new RoutedEventArgs());
        Program.Log($"[handle-click] 抽屉={Drawer.Visibility} 把手={DrawerTab.Visibility} "
            + $"抓到曲={_detail?.Title ?? "没抓到"}");

        // 抓歌词：点一下，等底栏出提示
        if (_detail != null)
        {
            // Switches to the lyric tab before fetching, so the meta block's visibility is
            // recorded in that tab's state.
            ShowDetailTab(true);
            var metaBeforeClick = DrawerMeta.Visibility;       // 点之前可能折着
            var briefBefore = BarMeta.Text;
            OnDfFetchLyric(DfFetchLyric, new RoutedEventArgs());
            // Pumps the dispatcher at Background priority up to 160 times. Each empty Invoke lets
            // higher-priority queued work run, and the loop stops as soon as BarMeta.Text changes.
            for (int tick = 0; tick < 160 && BarMeta.Text == briefBefore; tick++)
                Dispatcher.Invoke(() => { }, DispatcherPriority.Background);   // 等拿到 Toast
            Program.Log($"[fetch-lyric] 歌词页时资料块={metaBeforeClick}（说明 DfNote 在那时是看不见的） "
                + $"Toast回声={BarMeta.Text != briefBefore} 内容={BarMeta.Text}");
        }

        // Repeats the centre-point probe: TranslatePoint gives the logical gap to the window
        // bottom, and PointToScreen gives screen-pixel distances from the slider's centre and
        // bottom edge.
        var seekGeom = SeekSlider.TranslatePoint(new Point(SeekSlider.ActualWidth * 0.5, SeekSlider.ActualHeight * 0.5), this);
        double bottomS = PointToScreen(new Point(0, ActualHeight)).Y;
        double mid0 = SeekSlider.PointToScreen(new Point(SeekSlider.ActualWidth * 0.5, SeekSlider.ActualHeight * 0.5)).Y;
        double sliderBottomScreenY = SeekSlider.PointToScreen(new Point(0, SeekSlider.ActualHeight)).Y;
        var chain = new List<string>();
        // The callback returns Continue, so every visual under the point is reported, not only the
        // topmost. The parent walk stops once chain holds 12 names in total across all hits.
        VisualTreeHelper.HitTest(this, null, r =>
        {
            for (DependencyObject? cur = r.VisualHit; cur != null && chain.Count < 12; cur = VisualTreeHelper.GetParent(cur))
                chain.Add(cur.GetType().Name);
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(seekGeom));
        bool hitSlider = chain.Contains("Slider");
        Program.Log($"[seek-geo] band={SeekSlider.ActualHeight:0}x{SeekSlider.ActualWidth:0} "
            + $"logicalGap={ActualHeight - seekGeom.Y:0} screenPxToBottom={bottomS - mid0:0} "
            + $"bandBottomInset={bottomS - sliderBottomScreenY:0} hitVisible={SeekSlider.IsHitTestVisible} "
            + $"enabled={SeekSlider.IsEnabled} center=({seekGeom.X:0},{seekGeom.Y:0}) "
            + $"hitSlider={hitSlider} top=[{string.Join(">", chain.Take(8))}]");

        // ── 搜索：停在专辑页时输入 ──
        SelectPage("albums");
        WaitForLayout();
        // Types into search while the albums page is showing, and logs whether the tracks or the
        // albums page ends up visible.
        SearchBox.Text = "爱";
        WaitForLayout();
        Capture(this, Path.Combine(dir, "search-over-albums.png"));
        Program.Log("[shot] search page: tracksVisible=" + PageTracks.Visibility
            + " albumsVisible=" + PageAlbums.Visibility
            + " sub=" + TracksSub.Text);
        // Clears the search again so the later shots are not filtered.
        SearchBox.Text = "";
        SelectPage("all");

        // 右键菜单（菜单得自己建——ContextMenu 只有打开了才在可视树里）
        if (_all.FirstOrDefault() is Track firstTrack)
        {
            var tmenu = BuildTrackMenu(firstTrack);
            Program.Log("[menu] track: " + string.Join(" / ", tmenu.Items.OfType<MenuItem>().Select(i => i.Header?.ToString())));
        }
        if (_data.Albums.FirstOrDefault() is AlbumGroup firstAlbum)
        {
            var amenu = BuildAlbumMenu(firstAlbum);
            Program.Log("[menu] album: " + string.Join(" / ", amenu.Items.OfType<MenuItem>().Select(i => i.Header?.ToString())));
        }
        SelectPage("albums");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "albums.png"));

        // 专辑页右缘的竖滚动条
        WaitForLayout();
        // The local Walk function recurses depth-first through every visual child of AlbumScroll,
        // collecting each ScrollBar. The first vertical one found is the one measured.
        var scrolls = new List<ScrollBar>();
        void Walk(DependencyObject dep)
        {
            if (dep is ScrollBar sb) scrolls.Add(sb);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dep); i++) Walk(VisualTreeHelper.GetChild(dep, i));
        }
        Walk(AlbumScroll);
        var vbar = scrolls.FirstOrDefault(b => b.Orientation == Orientation.Vertical);
        double thumbWidth = -1;
        // thumbWidth stays -1 when no vertical bar or no thumb is found.
        if (vbar != null && FindThumbIn(vbar) is Thumb th0) thumbWidth = th0.ActualWidth;
        Program.Log($"[scrollbar] 找到={vbar != null} 控件宽={vbar?.ActualWidth ?? -1:0}px "
            + $"实际滑块宽={thumbWidth:0}px（ScrollViewer 把控件槽定死 17，样式改不动，"
            + "所以轨道要在模板里自己收成 5px 靠右贴边）");

        // ── 曲目页的几何：表头线、行线、滚动条滑块、抽屉把手 ──
        SelectPage("all");
        WaitForLayout();
        // Row 0's container is null if it has not been generated; the log then shows -1 for the
        // row width.
        var trackItem = TrackList.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
        // listThumb is the thumb found inside the track list. Its left and right edges give the
        // overlap with the rows and the gap to the drawer pin.
        var listThumb = FindThumbIn(TrackList);
        // -1 marks a missing thumb, and then the thumb-to-pin distance in the log is not a real
        // gap.
        double thumbRight = listThumb != null
            ? listThumb.TranslatePoint(new Point(listThumb.ActualWidth, 0), this).X : -1;
        double listRight = TrackList.TranslatePoint(new Point(TrackList.ActualWidth, 0), this).X;
        double pinLeft = DrawerPin.TranslatePoint(new Point(0, 0), this).X;
        double headRight = TrackHead.TranslatePoint(new Point(TrackHead.ActualWidth, 0), this).X;
        Program.Log($"[rowline] 表头线右端={headRight:0}px 行线右端={listRight:0}px "
            + $"两条一样长={Math.Abs(headRight - listRight) < 1}");
        double thumbLeft = listThumb != null
            ? listThumb.TranslatePoint(new Point(0, 0), this).X : -1;
        // Positive means the thumb overlaps the rows by that many px, e.g. listRight 900 and
        // thumbLeft 895 give 5.
        double rowCover = listRight - thumbLeft;
        Program.Log($"[rowline] 列表宽={TrackList.ActualWidth:0}px 行宽={trackItem?.ActualWidth ?? -1:0}px "
            + $"铺满齐平={trackItem != null && Math.Abs(trackItem.ActualWidth - TrackList.ActualWidth) < 1} "
            + $"条骑进行里={rowCover:0}px 完全不骑={rowCover <= 0} "
            + $"把手左边={pinLeft:0}px 条到把手={pinLeft - thumbRight:0}px");

        // 字母跳转：专辑
        var firstLetters = _albumsAll.Where(a => !string.IsNullOrWhiteSpace(a.Name)).Select(a => LetterOf(a.Name)).ToList();
        // Counts letter changes between neighbouring albums plus one. A, A, B, C, C gives 2
        // changes and 3 segments, matching 3 distinct letters, so the buckets are contiguous. A,
        // B, A gives 3 segments but only 2 distinct letters, which fails the test. An empty list
        // still gives 1.
        int segments = firstLetters.Zip(firstLetters.Skip(1)).Count(p => p.First != p.Second) + 1;
        WaitForLayout();
        // Card 10 (index 9) is measured against AlbumScroll before the jump. UpdateLayout after
        // JumpToAlbum makes VerticalOffset show the new position before it is read and reset to 0.
        var albumItem9 = AlbumList.ItemContainerGenerator.ContainerFromIndex(9) as UIElement;
        double card10Y = albumItem9 == null ? -1
            : albumItem9.TranslatePoint(new Point(0, 0), AlbumScroll).Y;
        JumpToAlbum(9);
        AlbumScroll.UpdateLayout();
        double jumped = AlbumScroll.VerticalOffset;
        AlbumScroll.ScrollToVerticalOffset(0);
        Program.Log($"[letters] 专辑={_albumsAll.Count} 字母段数={segments} 桶连续={segments == firstLetters.Distinct().Count()} "
            + $"首字母串={string.Concat(firstLetters)} 卡10在={card10Y:0}px 跳后offset={jumped:0}px 跳对了={jumped > 0}");

        // ── 播放队列（拖动换位）──
        _queue.Clear();
        // Seeds the queue with up to four tracks and keeps their fingerprints in order as the
        // reference.
        foreach (var t in _all.Take(4)) _queue.Add(t);
        var before = _queue.Select(x => x.Fingerprint).ToList();
        ShowQueue();
        var queueBox = _queuePanel;
        // The drag below moves the first row to the third place, so it needs three tracks.
        if (queueBox == null || before.Count < 3)
        {
            Program.Log(queueBox == null ? "[queue-drag] 没拿到队列面板，跳过" : "[queue-drag] 曲库不到三首，跳过");
        }
        else
        {
            var qrow = queueBox.Children.OfType<Border>().First(b => b.Tag is Track);
            // Takes the first track row out and reinserts it at child index 2. If the panel holds
            // only track rows, A, B, C, D becomes B, C, A, D, so the new first entry must equal
            // before[1].
            queueBox.Children.Remove(qrow); queueBox.Children.Insert(2, qrow);   // 模拟拖到第三位
            RenumberQueue(queueBox);
            // Reads the number TextBlocks tagged "no" from each row's Grid, in panel order, after
            // RenumberQueue.
            var nos = string.Join(",", queueBox.Children.OfType<Border>().Where(b => b.Tag is Track)
                .SelectMany(b => ((Grid)b.Child).Children.OfType<TextBlock>().Where(x => x.Tag as string == "no").Select(x => x.Text)));
            // Rebuilds _queue from the panel order so the count and duplicate checks test what the
            // drag would leave behind.
            var rebuilt = queueBox.Children.OfType<Border>().Select(b => b.Tag).OfType<Track>().ToList();
            _queue.Clear(); foreach (var t in rebuilt) _queue.Add(t);
            Program.Log($"[queue-drag] 序号跟着重编={nos} 第1位变成原来第2首={_queue[0].Fingerprint == before[1]} "
                + $"条数不变={_queue.Count == before.Count} 没丢没重={_queue.Select(x => x.Fingerprint).Distinct().Count() == before.Count}");
        }
        // Empties the queue again so the reorder does not leak into later shots.
        _queue.Clear();

        // 专辑列表页的返回键
        var group = _albumsAll.FirstOrDefault(g => g.Count > 1 && !string.IsNullOrWhiteSpace(g.Name))
                    ?? _albumsAll.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.Name))
                    ?? _albumsAll.FirstOrDefault();
        if (group != null)
        {
            SelectPage("all");
            // Opens the album's track list in fixed mode, then presses back and records which page
            // _page points to. It then resets the list to the all-tracks mode with _total and
            // checks the back button is hidden.
            ShowListPage(ListMode.Fixed, group.Name, group.Count, "", group.EnsureTracks(), "album");
            WaitForLayout();
            Capture(this, Path.Combine(dir, "list-back.png"));
            bool backShown = ListBack.Visibility == Visibility.Visible;
            OnListBack(ListBack, new RoutedEventArgs());
            string backTo = _page;
            ShowListPage(ListMode.All, "全部", _total, "", null);
            bool backGone = ListBack.Visibility != Visibility.Visible;
            SelectPage("all");
            Program.Log($"[shot] 返回键 专辑页可见={backShown} 点了落到={backTo} 回对专辑墙={backTo == "albums"} "
                + $"全部页收起={backGone} 专辑「{group.Name}」{group.Count} 首");
        }

        SelectPage("artists");
        WaitForLayout();
        WaitArtistPhotos(9000);
        WaitForLayout();
        Capture(this, Path.Combine(dir, "artists.png"));
        {
            var lets = _artistAll.Where(g => !string.IsNullOrWhiteSpace(g.Name)).Select(g => LetterOf(g.Name)).ToList();
            // Same contiguity test as the album letters: adjacent changes plus one, compared with
            // the distinct count.
            int segs = lets.Zip(lets.Skip(1)).Count(p => p.First != p.Second) + 1;
            string railLetters = string.Concat(LetterRail.Children.OfType<System.Windows.Controls.TextBlock>().Select(x => x.Text));
            double pg0 = PagePlain.VerticalOffset;
            JumpToArtist(Math.Min(6, _artistAll.Count - 1));
            PagePlain.UpdateLayout();
            Program.Log($"[letters] 歌手={_artistAll.Count} 段数={segs} 桶连续={segs == lets.Distinct().Count()} "
                + $"条上字母={railLetters} 条高={LetterRail.ActualHeight:0}px 行数={LetterRail.Rows} "
                + $"每格={LetterRail.ActualHeight / Math.Max(1, LetterRail.Rows):0.0}px 靠右={LetterRail.HorizontalAlignment} "
                + $"跳前={pg0:0}px 跳后={PagePlain.VerticalOffset:0}px "
                + $"条可见={LetterRail.Visibility == Visibility.Visible}");
            // Scrolls back to the top so the artist page is clean for later visits.
            PagePlain.ScrollToVerticalOffset(0);
        }

        // Picks the first favourite on the current page, or else the first track, and marks it
        // current. Albums light up by exact name match, with a null album compared as "".
        var lit = _paged.FirstOrDefault(t => t.Favorite) ?? _paged.FirstOrDefault();
        if (lit != null)
        {
            foreach (var t in _paged) t.IsCurrent = t.Fingerprint == lit.Fingerprint;
            foreach (var g in _data.Albums) g.IsPlaying = g.Name == (lit.Album ?? "");
        }
        SelectPage("albums");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "albums-playing.png"));
        SelectPage("all");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "main-playing.png"));

        // 全部选中
        TrackList.SelectAll(); _selectAll = true;
        _view = _paged.ToList();
        SetTracksSub(null);
        WaitForLayout();
        Capture(this, Path.Combine(dir, "list-selectall.png"));
        Program.Log($"[shot] selectall: {TrackList.SelectedItems.Count} / {_paged.Count} sub={TracksSub.Text}");
        TrackList.UnselectAll(); SetTracksSub(null);

        // 文件夹页
        SelectPage("folders");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "folders.png"));

        // 抽屉详情
        if (lit != null)
        {
            OpenDetail(lit); WaitForLayout();
            Capture(this, Path.Combine(dir, "detail-meta.png"));
            // 详情跟随：换到另一首
            var neighbour = _all.LastOrDefault(x => x.Fingerprint != lit.Fingerprint);
            if (neighbour != null)
            {
                FollowDetail(neighbour); WaitForLayout();
                Capture(this, Path.Combine(dir, "detail-follow.png"));
                Program.Log($"[shot] detail follow: {lit.Title} -> {DfTitle.Text}");
            }

            // 歌词页：编辑、存盘，再还原
            ShowDetailTab(true);
            WaitForLayout();
            Capture(this, Path.Combine(dir, "detail-lyric.png"));
            // The original lyric and the edited flag are read before any edit, because the save
            // below overwrites both.
            var origText = Library.LoadLyric(lit.Fingerprint);
            bool wasEdited = Library.IsMetaEdited(lit.Fingerprint);
            OnDfEdit(null, new RoutedEventArgs());
            DfLyricEdit.Text = "[00:00.50]自检行 A\n[00:04.50]自检行 B";
            WaitForLayout();
            Capture(this, Path.Combine(dir, "detail-lyric-edit.png"));
            OnDetailSave(null, new RoutedEventArgs());                  // 存盘
            var shotLyric = Library.LoadLyric(lit.Fingerprint)?.Replace("\n", "\\n");
            Program.Log($"[shot] lyric edit saved -> {shotLyric}");
            // 自检改过的歌词和「已编辑」记号都要还原
            Library.SaveLyricText(lit.Fingerprint, origText ?? "", origText == null ? "manual" : "restored", Lrc.Parse(origText).Count > 0);
            // Restores the track's metadata from the in-memory Track and resets the edited flag to
            // its earlier state (1 or 0).
            Library.RestoreDetail(lit.Fingerprint, lit.Title, lit.Artist, lit.Album, lit.Year, lit.TrackNo, lit.Genre, lit.CoverUrl, wasEdited ? 1 : 0);
            Program.Log($"[shot] lyric restored ok={(Library.LoadLyric(lit.Fingerprint) ?? "") == (origText ?? "")}");
            CloseDetail();
        }

        // ── 投射 / 同步 / 歌单页 ──
        SelectPage("cast");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "cast.png"));
        SelectPage("sync");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "sync.png"));
        if (_playlists.Count > 0)
        {
            SelectPage($"pl:{_playlists[0].Id}");
            WaitForLayout();
            Capture(this, Path.Combine(dir, "playlist-rail.png"));
        }
        // ── 远程源：拿几首真音频写一份示例清单导入 ──
        string? remoteId = null;
        try
        {
            // Copies up to three library tracks into a temp folder; if a copy fails, the entry
            // points at the original file instead. Durations are rounded to 0.1 s, e.g. 215432 ms
            // becomes 215.4, and each url is the file's absolute file URI.
            var demo = Path.Combine(Path.GetTempPath(), "elteren-remote-demo.json");
            var dir2 = Path.Combine(Path.GetTempPath(), "elteren-shot-demo");
            Directory.CreateDirectory(dir2);
            var items = _all.Take(3).Select((t, i) =>
            {
                var p = Path.Combine(dir2, $"shot-demo-{i + 1}" + Path.GetExtension(t.Path));
                try { File.Copy(t.Path, p, true); } catch { p = t.Path; }
                return new { title = t.Title, artist = t.Artist, album = t.Album, duration = Math.Round(t.DurationMs / 1000.0, 1), url = new Uri(p).AbsoluteUri };
            }).ToArray();
            File.WriteAllText(demo, JsonSerializer.Serialize(new { name = "elteren", displayName = "示例远程源", tracks = items }));
            // Runs the import on the thread pool and blocks on it, so its continuations run on
            // pool threads instead of needing the UI thread that is waiting.
            var res = Task.Run(async () => await RemoteSource.ImportAsync(demo, null)).GetAwaiter().GetResult();
            Program.Log($"[shot] remote import: ok={res.Ok} tracks={res.Tracks}");
            if (res.Ok)
            {
                // Only a successful import records an id, and only a recorded id is removed in the
                // finally block.
                remoteId = res.SourceId;
            }
        }
        catch (Exception ex) { Program.Log("[shot] remote import failed: " + ex.Message); }
        // 清理放在 finally 里，即便读回自己炸了也摘干净
        try { LoadLibrary(); SelectPage("sources"); WaitForLayout(); Capture(this, Path.Combine(dir, remoteId == null ? "sources.png" : "sources-remote.png")); }
        finally
        {
            // Removal errors are logged, not rethrown, so the library reload and the final sources
            // shot still happen.
            if (remoteId != null) { try { Scanner.RemoveSource(remoteId); Program.Log($"[shot] remote source removed: {remoteId}"); } catch (Exception ex) { Program.Log("[shot] remote cleanup failed: " + ex.Message); } }
            LoadLibrary();
            SelectPage("sources");
            WaitForLayout();
            Capture(this, Path.Combine(dir, "sources.png"));
        }
        // 投射页起着局域网服务时的样子
        try
        {
            // Starts a server with openToLan set to false and logs a loopback URL built from the
            // port it reports and the token.
            var tok = LanServer.EnsureToken();
            _lan = new LanServer(7788, tok, openToLan: false); _lan.Start();
            _lanUrls.Clear(); _lanUrls.Add("http://127.0.0.1:" + _lan.Port + "/?t=" + tok);
            ShowCastPage(); WaitForLayout();
            Capture(this, Path.Combine(dir, "cast-lan.png"));
            Program.Log("[shot] serve = " + _lanUrls[0]);
        }
        catch (Exception ex) { Program.Log("[shot] serve failed: " + ex.Message); }
        finally { try { _lan?.Dispose(); } catch { } _lan = null; _lanUrls.Clear(); }
        // Reloads playlists from the library before the playlists shot, since the remote import
        // and reloads above may have changed them.
        _playlists = Library.Playlists();
        SelectPage("playlists");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "playlists.png"));

        // ── 最近 + 排队面板 ──
        SelectPage("recent");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "recent.png"));
        // Puts up to three tracks in the queue only for the queue shot, then clears it.
        _queue.Clear();
        foreach (var t in _all.Take(3)) _queue.Add(t);
        SelectPage("queue");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "queue.png"));
        _queue.Clear();
        SelectPage("settings");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "settings.png"));
        // ── 更新检查 ──
        _updateBlock?.BringIntoView();
        WaitForLayout();
        Capture(this, Path.Combine(dir, "settings-update.png"));
        Console.WriteLine($"[shot] 更新区 {UpdateBlockState()}");
        // ── 一键整理（设置页滚到底 + 预览窗各画一张）──
        PagePlain.ScrollToEnd();
        WaitForLayout();
        Capture(this, Path.Combine(dir, "settings-organize.png"));
        PagePlain.ScrollToHome();
        WaitForLayout();
        // Plans an organize run into a temp folder under the current layout and naming settings.
        // The preview is shown only when the plan has entries.
        var orgDemo = Path.Combine(Path.GetTempPath(), "elteren-organize-demo");
        var orgPlan = Organizer.Plan(_all, orgDemo, _organizeLayout, _organizeNaming);
        if (orgPlan.Count > 0)
        {
            // The preview opens off-screen at -20000 without activation or a taskbar entry. Layout
            // is forced at Loaded and then Render priority so it is fully drawn before
            // CaptureWindow.
            var preview = new OrganizePreviewDialog(orgDemo, _organizeLayout, _organizeNaming, orgPlan)
            { ShowActivated = false, ShowInTaskbar = false, Left = -20000, Top = -20000 };
            preview.Show();
            preview.UpdateLayout();
            Dispatcher.Invoke(() => { }, DispatcherPriority.Loaded);
            preview.UpdateLayout();
            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);     // 再泵一次布局与渲染
            preview.UpdateLayout();
            CaptureWindow(preview, Path.Combine(dir, "organize-preview.png"));
            preview.Close();
            Program.Log($"[shot] organize plan: move={orgPlan.Count(p => p.Kind == Organizer.Kind.Move)} keep={orgPlan.Count(p => p.Kind == Organizer.Kind.Keep)} conflict={orgPlan.Count(p => p.Kind == Organizer.Kind.Conflict)}");
        }
        // 皮肤
        ApplySkin("gold");
        SelectPage("all");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "skin-gold.png"));
        SelectPage("skins");
        WaitForLayout();
        Capture(this, Path.Combine(dir, "skins.png"));
        ApplySkin("paper");

        // ── 当下（进度 + 歌词）──
        SelectPage("now");
        if (_player.Current != null)
        {
            // The label and slider are set to 20 s directly so the now page shows progress without
            // waiting for playback.
            _player.Position = TimeSpan.FromSeconds(20);
            UpdatePosition(TimeSpan.FromSeconds(20));
        }
        EnsureLyricStyled();
        WaitForLayout();
        Capture(this, Path.Combine(dir, "now.png"));
        if (_player.Current != null)
        {
            // Seeks to 40% of the length, capped at 34 s, e.g. 60 s gives 24 s and 200 s gives 34
            // s.
            _player.Position = TimeSpan.FromSeconds(Math.Min(34, _player.Length.TotalSeconds * 0.4));
            UpdatePosition(_player.Position);
            EnsureLyricStyled();
            WaitForLayout();
            Capture(this, Path.Combine(dir, "now-lyric.png"));
            // 歌词时间轴微调：+0.2s 截一张，再归零
            int originOffset = _lyricOffsetMs;
            ShiftLyric(200); WaitForLayout();
            Capture(this, Path.Combine(dir, "now-offset.png"));
            // Shifts back by the difference instead of a fixed -200, e.g. origin 0 and 200 after
            // the shift gives -200, returning to the start value.
            ShiftLyric(originOffset - _lyricOffsetMs);
            WaitForLayout();
            Program.Log($"[shot] lyric offset restored to {_lyricOffsetMs}ms");
        }

        // 迷你
        var mini = new MiniWindow(this) { ShowActivated = false, ShowInTaskbar = false, Left = -20000, Top = -20000 };
        mini.Show();
        mini.Refresh();
        mini.UpdateLayout();
        Capture(mini, Path.Combine(dir, "mini.png"));
        Program.Log($"[forms] 卡片右键项={((Border)mini.Content).ContextMenu?.Items.Count ?? 0} " +
            $"卡片置顶初值={((System.Windows.Controls.MenuItem)mini.FindName("PinMenu"))?.IsChecked} " +
            $"卡片角上键数={((StackPanel)mini.FindName("CornerBox"))?.Children.Count ?? -1} " +
            $"隐式滚动条样式={FindResource(typeof(ScrollBar)) is Style} " +
            $"卡片两行歌词={mini.FindName("LineText") is TextBlock && mini.FindName("NextText") is TextBlock} " +
            $"下一句是灰的={((TextBlock)mini.FindName("NextText"))?.Foreground == (Brush)FindResource("Ink45Brush")} " +
            $"卡片命中带={((FrameworkElement)mini.FindName("BarHit"))?.ActualWidth ?? -1:0}×{((FrameworkElement)mini.FindName("BarHit"))?.ActualHeight ?? -1:0}px " +
            $"角上键数={((StackPanel)mini.FindName("CornerBox"))?.Children.Count ?? -1}");
        mini.Close();

        // 胶囊
        var cap = new CapsuleWindow(this) { ShowActivated = false, ShowInTaskbar = false, Left = -20000, Top = -20000 };
        cap.Show();
        cap.Refresh();
        cap.UpdateLayout();
        Capture(cap, Path.Combine(dir, "capsule.png"));
        Program.Log($"[forms] 胶囊右键项={((Border)cap.Content).ContextMenu?.Items.Count ?? 0} " +
                    $"胶囊置顶初值={((System.Windows.Controls.MenuItem)cap.FindName("PinItem"))?.IsChecked} " +
                    $"Topmost={cap.Topmost} " +
            $"音量带判定 中心=" +
            $"{InVolumeBand(new Point(VolumeSlider.ActualWidth / 2, 0))} " +
            $"偏上25={InVolumeBand(new Point(0, -25))} 偏右25=" +
            $"{InVolumeBand(new Point(VolumeSlider.ActualWidth + 25, 0))} " +
            $"远处={InVolumeBand(new Point(-400, -400))} " +
            $"胶囊命中带={((FrameworkElement)cap.FindName("BarHit"))?.ActualWidth ?? -1:0}×{((FrameworkElement)cap.FindName("BarHit"))?.ActualHeight ?? -1:0}px");
        cap.Close();

        // 桌面歌词
        var lrc = new DesktopLyric { ShowActivated = false, ShowInTaskbar = false, Left = -20000, Top = -20000 };
        lrc.SetLine("来迟 · 终究还是来的太迟");
        lrc.Show();
        lrc.UpdateLayout();
        Capture(lrc, Path.Combine(dir, "desk-lyric.png"));
        Program.Log($"[desklyric] 底板透明={lrc.Shell.Background == null} 边框厚={lrc.Shell.BorderThickness.Left} " +
            $"置顶项={lrc.PinItem != null} 默认勾选={lrc.PinItem?.IsChecked} 置顶中={lrc.Topmost}");
        // Unchecks the pin and calls the toggle handler directly. wasTop captures Topmost right
        // afterwards, and it is logged at the very end.
        lrc.PinItem!.IsChecked = false; lrc.OnTogglePin(lrc.PinItem, new RoutedEventArgs());   // 取消置顶后别残留
        bool wasTop = lrc.Topmost;

        // 换色换字号
        lrc.ApplyStyle("#7FA08C", 26);
        lrc.UpdateLayout();
        var lineBrush = (SolidColorBrush)lrc.Line.Foreground;
        Program.Log($"[desklyric] 字色改对={lineBrush.Color == Color.FromRgb(127, 160, 140)} " +
            $"字号改对={lrc.Line.FontSize == 26} 特大也装得下={26 < lrc.ActualHeight} 窗高没动={lrc.Height == 72}");
        // 右键菜单
        var lrcMenu = lrc.ContextMenu;
        // Keeps only menu items with a non-empty header, and treats a missing menu as an empty
        // list.
        string lrcMenuTxt = string.Join("/", lrcMenu?.Items.OfType<MenuItem>().Select(i => i.Header?.ToString()).Where(x => !string.IsNullOrEmpty(x)) ?? Array.Empty<string>());
        bool hasCloseItem = lrcMenuTxt.Contains("关闭游山", StringComparison.Ordinal);
        Program.Log($"[desklyric] 歌词菜单={lrcMenuTxt} 有关闭项={hasCloseItem}");

        // 快捷键：有输入焦点或按钮上时空格让路
        string spaceKey = KeyAction(Key.Space, false, false, false, true);
        string spaceInBox = KeyAction(Key.Space, false, true, false, true);   // 输入框里：空格打字
        string spaceInBtn = KeyAction(Key.Space, false, false, true, true);   // 按钮上：空格归按钮
        string keyLeft = KeyAction(Key.Left, false, false, false, true), ctrlLeft = KeyAction(Key.Left, true, false, false, true), ctrlRight = KeyAction(Key.Right, true, false, false, true);
        string keyRight = KeyAction(Key.Right, false, false, false, false);  // 没歌时不动
        string rightNoTrack = string.IsNullOrEmpty(keyRight) ? "不动" : "动了";
        Program.Log($"[keys] 空格={spaceKey} 输入框里空格不抢={string.IsNullOrEmpty(spaceInBox)} 按钮上空格不抢={string.IsNullOrEmpty(spaceInBtn)} " +
                    $"左={keyLeft} Ctrl左={ctrlLeft} Ctrl右={ctrlRight} 没歌时右={rightNoTrack}");
        lrc.Close();

        // 字色/字号存盘后重开读回
        DesktopLyric.Save("#B05C3F", 34);
        var lrc2 = new DesktopLyric { ShowActivated = false, ShowInTaskbar = false, Left = -20000, Top = -20000 };
        var reBrush = (SolidColorBrush)lrc2.Line.Foreground;
        Program.Log($"[desklyric] 重开读回色={reBrush.Color == Color.FromRgb(176, 92, 63)} " +
                    $"读回字号={lrc2.Line.FontSize:0} 默认色=#E7DFCB 默认字号=20 " +
                    $"色板={DesktopLyric.Palette.Length} 色 · 字号={DesktopLyric.Steps.Length} 档");
        lrc2.Close();

        // 还原为默认
        Library.SetSetting("lyricColor", "");
        Library.SetSetting("lyricSize", "");
        Program.Log($"[desklyric] 取消置顶后 Topmost={wasTop}");
    }

    /// <summary>--modes：播放模式按钮点一圈，每一档记下模式和按钮上的字形，看能不能转回起点。</summary>
    public string ModeCheck()
    {
        // Clicks the mode button four times and records mode plus glyph at each step. It passes
        // only if the four steps are all different and the fourth click lands back on the starting
        // mode.
        var start = Mode;
        var steps = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            OnMode(ModeButton, new RoutedEventArgs());
            steps.Add($"{Mode}{ModeGlyph.Text}");
        }
        return $"[modes] 起点={start} 点一圈={string.Join(" → ", steps)} 转回起点={Mode == start} "
            + $"四档不重样={steps.Distinct().Count() == 4} 提示={ModeButton.ToolTip}";
    }

    /// <summary>
    /// --queuecheck：队列存盘再读回（顺序和重复的都在），读回时库里没有的那首被丢掉并写回，
    /// 从队列摘一首会连它的重复一起摘。跑完把原来的队列放回去。
    /// </summary>
    public void RunQueueCheck()
    {
        // Uses up to three tracks and needs at least two, because the list built from them adds a
        // repeat of the first.
        var picks = _all.Take(3).ToList();
        if (picks.Count < 2)
        {
            Console.WriteLine("[queuecheck] 曲库不到两首，没法查");
            return;
        }
        // Copies the live queue so it can be put back and flushed at the end.
        var kept = _queue.ToList();
        // For three picks A, B, C this is A, B, C, A, so the round trip must also keep order and
        // the duplicate.
        var want = picks.Select(t => t.Fingerprint).Append(picks[0].Fingerprint).ToList();
        _queue.Clear();
        foreach (var fp in want) _queue.Add(picks.First(t => t.Fingerprint == fp));
        FlushQueue();
        _queue.Clear();
        RestoreQueue();
        bool roundTrip = _queue.Select(t => t.Fingerprint).SequenceEqual(want);

        // A fingerprint the library doesn't hold is dropped on restore, and the shorter queue is
        // written back.
        Library.SetSetting("queue", JsonSerializer.Serialize(want.Append("queuecheck-missing")));
        _queue.Clear();
        RestoreQueue();
        bool dropped = _queue.Count == want.Count
            && !(Library.GetSetting("queue") ?? "").Contains("queuecheck-missing", StringComparison.Ordinal);

        // Dropping A from A, B, C, A must leave B, C, that is want.Count - 2. With only two picks,
        // A, B, A must leave B.
        DropFromQueue(picks[0].Fingerprint);
        bool removedAll = _queue.Count == want.Count - 2 && _queue.All(t => t.Fingerprint != picks[0].Fingerprint);

        _queue.Clear();
        foreach (var t in kept) _queue.Add(t);
        FlushQueue();
        Console.WriteLine($"[queuecheck] 存了再读回={roundTrip} 库里没有的丢掉并写回={dropped} "
            + $"摘一首连重复一起摘={removedAll} 原队列放回={_queue.Count == kept.Count}（{kept.Count} 首）");
    }

    /// <summary>
    /// --brandcheck：拿列表第一首搜在线候选、套用最像的一条，再把整个窗口和抽屉上看得见的字收一遍，
    /// 查有没有露出资料来源的牌子名。歌曲自己资料里本来就带的词不算。会真写库，只在库副本上跑。
    /// </summary>
    public async Task<string> BrandCheckAsync()
    {
        // Takes the first track on the current page, or else the first in the library, and returns
        // early when there is none or the search fails or finds nothing.
        var t = _paged.FirstOrDefault() ?? _all.FirstOrDefault();
        if (t is null) return "[brand] 库里没有歌，没法查";
        OpenDetail(t);
        List<Candidate> hits;
        try { hits = await Online.SearchAsync(t); }
        catch (Exception ex) { return "[brand] 搜候选失败：" + ex.Message; }
        if (hits.Count == 0) return $"[brand] 「{t.Title}」没搜到候选，没法查";
        _detailCandidates = hits;
        var c = hits[0];
        // Applies the top candidate and waits for layout, so the snapshot reads the texts that are
        // actually shown.
        await ApplyCandidateAsync(t, c);
        WaitForLayout();
        // Planted holds the track's and the candidate's own fields, so brand words that already
        // occur there are skipped.
        var snap = new TextSnapshot
        {
            Planted = string.Join(" ", t.Title, t.Artist, t.Album, t.Genre, t.Path, c.Title, c.Artist, c.Album, c.Genre),
        };
        snap.Capture("窗口", this);
        snap.Capture("抽屉", Drawer);
        // Lists each brand word, not in Planted, that shows in the window or drawer area, as
        // "area:word".
        var leaks = BrandWords
            .Where(w => !snap.IsPlanted(w))
            .SelectMany(w => snap.Areas.Where(a => snap.Shows(a.Where, w)).Select(a => $"{a.Where}:{w}"))
            .ToList();
        // Also lists the distinct source badges of all candidates, for comparison with any leaks.
        return $"[brand] 套用「{c.Title}」 候选 {hits.Count} 条 · 来源码 {string.Join("/", hits.Select(h => h.Badge).Distinct())} "
            + $"露出牌子名={(leaks.Count == 0 ? "无" : string.Join("，", leaks))}";
    }
}
