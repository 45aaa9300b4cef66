/*
 * Builds the multi-device sync page as WPF elements made in code: a device list, a LAN scan block,
 * the state this machine is broadcasting, and a collapsible device API description. The shown data
 * comes from SyncHub and the LAN server in _lan, read once when the page is built. Actions that
 * change it (join, remove, opening the doc, refresh) call SelectPage(_page) to rebuild the whole
 * page. A scan runs on a worker thread. _scanning blocks overlapping scans, and _scanBox tells a
 * finished scan whether its result panel is still the one on screen.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elteren;

public sealed partial class MainWindow
{
    /// <summary>
    /// Whether the API description is expanded; it survives page rebuilds because BuildApiDoc reads
    /// it each time it runs.
    /// </summary>
    private bool _apiDocOpen;
    /// <summary>
    /// Set while a scan is in flight. OnScanClick returns early while it is set, and BuildScanBlock
    /// uses it to keep the button label right if the page is rebuilt mid-scan.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Result panel of the most recently built scan block. Every rebuild replaces it, so an older
    /// scan can see that its panel was discarded.
    /// </summary>
    private StackPanel? _scanBox;

    /// <summary>
    /// Stacks the sections with separators between them and hands the result to ShowPlain. The
    /// device list is built with selectable true, so each row gets the sync check box.
    /// </summary>
    private void ShowSyncPage()
    {
        var body = new StackPanel();
        body.Children.Add(BuildDeviceList("同播设备",
            "只要实现了下面接口的设备——手机、平板、电脑、音箱、嵌入式板子——都会出现在这里。" +
            "想先不带哪一台，把它的「一起播」取消就行。", true));
        body.Children.Add(PlainGap());
        body.Children.Add(BuildScanBlock());
        body.Children.Add(PlainGap());
        body.Children.Add(BuildSyncState());
        body.Children.Add(PlainGap());
        body.Children.Add(BuildApiDoc());
        ShowPlain("多台同播", "几台设备同时播同一批歌（本机当指挥）", body);
    }

    private UIElement BuildScanBlock()
    {
        var stack = new StackPanel();
        stack.Children.Add(SectionLabel("扫描局域网"));
        stack.Children.Add(new TextBlock
        {
            Text = $"在本机这段网段里挨个问 {CastPort} 端口：谁应答并且能拿到同播状态，就是能加进来的设备。",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Ink25Brush")
        });
        // Disabled when no LAN server exists, because scanning needs its port and token.
        var scan = new Button
        {
            Content = _scanning ? "扫描中…" : "扫描设备",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = _lan is not null
        };
        scan.Click += OnScanClick;
        stack.Children.Add(scan);
        if (_lan is null)
            stack.Children.Add(Note("扫描要先开启投送（上面「多端」页那个开关），本机才知道用哪个端口和令牌。"));
        // Kept in the field so OnScanClick writes its results here and can tell when this panel
        // has been replaced.
        _scanBox = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(_scanBox);
        return stack;
    }

    /// <summary>
    /// Falls back to 7788 when the LAN server is not running, so the description and the API text
    /// still show a port.
    /// </summary>
    private int CastPort => _lan?.Port ?? 7788;

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        // Refuses a second concurrent scan and a scan without a server. The panel, port and token
        // are captured before the await, so later changes to the fields do not affect this run.
        if (_scanning || _lan is null) return;
        var box = _scanBox;
        if (box is null) return;
        _scanning = true;
        if (sender is Button b) b.Content = "扫描中…";
        box.Children.Clear();
        box.Children.Add(Note("正在逐个地址问一遍，大概十几秒…"));
        var port = _lan.Port;
        var token = _lan.Token;
        // ScanAsync runs off the UI thread. The await resumes on the WPF dispatcher, so touching
        // box and the button afterwards is on the UI thread.
        var found = await Task.Run(() => SyncHub.ScanAsync(port, token));
        // Cleared before the staleness check, so a rebuilt page can start a new scan even when
        // these results are dropped.
        _scanning = false;
        // If the page was rebuilt during the scan, _scanBox now points to a new panel and the
        // results are discarded rather than written into a panel that is no longer shown.
        if (!ReferenceEquals(box, _scanBox)) return;
        box.Children.Clear();
        if (found.Count == 0)
        {
            box.Children.Add(Note("没扫到应答的地址。手机或平板先在同一个 Wi-Fi 下打开投送地址，再点一次「扫描设备」。"));
            if (sender is Button b2) b2.Content = "再扫一次";
            return;
        }
        foreach (var f in found)
            box.Children.Add(ScanRow(f, port));
        if (sender is Button bb) bb.Content = "再扫一次";
    }

    private UIElement Note(string text) => new TextBlock
    {
        Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)FindResource("Ink45Brush"), Margin = new Thickness(0, 4, 0, 0)
    };

    private UIElement ScanRow(SyncHub.Found f, int port)
    {
        // Star column for the address text and auto column for the action, the same layout as the
        // device list rows.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = $"{(f.Ready ? "●" : "○")}  {f.Ip} · {f.Status}", FontSize = 13.5,
            Foreground = (Brush)FindResource(f.Ready ? "InkBrush" : "Ink45Brush")
        });
        left.Children.Add(new TextBlock
        {
            Text = f.Note, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Ink25Brush"), Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        var id = "peer-" + f.Ip.Replace('.', '-');
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Known devices get a label instead of a button. Only ready, unknown addresses get the
        // join button; the rest leave the right column empty.
        if (SyncHub.Find(id) is not null)
        {
            right.Children.Add(new TextBlock { Text = "已在设备列表", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Ink45Brush") });
        }
        else if (f.Ready)
        {
            var bx = new Button
            {
                Content = "加入同播", Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(9, 2, 9, 2), FontSize = 12
            };
            bx.Click += (_, _) =>
            {
                // Adopt, then rebuild the page, so the device list shows the new entry and this
                // row switches to the label.
                SyncHub.Adopt(f.Ip, port);
                Toast($"已经能把状态推给 {f.Ip} 了，它这边会跟着本机一起播");
                SelectPage(_page);
            };
            right.Children.Add(bx);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return new Border
        { Child = grid, BorderBrush = (Brush)FindResource("HairlineBrush"), BorderThickness = new Thickness(0, 0, 0, 1),
          Padding = new Thickness(0, 4, 0, 6) };
    }

    private UIElement PlainGap() => new Border
    { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, 4, 0, 18) };

    // ---- 当前播放状态 ----

    private UIElement BuildSyncState()
    {
        var stack = new StackPanel();
        stack.Children.Add(SectionLabel("本机正在广播"));
        // The track and snapshot are read once; the text stays fixed until the page is rebuilt.
        var track = _player.Current;
        var snap = SyncHub.Current;
        stack.Children.Add(new TextBlock
        {
            Text = track is null
                ? "还没开始播，设备会先拿到一份空状态。"
                : $"「{track.Title}」 · {(snap.Playing ? "播放中" : "暂停")} · 位置 {snap.PositionMs / 1000} 秒 · 第 {snap.Revision} 版",
            FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource(track is null ? "Ink45Brush" : "InkBrush")
        });
        stack.Children.Add(new TextBlock
        {
            Text = "设备按这首歌在本机库里的身份去取同一首，再把播放位置对齐过来；本机每切歌、暂停、拖动进度都会更新一次。",
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Ink25Brush"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        return stack;
    }

    // ---- 设备列表 ----

    private UIElement BuildDeviceList(string title, string note, bool selectable = false)
    {
        // Builds one row per device from a single device snapshot. The row shows a live dot and a
        // detail line, plus an optional sync check box and a remove button.
        var stack = new StackPanel();
        stack.Children.Add(SectionLabel(title));
        var devices = SyncHub.DevicesNow();
        // One timestamp is shared by every row, so liveness and the "ago" text agree across the
        // list.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With no devices, the note is joined to the empty message and no refresh button or
        // trailing note is added.
        if (devices.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "还没有设备接入。" + note, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Ink45Brush")
            });
            return stack;
        }
        foreach (var d in devices)
        {
            var live = SyncHub.IsLive(d, now);
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = $"{(live ? "●" : "○")}  {d.Name}", FontSize = 13.5,
                Foreground = (Brush)FindResource(live ? "InkBrush" : "Ink45Brush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The detail line joins kind, platform (at most 40 characters), address, how the
            // device joined, the sync flag and the last-seen time, with an offline marker when not
            // live.
            var line = SyncHub.KindLabel(d.Kind);
            if (!string.IsNullOrWhiteSpace(d.Platform)) line += $" · {Trunc(d.Platform, 40)}";
            if (!string.IsNullOrWhiteSpace(d.Address)) line += $" · {d.Address}";
            line += d.Registered ? " · 已注册" : " · 浏览器发现";
            if (!d.Synced) line += " · 没勾一起播";
            line += $" · {(live ? Ago(now, d.SeenAt) : Ago(now, d.SeenAt) + "（离线）")}";
            left.Children.Add(new TextBlock
            {
                Text = line, FontSize = 11.5, Foreground = (Brush)FindResource("Ink25Brush"),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            var rightHost = new StackPanel
                { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (selectable)
            {
                var cb = new CheckBox
                {
                    Content = "一起播", IsChecked = d.Synced, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource(d.Synced ? "Ink70Brush" : "Ink45Brush"),
                    Margin = new Thickness(0, 0, 10, 0)
                };
                // The check box writes straight to SyncHub without a rebuild, so its build-time
                // colour stays until the next rebuild.
                cb.Checked += (_, _) => SyncHub.SetSynced(d.Id, true);
                cb.Unchecked += (_, _) => SyncHub.SetSynced(d.Id, false);
                rightHost.Children.Add(cb);
            }
            var remove = new Button
            {
                Content = "移除", Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(9, 2, 9, 2), FontSize = 12, VerticalAlignment = VerticalAlignment.Center
            };
            // Each foreach iteration has its own d, so every handler forgets its own device. The
            // rebuild then drops the row.
            remove.Click += (_, _) => { SyncHub.Forget(d.Id); SelectPage(_page); };
            rightHost.Children.Add(remove);
            Grid.SetColumn(rightHost, 1);
            grid.Children.Add(rightHost);
            stack.Children.Add(new Border
            { Child = grid, BorderBrush = (Brush)FindResource("HairlineBrush"), BorderThickness = new Thickness(0, 0, 0, 1),
              Padding = new Thickness(0, 4, 0, 6) });
        }
        var refresh = new Button
        {
            Content = "刷新列表", Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left
        };
        refresh.Click += (_, _) => SelectPage(_page);
        stack.Children.Add(refresh);
        stack.Children.Add(new TextBlock
        {
            Text = note, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Ink25Brush"),
            Margin = new Thickness(0, 8, 0, 0)
        });
        return stack;
    }

    // ---- 给别人做设备看的接口说明 ----

    private UIElement BuildApiDoc()
    {
        var stack = new StackPanel();
        var toggle = new Button
        {
            Content = (_apiDocOpen ? "▾" : "▸") + " 设备接口说明（照着做就能进来同播）",
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), MinWidth = 0, Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Left, FontSize = 12,
            FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink45Brush"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Flips the flag and rebuilds; the collapsed state only shows a short note.
        toggle.Click += (_, _) => { _apiDocOpen = !_apiDocOpen; SelectPage(_page); };
        stack.Children.Add(toggle);
        if (!_apiDocOpen)
        {
            stack.Children.Add(Note("一共三条：设备报名字、取同步状态、报心跳。展开能看全文，也可以复制或存成文件发给别人。"));
            return stack;
        }
        // The token shown is LanServer's, or a placeholder when none exists yet; the port is
        // CastPort's.
        var doc = SyncHub.ApiDoc(CastPort, LanServer.TokenOrNull() ?? "（还没生成，开启投送后自动有了）");
        var box = new TextBox
        {
            Text = doc, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            FontSize = 12, MaxHeight = 260, BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("LineBrush"), Background = (Brush)FindResource("SurfaceBrush"),
            Foreground = (Brush)FindResource("Ink70Brush"), Padding = new Thickness(12, 10, 12, 10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        stack.Children.Add(box);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var copy = new Button { Content = "复制全文", Style = (Style)FindResource("GhostButton") };
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard. Failure only
            // shows a toast, and the text remains selectable in the box.
            try { System.Windows.Clipboard.SetText(box.Text); Toast("接口说明已复制，发给做设备的人就行"); }
            catch { Toast("复制失败，可以手动选中框里的文字"); }
        };
        var save = new Button
        { Content = "存成文件…", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
        save.Click += (_, _) =>
        {
            // Fixed file name on the desktop; WriteAllText overwrites an existing file.
            // UTF8Encoding(false) writes no byte-order mark.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "游山-多台同播接口.txt");
            try
            {
                File.WriteAllText(path, box.Text, new UTF8Encoding(false));
                Toast("接口说明已存到桌面：" + path);
            }
            catch (Exception ex) { Toast("存文件失败：" + ex.Message); }
        };
        bar.Children.Add(copy);
        bar.Children.Add(save);
        stack.Children.Add(bar);
        return stack;
    }

    // ---- small UI helpers ----

    private UIElement SectionLabel(string text) => new TextBlock
    {
        Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
        Foreground = (Brush)FindResource("Ink45Brush"), Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// Cuts to max characters and adds an ellipsis. For example, a 45-character platform with max
    /// 40 keeps the first 40 characters plus "…".
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// seenMs of zero or less means the device was never heard from. A seen time ahead of now is
    /// clamped to zero seconds, which reads as "just now". Integer division floors each unit:
    /// 7,500,000 ms elapsed is 7500 s, which falls under 86400 and shows as 2 hours.
    /// </summary>
    private static string Ago(long nowMs, long seenMs)
    {
        if (seenMs <= 0) return "从没联系过";
        var sec = Math.Max(0, (nowMs - seenMs) / 1000);
        if (sec < 10) return "刚刚";
        if (sec < 60) return $"{sec} 秒前";
        if (sec < 3600) return $"{sec / 60} 分钟前";
        if (sec < 86400) return $"{sec / 3600} 小时前";
        return $"{sec / 86400} 天前";
    }
}
