/*
 * Manages playlists and the play queue for the main window. Playlist commands go through Library
 * to create, delete, read and fill playlists, reload the cached _playlists, and then rebuild the
 * rail or open a fixed list page. The queue is saved as a JSON array of track fingerprints under
 * the "queue" setting. RememberQueue delays each save with one shared timer, and RestoreQueue
 * reads the array back while _queueLoading suppresses saves. Queue edits redraw the page with
 * SelectPage("queue"), and BuildQueue makes new controls on every call. Drag sorting moves the row
 * Borders inside the panel first and writes the new order to _queue only when the mouse is
 * released.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Elteren;

public sealed partial class MainWindow : Window
{
    // 正打开着的歌单（只在 "pl:" 页上有值）
    Library.PlaylistInfo? _viewPlaylist;
    // 队列：读回中不记盘；存盘防抖；当前屏上的队列面板；拖动排序中的那行
    bool _queueLoading;
    /// <summary>
    /// Created on first use by RememberQueue and reused after that, so all pending saves share one
    /// timer.
    /// </summary>
    DispatcherTimer? _queueSave;
    /// <summary>
    /// Set to the newest panel each time BuildQueue runs.
    /// </summary>
    StackPanel? _queuePanel;
    /// <summary>
    /// Non-null only between a mouse-down that starts a drag and the matching mouse-up. Because it
    /// is a single field, one queue drag at a time is tracked across all rows.
    /// </summary>
    Border? _queueDragRow;
    /// <summary>
    /// Becomes true once the pointer has moved at least 6 px from where the press started. A press
    /// without that movement is treated as a plain click and leaves the queue alone.
    /// </summary>
    bool _queueDragMoved;
    /// <summary>
    /// Measured in the host panel's coordinates, the same space that QueueRowAtY uses.
    /// </summary>
    double _queueDragStartY;

    void CreatePlaylist()
    {
        // The suggested name counts up from the current number of playlists. With 2 playlists, the
        // suggestion is "新歌单 3".
        var name = Prompt("新建歌单", "给这张歌单起个名字", $"新歌单 {_playlists.Count + 1}");
        // A cancelled prompt or a blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name))
            return;
        var id = Library.CreatePlaylist(name.Trim());
        _playlists = Library.Playlists();
        // The rail is rebuilt with the id returned for the new playlist.
        RebuildRail(null, id);
    }

    void DeletePlaylist(Library.PlaylistInfo list)
    {
        if (MessageBox.Show($"删除歌单「{list.Name}」？\n\n只删这张单子，歌和文件都不动。",
            "删除歌单", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        Library.DeletePlaylist(list.Id);
        _playlists = Library.Playlists();
        // If the deleted playlist was the one on screen, the reference to it is dropped so nothing
        // points at a removed list. The rail then goes back to "all".
        if (_viewPlaylist?.Id == list.Id)
            _viewPlaylist = null;
        RebuildRail("all");
    }
    void RememberQueue()
    {
        // True only while RestoreQueue is re-adding saved tracks, so reading the queue back does
        // not schedule a save of that same queue.
        if (_queueLoading)
            return;

        _queueSave ??= BuildQueueSaveTimer();
        // Stop and then Start restarts the 600 ms countdown. Calls at 0 ms and 300 ms lead to a
        // single save at about 900 ms.
        _queueSave.Stop();
        _queueSave.Start();
    }

    DispatcherTimer BuildQueueSaveTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        t.Tick += (_, _) =>
        {
            // The timer stops itself, so each burst of changes produces exactly one write until
            // RememberQueue starts it again.
            t.Stop();
            FlushQueue();
        };
        return t;
    }

    void FlushQueue()
    {
        try
        {
            // Only fingerprints are stored, and order and duplicates are kept. RestoreQueue turns
            // them back into tracks through the library.
            var fps = _queue.Select(x => x.Fingerprint).ToList();
            Library.SetSetting("queue", System.Text.Json.JsonSerializer.Serialize(fps));
        }
        catch (Exception e)
        {
            // A failed save is logged and swallowed, so the caller or timer tick never sees the
            // exception.
            Program.Log("[queue-save] " + e.Message);
        }
    }

    void DropFromQueue(string fingerprint)
    {
        // The loop runs from the end so RemoveAt does not shift items that are still to be
        // checked. Every copy of the fingerprint is removed: [a, b, a] without a becomes [b].
        for (var i = _queue.Count - 1; i >= 0; i--)
        {
            if (_queue[i].Fingerprint == fingerprint)
                _queue.RemoveAt(i);
        }
    }

    /// <summary>把上回退出时的队列捡起来。播放队列不该因为退出就消失。</summary>
    void RestoreQueue()
    {
        var raw = Library.GetSetting("queue");
        if (string.IsNullOrWhiteSpace(raw))
            return;

        List<string> fps;
        try
        {
            fps = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
        }
        catch (Exception e)
        {
            Program.Log("[queue-load] " + e.Message);
            return;
        }
        // A null result, such as the JSON literal null, or an empty array leaves the queue
        // unchanged.
        if (fps == null || fps.Count == 0)
            return;

        // 一次查表，不是一首一次：这个文件夹几千首的时候这里不能慢
        var byFp = Library.TracksByFingerprint(fps)
            .GroupBy(x => x.Fingerprint)
            .ToDictionary(g => g.Key, g => g.First());

        _queueLoading = true;
        // The loop walks the saved list rather than the lookup, so the saved order and any
        // repeated entries are rebuilt as they were. Fingerprints with no matching track are
        // skipped.
        foreach (var fp in fps)
        {
            if (byFp.TryGetValue(fp, out var t))
                _queue.Add(t);
        }
        _queueLoading = false;

        // 丢掉了几首（文件被移走、音轨被删）就把新队列写回去，不然下次还会少
        if (_queue.Count != fps.Count)
            FlushQueue();

        if (_queue.Count > 0)
            BarMeta.Text = $"队列接上次的 {_queue.Count} 首";
    }

    void Enqueue(Track track, bool toFront = false)
    {
        // toFront puts the track at position 0, ahead of everything already queued.
        if (toFront)
            _queue.Insert(0, track);
        else
            _queue.Add(track);
        // 队列页开着就刷新，别让人觉得没加上
        if (Rail.SelectedItem is ListBoxItem pick && pick.Tag as string == "queue")
            SelectPage("queue");
    }

    void ShowQueue()
    {
        // The subtitle is "空着" for an empty queue and otherwise shows the count.
        ShowPlain("播放队列", _queue.Count == 0 ? "空着" : $"{_queue.Count} 首待播", BuildQueue());
    }

    UIElement BuildQueue()
    {
        var panel = new StackPanel();
        _queuePanel = panel;

        var menu = new ContextMenu();
        // Whether the item is enabled is fixed when the menu is built, so it reflects the queue
        // size at that moment.
        var clear = new MenuItem { Header = "全部清空", IsEnabled = _queue.Count > 0 };
        clear.Click += (_, _) =>
        {
            // The count is read before Clear so the toast can report how many tracks were removed.
            var n = _queue.Count;
            _queue.Clear();
            SelectPage("queue");      // 队列页打开着就当场刷成空的
            Toast($"队列已清空（{n} 首）");
        };
        menu.Items.Add(clear);
        panel.ContextMenu = menu;      // 空队列时子项自己会灰掉

        // 左边说「正在放哪一首」
        var head = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        // The star column lets the now-playing text take the remaining width and trim with an
        // ellipsis, while the clear button keeps its natural width.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var now = new TextBlock
        {
            Text = _player.Current is { } c ? "正在播放 · " + c.Title : "还没开始播放",
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("Ink45Brush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(now, 0);
        head.Children.Add(now);

        // The header clear button is added only when there is something to clear. Unlike the
        // context-menu item, it shows no toast.
        if (_queue.Count > 0)
        {
            var clearAll = new Button
            {
                Content = "清空队列",
                Style = (Style)FindResource("GhostButton"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            clearAll.Click += (_, _) => { _queue.Clear(); SelectPage("queue"); };
            Grid.SetColumn(clearAll, 1);
            head.Children.Add(clearAll);
        }
        panel.Children.Add(head);

        if (_queue.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "队列是空的。曲目右键「加入播放队列」或「下一首播放」会把歌排到这里。",
                FontSize = 13,
                Foreground = (Brush)FindResource("Ink45Brush"),
            });
            // An empty queue gets only the header and this hint, with no rows, so drag sorting is
            // never wired.
            return panel;
        }

        for (var i = 0; i < _queue.Count; i++)
        {
            var track = _queue[i];
            // A copy of the loop variable, so each row's button handlers remove the position that
            // row had when the panel was built.
            var index = i;

            var row = new Grid { Background = Brushes.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The number uses at least two digits: the first row shows "01", the tenth "10", and
            // the hundredth "100".
            var no = new TextBlock
            {
                Text = (i + 1).ToString("00"),
                Tag = "no",                      // 拖动排序时靠这个重排序号
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Ink45Brush"),
            };
            Grid.SetColumn(no, 0);
            row.Children.Add(no);

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = track.Title,
                FontSize = 13.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            stack.Children.Add(new TextBlock
            {
                Text = track.ArtistOrDash + " · " + track.DurationText,
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = (Brush)FindResource("Ink45Brush"),
            });
            Grid.SetColumn(stack, 1);
            row.Children.Add(stack);

            var playNow = new Button
            {
                Content = "现在播",
                Style = (Style)FindResource("GhostButton"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0),
            };
            playNow.Click += (_, _) => { _queue.RemoveAt(index); PlayTrack(track); SelectPage("queue"); };
            Grid.SetColumn(playNow, 2);
            row.Children.Add(playNow);

            var remove = new Button
            {
                Content = "移除",
                Style = (Style)FindResource("GhostButton"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            remove.Click += (_, _) => { _queue.RemoveAt(index); SelectPage("queue"); };
            Grid.SetColumn(remove, 3);
            row.Children.Add(remove);

            // The Border's Tag holds the Track. QueueRowAtY, RenumberQueue and the drag release
            // all use a Border with a Track tag to tell a queue row apart from the header Grid.
            var clip = new Border
            {
                Child = row,
                Tag = track,
                Padding = new Thickness(0, 11, 0, 11),
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            WireQueueDrag(clip, panel);
            panel.Children.Add(clip);
        }
        return panel;
    }

    /// <summary>按住一行上下拖动，就是队列排序。</summary>
    void WireQueueDrag(Border row, Panel host)
    {
        row.ToolTip = "按住上下拖动可以排序";
        row.Cursor = Cursors.SizeNS;

        row.MouseLeftButtonDown += (_, e) =>
        {
            // With fewer than two tracks there is nothing to reorder, so no drag starts and the
            // mouse is not captured.
            if (_queue.Count < 2)
                return;
            _queueDragRow = row;
            _queueDragMoved = false;
            _queueDragStartY = e.GetPosition(host).Y;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this row even
            // when the pointer leaves it.
            row.CaptureMouse();
        };
        row.MouseMove += (_, e) =>
        {
            if (_queueDragRow == null)
                return;
            var y = e.GetPosition(host).Y;
            if (!_queueDragMoved && Math.Abs(y - _queueDragStartY) < 6)
                return;
            _queueDragMoved = true;

            // The returned index counts every child of the host, header included, so queue rows
            // start at index 1.
            var target = QueueRowAtY(host, y);
            var from = host.Children.IndexOf(_queueDragRow);
            if (target < 0 || target == from)
                return;
            host.Children.Remove(_queueDragRow);
            // Children [head, A, B, C] with A dragged over C: removing A gives [head, B, C], and
            // inserting at min(3, 3) gives [head, B, C, A]. Dragging C over A gives [head, C, A,
            // B].
            host.Children.Insert(Math.Min(target, host.Children.Count), _queueDragRow);
            RenumberQueue(host);      // 先亮出新顺序，松手再落到队列里
        };
        row.MouseLeftButtonUp += (_, _) =>
        {
            if (_queueDragRow == null)
                return;
            // Capture is released and the drag state cleared before anything else, so a plain
            // click without movement also ends the drag cleanly.
            _queueDragRow.ReleaseMouseCapture();
            _queueDragRow = null;
            if (!_queueDragMoved)
                return;

            // 界面顺序写回队列。只写回去一半就会出现「播放顺序和显示顺序不一样」，所以要么全写回、要么不写
            var reordered = host.Children.OfType<Border>()
                .Select(f => f.Tag).OfType<Track>().ToList();
            // If the queue no longer has the same number of tracks as the rows on screen, the
            // panel order is discarded and the page is redrawn from _queue as it stands.
            if (reordered.Count != _queue.Count)
            {
                SelectPage("queue");
                return;
            }
            // The queue is cleared and refilled in panel order, so it ends up exactly matching the
            // rows as shown.
            _queue.Clear();
            foreach (var t in reordered)
                _queue.Add(t);
            SelectPage("queue");
        };
    }

    /// <summary>y 这一下指向哪一首</summary>
    static int QueueRowAtY(Panel host, double y)
    {
        foreach (var f in host.Children.OfType<Border>())
        {
            if (f.Tag is not Track)
                continue;
            // The row's top edge is converted into host coordinates so it can be compared with the
            // pointer's y. A y above or below every row returns -1.
            var top = f.TranslatePoint(new Point(0, 0), host).Y;
            if (y >= top && y <= top + f.ActualHeight)
                return host.Children.IndexOf(f);
        }
        return -1;
    }

    static void RenumberQueue(Panel host)
    {
        // The counter advances only for Borders tagged with a Track, so the header never takes a
        // number and rows count from 01.
        var i = 0;
        foreach (var f in host.Children.OfType<Border>())
        {
            if (f.Tag is not Track)
                continue;
            i++;
            if (f.Child is Grid g)
                foreach (var no in g.Children.OfType<TextBlock>().Where(x => x.Tag as string == "no"))
                    no.Text = i.ToString("00");
        }
    }

    void ShowPlaylist(Library.PlaylistInfo list)
    {
        var items = Library.PlaylistItems(list.Id);
        var tracks = Library.TracksByFingerprint(items);
        SelectPage("all");            // 先回到书架
        _viewPlaylist = list;
        // The track count shown is the number of tracks the fingerprints resolved to, not the
        // number of stored playlist items.
        ShowListPage(ListMode.Fixed, list.Name, tracks.Count, "", tracks, "playlist");
        SetTracksSub($"{tracks.Count} 首 · 歌单「{list.Name}」");
    }

    void PlayPlaylist(Library.PlaylistInfo list)
    {
        var items = Library.PlaylistItems(list.Id);
        var tracks = Library.TracksByFingerprint(items);
        // An empty result shows a notice and returns before the page is switched or playback
        // starts.
        if (tracks.Count == 0)
        {
            MessageBox.Show("这张歌单还是空的。", "歌单", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectPage("all");
        // As in ShowPlaylist, the list page is built with this playlist as the open one.
        _viewPlaylist = list;
        ShowListPage(ListMode.Fixed, list.Name, tracks.Count, "", tracks, "playlist");
        // Playback starts with the first resolved track of the playlist.
        PlayTrack(tracks[0]);
    }

    void AddTrackToPlaylist(Track track)
    {
        // The playlists are reloaded first so the counts shown in the menu are current.
        _playlists = Library.Playlists();
        var menu = new ContextMenu();
        foreach (var p in _playlists)
        {
            var mi = new MenuItem { Header = $"{p.Name}（{p.Count} 首）" };
            mi.Click += (_, _) =>
            {
                Library.AddToPlaylist(p.Id, track.Fingerprint);
                // The cache is reloaded after each add so the next menu shows the new count.
                _playlists = Library.Playlists();
                Toast($"已放进「{p.Name}」");
            };
            menu.Items.Add(mi);
        }
        // The separator is added only when there are playlists above it, so with none the menu
        // holds only "新建歌单…".
        if (_playlists.Count > 0)
            menu.Items.Add(new Separator());
        var fresh = new MenuItem { Header = "新建歌单…" };
        fresh.Click += (_, _) =>
        {
            var name = Prompt("新建歌单", "给这张歌单起个名字", $"新歌单 {_playlists.Count + 1}");
            if (string.IsNullOrWhiteSpace(name)) return;
            var id = Library.CreatePlaylist(name.Trim());
            _playlists = Library.Playlists();
            // The new playlist is found by the id CreatePlaylist returned, so an older list of the
            // same name is never picked.
            var created = _playlists.FirstOrDefault(p => p.Id == id);
            if (created == null)
                return;
            Library.AddToPlaylist(created.Id, track.Fingerprint);
            _playlists = Library.Playlists();
            Toast($"已新建「{created.Name}」并放进去");
        };
        menu.Items.Add(fresh);
        // The menu is placed relative to the window and opened straight away from code instead of
        // from a right-click.
        menu.PlacementTarget = this;
        menu.IsOpen = true;
    }

    void Toast(string text)
    {
        BarMeta.Text = text;
        // Each call gets its own timer. After 4 s it puts the normal now-playing text back with
        // UpdateNow, unless a later toast or song has replaced this message by then.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Comparing against this call's own text means an older toast's timer does not overwrite a
        // newer message.
        timer.Tick += (_, _) => { timer.Stop(); if (BarMeta.Text == text) UpdateNow(); };
        timer.Start();
    }

    string Prompt(string title, string hint, string initial)
    {
        // Passes this window to Ui.Prompt, which is where the dialog is actually shown.
        return Ui.Prompt(this, title, hint, initial);
    }
}
