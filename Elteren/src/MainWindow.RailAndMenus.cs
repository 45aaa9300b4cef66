/*
 * Builds the right-click menus for albums and tracks, the left rail of fixed pages and playlists,
 * the playlist picker flow, removal of tracks from the library, and PNG snapshots of a window.
 * Menu actions change the queue, favorites or playlists. Playlist changes go through Library,
 * after which the code re-reads _playlists and rebuilds the rail so that the selected rail item
 * and the shown page match again. RebuildRail raises _railSync while it clears, refills and
 * reselects the rail, and lowers it before each SelectPage call.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;

namespace Elteren;

public sealed partial class MainWindow : Window
{
    // —— 布局就绪后才截图 ——
    // 为什么：oncreated 里窗口宽高还没算出来，光 UpdateLayout 会按 0 宽排版、结果不准。
    // 在调度器上跑一遍更高优先级的事，等宽高稳定下来，再回到布局完成之后截。
    private void WaitForLayout()
    {
        UpdateLayout();
        // The empty delegate is queued at Render priority, and Invoke blocks until it has run.
        // Work already queued at that priority or higher therefore runs first, and the second
        // UpdateLayout measures against the sizes that work produced.
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        UpdateLayout();
    }

    /// <summary>
    /// Renders the window's content element, or the window itself when the content is not a
    /// FrameworkElement, at its current laid-out size and 96 DPI, and writes the result as a PNG.
    /// Any failure, including a file write error, is logged and not rethrown.
    /// </summary>
    private static void Capture(Window w, string path)
    {
        try
        {
            var root = (w.Content as FrameworkElement) ?? w;
            root.UpdateLayout();
            // Rounding plus the floor of 1 keeps the bitmap size positive even before layout has
            // run. For example, an ActualWidth of 799.6 gives 800, and 0 gives 1.
            int width = Math.Max(1, (int)Math.Round(root.ActualWidth));
            int height = Math.Max(1, (int)Math.Round(root.ActualHeight));

            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
            Program.Log($"[shot] ok {Path.GetFileName(path)} {width}x{height}");
        }
        catch (Exception ex)
        {
            Program.Log($"[shot] FAIL {Path.GetFileName(path)}: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike Capture, this uses the window's outer size and forces the content to measure and
    /// arrange at that size before rendering. It has no try/catch, so encoding or file errors reach
    /// the caller.
    /// </summary>
    private static void CaptureWindow(Window w, string path)
    {
        var content = (w.Content as FrameworkElement) ?? w;
        int width = Math.Max(1, (int)Math.Round(w.ActualWidth));
        int height = Math.Max(1, (int)Math.Round(w.ActualHeight));
        // A window that has not been sized yet reports about 0, so the content's own size is used
        // instead.
        if (height <= 1 || width <= 1)
        {
            width = Math.Max(1, (int)Math.Round(content.ActualWidth));
            height = Math.Max(1, (int)Math.Round(content.ActualHeight));
        }
        content.Measure(new Size(width, height));
        content.Arrange(new Rect(0, 0, width, height));
        content.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private void OnAlbumRightClick(object sender, MouseButtonEventArgs e)
    {
        // The album comes from the clicked element's Tag, and any other sender is ignored. Marking
        // the event handled stops it from routing further once this menu is open.
        if (sender is not FrameworkElement host || host.Tag is not AlbumGroup album) return;
        var menu = BuildAlbumMenu(album);
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private ContextMenu BuildAlbumMenu(AlbumGroup album)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "专辑 · " + album.DisplayName, IsEnabled = false });

        // The track list is fetched once when the menu is built, and every handler below closes
        // over that same list.
        var tracks = album.EnsureTracks();
        var play = new MenuItem { Header = "播放整张" };
        play.Click += (_, _) =>
        {
            // Tracks with no number sort last through int.MaxValue, then by title in the current
            // culture. For example, numbers 2, none and 1 play in the order 1, 2, none.
            var ordered = tracks.OrderBy(x => x.TrackNo ?? int.MaxValue).ThenBy(x => x.Title, StringComparer.CurrentCulture).ToList();
            if (ordered.Count == 0) return;
            _queue.Clear();
            // The queue is replaced: the first track is played directly and the remaining tracks
            // wait in the queue in album order.
            foreach (var t in ordered.Skip(1)) _queue.Add(t);
            SelectPage("all");
            SelectRail("all");
            ShowListPage(ListMode.Fixed, album.DisplayName, ordered.Count, "", ordered, "");
            PlayTrack(ordered[0]);
        };
        menu.Items.Add(play);

        var addQ = new MenuItem { Header = "加入队列" };
        addQ.Click += (_, _) =>
        {
            // Tracks already queued or currently playing are skipped, so adding the same album
            // twice adds nothing the second time.
            var inQueue = _queue.Select(x => x.Fingerprint).ToHashSet(StringComparer.Ordinal)
                .Union(_player.Current != null ? new[] { _player.Current.Fingerprint } : Array.Empty<string>());
            var fresh = tracks.Where(t => !inQueue.Contains(t.Fingerprint)).ToList();
            foreach (var t in fresh) _queue.Add(t);
            Toast(fresh.Count == 0 ? "已经在队列里了" : $"已加入队列 {fresh.Count} 首：{album.DisplayName}");
        };
        menu.Items.Add(addQ);

        var addPl = new MenuItem { Header = "加入歌单…" };
        addPl.Click += (_, _) => ShowPlaylistPicker(tracks.Select(t => t.Fingerprint).ToList());
        menu.Items.Add(addPl);

        // The toggle direction is fixed when the menu is built. If every track is a favorite, the
        // click clears them all, and otherwise it sets them all. An empty album counts as
        // all-favorite, so its click changes nothing.
        var allFaved = tracks.All(t => t.Favorite);
        var fav = new MenuItem { Header = allFaved ? "取消收藏" : "收藏" };
        fav.Click += (_, _) =>
        {
            foreach (var t in tracks) SetFavorite(t, !allFaved);
            Toast(allFaved ? "已取消收藏整张" : $"已收藏整张（{tracks.Count} 首）");
        };
        menu.Items.Add(fav);
        return menu;
    }

    private ContextMenu BuildTrackMenu(Track t)
    {
        var menu = new ContextMenu();

        // 有多选就对所有选中的生效，否则就这一首
        var batch = SelectedOrDefault(t);
        // Only the batch-aware items below show the count suffix. Detail, enrich, lyric and
        // open-location act on the clicked track alone.
        var many = batch.Count > 1;
        var suffix = many ? $"（{batch.Count} 首）" : "";

        var detail = new MenuItem { Header = "查看详情" };
        detail.Click += (_, _) => OpenDetail(t);
        menu.Items.Add(detail);
        var enrich = new MenuItem { Header = "在线补资料…" };
        enrich.Click += (_, _) => EnrichTrack(t);
        menu.Items.Add(enrich);
        var lyric = new MenuItem { Header = "在线下歌词" };
        lyric.Click += (_, _) => DownloadLyric(t);
        menu.Items.Add(lyric);
        var next = new MenuItem { Header = "下一首播放" + suffix };
        // The batch is inserted back to front. So if Enqueue with true places each track ahead of
        // the queue, the batch ends up playing in its original order.
        next.Click += (_, _) => { for (int i = batch.Count - 1; i >= 0; i--) Enqueue(batch[i], true); Toast(many ? $"接下来 {batch.Count} 首" : "下一首：" + t.Title); };
        menu.Items.Add(next);

        var queue = new MenuItem { Header = "加入队列" + suffix };
        queue.Click += (_, _) => { foreach (var x in batch) Enqueue(x, false); Toast(many ? $"已加入队列 {batch.Count} 首" : "已加入队列：" + t.Title); };
        menu.Items.Add(queue);

        var pl = new MenuItem { Header = "加入歌单…" + suffix };
        pl.Click += (_, _) => ShowPlaylistPicker(batch.Select(x => x.Fingerprint).ToList());
        menu.Items.Add(pl);

        var allFaved = batch.All(x => x.Favorite);
        var fav = new MenuItem { Header = (allFaved ? "取消收藏" : "收藏") + suffix };
        fav.Click += (_, _) =>
        {
            foreach (var x in batch) SetFavorite(x, !allFaved);
            Toast(allFaved ? "已取消收藏" : (many ? $"已收藏 {batch.Count} 首" : "已收藏"));
        };
        menu.Items.Add(fav);

        // 在歌单里：多一条"从歌单移除"（不碰曲目和文件）
        if (_viewPlaylist is { } lp)
        {
            var rmPl = new MenuItem { Header = "从歌单「" + lp.Name + "」移除" + suffix };
            rmPl.Click += (_, _) =>
            {
                // Each track is removed from the playlist one by one, then playlists are re-read
                // and the rail is rebuilt with the same playlist kept selected.
                foreach (var x in batch) Library.RemoveFromPlaylist(lp.Id, x.Fingerprint);
                _playlists = Library.Playlists();
                RebuildRail(null, lp.Id);
                Toast("已从歌单移除 · 曲目和文件都不动");
            };
            menu.Items.Add(rmPl);
        }

        menu.Items.Add(new Separator());

        // 从库里移除——只删记录，绝不碰磁盘上的文件
        var rm = new MenuItem { Header = "从库里移除" + suffix };
        var rmNote = new MenuItem { Header = "只删记录，文件不动", IsEnabled = false };
        rm.Click += (_, _) =>
        {
            // With quiet set, no confirmation is asked and no reload happens per track, so the
            // library is reloaded and the rail rebuilt once for the whole batch.
            foreach (var x in batch) RemoveFromLibrary(x, quiet: true);
            LoadLibrary();
            RebuildRail(_page);
            Toast(many ? $"已从库里移除 {batch.Count} 首 · 文件还在磁盘上" : "已从库里移除 · 文件还在磁盘上");
        };
        menu.Items.Add(rm);
        menu.Items.Add(rmNote);

        menu.Items.Add(new Separator());
        var open = new MenuItem { Header = "打开文件位置" };
        open.Click += (_, _) =>
        {
            // The /select switch makes Explorer open the folder with the file highlighted. The
            // path is quoted so spaces survive, and a failed launch is silently ignored.
            try { Process.Start("explorer.exe", "/select,\"" + t.Path + "\""); } catch { }
        };
        menu.Items.Add(open);
        return menu;
    }

    private void RemoveFromLibrary(Track t, bool quiet = false)
    {
        // Confirmation is asked only in the single-track, non-quiet case. A refused confirmation
        // or a failed RemoveTrack leaves the detail view, player and queue untouched.
        if (!quiet && !Ui.Confirm(this,
                "从库里移除「" + t.Title + "」？\n\n" +
                "只删库里的记录，磁盘上的文件不动。",
                "从库里移除"))
            return;
        if (!Library.RemoveTrack(t.Fingerprint))
        {
            if (!quiet) Toast("移除失败，详见日志");
            return;
        }
        // The quiet path does the same cleanup but returns before reloading, leaving the reload to
        // the batch caller.
        if (quiet)
        {
            // The detail view is closed, playback stopped and the queue entry dropped only when
            // each one refers to the removed fingerprint.
            if (_detail?.Fingerprint == t.Fingerprint) CloseDetail();
            if (_player.Current?.Fingerprint == t.Fingerprint) _player.Stop();
            DropFromQueue(t.Fingerprint);
            return;
        }
        if (_detail?.Fingerprint == t.Fingerprint) CloseDetail();
        if (_player.Current?.Fingerprint == t.Fingerprint) _player.Stop();
        DropFromQueue(t.Fingerprint);

        LoadLibrary();
        RebuildRail(_page);
        Toast("已从库里移除 · 文件还在磁盘上");
    }

    // —— 歌单选择 ——

    private void ShowPlaylistPicker(List<string> fingerprints)
    {
        // Playlists are re-read first so the dialog lists current names and the default name count
        // below is current.
        _playlists = Library.Playlists();
        var dlg = new PlaylistPickerDialog(_playlists, _total) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Chosen == null) return;
        long picked = dlg.Chosen.Value;
        // A chosen id of 0 means "new playlist": a name is asked for and the playlist is created
        // before any tracks are added. Cancelling or entering a blank name adds nothing.
        if (picked == 0)
        {
            // The default name numbers one past the current count, so with 3 playlists the
            // suggestion ends in 4.
            var name = Prompt("新建歌单", "给这张歌单起个名字", $"新歌单 {_playlists.Count + 1}");
            if (string.IsNullOrWhiteSpace(name)) return;
            picked = Library.CreatePlaylist(name.Trim());
            _playlists = Library.Playlists();
        }
        foreach (var fp in fingerprints) Library.AddToPlaylist(picked, fp);
        // Re-read after adding so the rail rebuilds from the updated list. The toast falls back to
        // a generic word if the id is no longer found.
        _playlists = Library.Playlists();
        RebuildRail(null, picked);
        var which = _playlists.FirstOrDefault(p => p.Id == picked)?.Name ?? "歌单";
        Toast($"已加入「{which}」{fingerprints.Count} 首");
    }

    // —— 左侧栏 ——

    private void RebuildRail(string? keepTag = null, long? keepPlaylist = null)
    {
        _railSync = true;
        Rail.Items.Clear();

        AddRailItem("正在播放", "now");
        AddRailGap();
        AddRailItem("全部", "all");
        AddRailItem("专辑", "albums");
        AddRailItem("歌手", "artists");
        AddRailItem("文件夹", "folders");
        AddRailGap();
        AddRailItem("最近", "recent");
        AddRailItem("队列", "queue");
        AddRailGap();
        Rail.Items.Add(RailSection("歌单"));
        foreach (var list in _playlists) Rail.Items.Add(RailPlaylist(list));
        if (_playlists.Count == 0) Rail.Items.Add(RailNote("还没有歌单 · 右键歌曲可以「加入歌单」"));
        AddRailGap();
        AddRailItem("多端", "cast");
        AddRailItem("多台同播", "sync");
        AddRailGap();
        AddRailItem("设置", "settings");
        AddRailItem("媒体来源", "sources");
        AddRailItem("皮肤", "skins");

        _railSync = false;

        // A kept playlist takes precedence over keepTag. If its "pl:" row is no longer present,
        // for example after it was deleted, control falls through to keepTag.
        if (keepPlaylist is { } id)
        {
            var item = Rail.Items.OfType<ListBoxItem>().FirstOrDefault(i => (i.Tag as string) == "pl:" + id);
            if (item != null)
            {
                // The selection is set with _railSync raised, and SelectPage is then called
                // directly to show the playlist page.
                _railSync = true;
                Rail.SelectedItem = item;
                _railSync = false;
                SelectPage("pl:" + id);
                return;
            }
        }
        if (keepTag != null) { SelectRail(keepTag); SelectPage(keepTag); }
    }

    private void AddRailItem(string text, string tag)
    {
        Rail.Items.Add(new ListBoxItem { Content = text, Tag = tag });
    }

    /// <summary>
    /// A 14-pixel spacer row that cannot take focus or clicks, so it can never be selected.
    /// </summary>
    private void AddRailGap()
    {
        Rail.Items.Add(new ListBoxItem
        {
            Content = new Border { Height = 14 },
            Tag = "!",
            Focusable = false,
            IsHitTestVisible = false,
            Padding = new Thickness(0)
        });
    }

    private UIElement RailSection(string title)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = title, FontSize = 11.5, Margin = new Thickness(0, 6, 0, 2),
            Foreground = (Brush)FindResource("Ink45Brush"), VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var plus = new Button
        {
            Content = "＋", FontSize = 12, Width = 22, Height = 22, Padding = new Thickness(0), MinWidth = 0,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = (Brush)FindResource("Ink45Brush"), Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "新建歌单"
        };
        plus.Click += (_, _) => CreatePlaylist();
        Grid.SetColumn(plus, 1);
        grid.Children.Add(plus);

        // The row is not focusable but stays hit-testable, so its plus button can still be
        // clicked.
        return new ListBoxItem { Content = grid, Tag = "!", Focusable = false };
    }

    private UIElement RailNote(string text)
    {
        return new ListBoxItem
        {
            Content = new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Ink25Brush") },
            Tag = "!", Focusable = false
        };
    }

    /// <summary>
    /// The row's Tag "pl:" plus the id is the key RebuildRail looks up to reselect the playlist.
    /// </summary>
    private UIElement RailPlaylist(Library.PlaylistInfo list)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock { Text = list.Name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var rename = new Button
        {
            Content = "✎", FontSize = 11, Width = 20, Height = 20, Padding = new Thickness(0), MinWidth = 0,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = (Brush)FindResource("Ink45Brush"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "重命名"
        };
        rename.Click += (_, _) =>
        {
            var n = Prompt("重命名歌单", "新名字", list.Name);
            // A blank name or a name unchanged after trimming is ignored, so no rename call or
            // rebuild happens.
            if (string.IsNullOrWhiteSpace(n) || n.Trim() == list.Name) return;
            Library.RenamePlaylist(list.Id, n.Trim());
            _playlists = Library.Playlists();
            RebuildRail(null, list.Id);
            Toast("歌单已改名");
        };
        tools.Children.Add(rename);
        var del = new Button
        {
            Content = "✕", FontSize = 11, Width = 20, Height = 20, Margin = new Thickness(2, 0, 0, 0), Padding = new Thickness(0), MinWidth = 0,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = (Brush)FindResource("Ink45Brush"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "删除"
        };
        del.Click += (_, _) =>
        {
            // After deletion, playlists are re-read and the rail is rebuilt with the tag
            // "playlists" passed as keepTag.
            DeletePlaylist(list);
            _playlists = Library.Playlists();
            RebuildRail("playlists");
        };
        tools.Children.Add(del);
        Grid.SetColumn(tools, 1);
        grid.Children.Add(tools);

        return new ListBoxItem { Content = grid, Tag = "pl:" + list.Id };
    }

    // —— 全局效果 ——
    private void RefreshPlayingMarks()
    {
        var current = _player.Current;
        var cur = current?.Fingerprint;
        // Only tracks in _paged get their flag updated, so rows outside that collection keep
        // whatever flag they had before.
        foreach (var t in _paged) t.IsCurrent = cur != null && t.Fingerprint == cur;
        // 专辑徽标：把别的专辑的关掉
        var album = current?.Album ?? "";
        // Albums are matched by name alone. With nothing playing every album is cleared, and a
        // playing track with no album name marks any album whose name is empty.
        foreach (var a in _data.Albums) a.IsPlaying = cur != null && a.Name == album;
    }

    // —— 多端 ——
    private void ShowCastPage()
    {
        // Stacks the LAN address block, a gap and the connected-device list, then shows them as a
        // plain page titled for casting.
        var panel = new StackPanel();

        // 局域网地址
        panel.Children.Add(BuildLanBlock());
        panel.Children.Add(PlainGap());

        panel.Children.Add(BuildDeviceList("已接入的端", "手机或平板打开上面的地址就会出现在这里（现在按浏览器特征认机型）。以后出了 APP，它会自己报名字和类型。", false));
        ShowPlain("多端", "让手机、平板听这个库", panel);
    }
}
