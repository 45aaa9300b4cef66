/*
 * A small window that mirrors the owner MainWindow's current song, lyric lines, cover and play
 * state, and sends its button actions back to that owner. Refresh reads everything from the owner
 * again on each call and runs after the playback, seek and pin actions here. Apart from drag
 * state, nothing is kept locally. Seeking works in three steps: OnBarDown captures the mouse and
 * seeds the target, DragBarTo moves it, and OnBarUp seeks the owner once. While a drag is active,
 * _barDrag stops Refresh from overwriting the dragged bar width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Elteren;

// Mini 播放器窗口。
public partial class MiniWindow : Window
{
    private readonly MainWindow _owner;

    /// <summary>进度条是否正在被拖动。</summary>
    private bool _barDrag;
    /// <summary>
    /// Seek target in seconds picked by the current drag, applied only when the mouse is released.
    /// </summary>
    private double _barTarget;

    public MiniWindow(MainWindow owner)
    {
        InitializeComponent();
        _owner = owner;
        // 默认贴在工作区的右下角，稍微离开边缘。
        Left = SystemParameters.WorkArea.Right - Width - 24;
        Top = SystemParameters.WorkArea.Bottom - Height - 72;
        Refresh();
        // Starts the menu check from the window's initial Topmost value, so the first toggle flips
        // from the right state.
        PinMenu.IsChecked = Topmost;
    }

    /// <summary>把主窗口里正在播放的歌曲、歌词、封面同步过来（Mini 是主窗的影子，只读数据，不复制状态）。</summary>
    public void Refresh()
    {
        var t = _owner.Current;
        if (t == null)
        {
            TitleText.Text = "还没开始";
            ArtistText.Text = "双击一首歌开始";
            LineText.Text = "";
            NextText.Text = "";
            Cover.Source = null;
            Glyph.Text = "山";
            Glyph.Visibility = Visibility.Visible;
            Progress.Width = 0;
        }
        else
        {
            TitleText.Text = t.Title;
            ArtistText.Text = t.ArtistOrDash;
            var img = Covers.For(t);
            Cover.Source = img;
            Glyph.Text = Ui.Initial(t.Album, t.Title);
            Glyph.Visibility = img == null ? Visibility.Visible : Visibility.Collapsed;
            var lines = _owner.Lyric;
            var idx = _owner.LyricIndex;
            // An out-of-range index such as -1 clears both lines, and the next line is shown only
            // when one exists after idx.
            if (lines.Count > 0 && idx >= 0 && idx < lines.Count)
            {
                LineText.Text = Lrc.Clean(lines[idx].Text);
                NextText.Text = idx + 1 < lines.Count ? Lrc.Clean(lines[idx + 1].Text) : "";
            }
            else
            {
                LineText.Text = "";
                NextText.Text = "";
            }
            // 拖动进度条期间不覆盖拖动中的位置。
            if (!_barDrag)
            {
                var len = _owner.Length.TotalSeconds;
                // A zero or negative length gives 0. For example, 90 s into a 180 s song gives
                // 0.5, and a position past the end clamps to 1.
                var frac = len <= 0 ? 0 : Math.Clamp(_owner.Position.TotalSeconds / len, 0, 1);
                // 进度条的宽度 = hit-zone 的宽度 × 当前进度百分比。
                Progress.Width = BarHit.ActualWidth <= 10 ? 0 : BarHit.ActualWidth * frac;
            }
        }
        // Shows the two-bar pause shape while playing and the triangle play shape otherwise.
        PlayGlyph.Data = _owner.IsPlaying
            ? Geometry.Parse("M4,3 L7.5,3 L7.5,17 L4,17 Z M12.5,3 L16,3 L16,17 L12.5,17 Z")
            : Geometry.Parse("M7,3 L17,10 L7,17 Z");
        PlayGlyph.Fill = (Brush)FindResource("PaperBrush");
        PinButton.Foreground = (Brush)FindResource(Topmost ? "AccentBrush" : "Ink45Brush");
    }

    /// <summary>按下进度条：捕获鼠标并开始拖动。</summary>
    private void OnBarDown(object sender, MouseButtonEventArgs e)
    {
        // With no current song there is nothing to seek, so the press is not handled.
        if (_owner.Current == null) return;
        _barDrag = true;
        BarHit.CaptureMouse();
        BarHit.Opacity = 1.0;
        Knob.Visibility = Visibility.Visible;
        // Starts from where the song is, so a bar that cannot be measured seeks nowhere else.
        _barTarget = _owner.Position.TotalSeconds;
        DragBarTo(e.GetPosition(BarHit).X);
        // Marks the press handled so that parent handlers of the same routed event do not act on
        // it as well.
        e.Handled = true;
    }

    private void OnBarMove(object sender, MouseEventArgs e)
    {
        // Moves with no active drag, such as after an ignored press, do nothing.
        if (!_barDrag) return;
        DragBarTo(e.GetPosition(BarHit).X);
    }

    private void OnBarUp(object sender, MouseButtonEventArgs e)
    {
        if (!_barDrag) return;
        _barDrag = false;
        BarHit.ReleaseMouseCapture();
        Knob.Visibility = Visibility.Collapsed;
        // The owner seeks only once, on release, rather than on every move.
        _owner.SeekToPublic(TimeSpan.FromSeconds(_barTarget));
        Refresh();
    }

    /// <summary>按横坐标更新拖动目标时间、进度条宽度和拖动点位置。</summary>
    private void DragBarTo(double x)
    {
        var len = _owner.Length.TotalSeconds;
        // If the length is unknown or the bar is under 10 px wide, the target and the bar keep
        // their previous values.
        if (len <= 0 || BarHit.ActualWidth < 10) return;
        // For example, x = 60 on a 200 px bar of a 180 s song gives 0.3 × 180 = 54 s; an x past
        // either end clamps.
        _barTarget = Math.Clamp(x / BarHit.ActualWidth, 0, 1) * len;
        Progress.Width = Math.Clamp(x, 0, BarHit.ActualWidth);
        Knob.Margin = new Thickness(Progress.Width - 3.5, 0, 0, 0);
    }

    // 窗口空白（非按钮）处按住可拖动窗口，双击返回主窗口。
    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // A press inside any button, found by walking up the visual tree, is left to that button.
        if (e.OriginalSource is System.Windows.DependencyObject dep && HitButton(dep) != null) return;
        if (e.ClickCount >= 2) { ReturnToMain(); return; }
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try { DragMove(); }
            catch { /* 鼠标已松开时 DragMove 会抛异常，忽略 */ }
        }
    }

    /// <summary>
    /// Returns the nearest Button at or above the node, or null once the walk passes the root.
    /// </summary>
    private static System.Windows.Controls.Button? HitButton(System.Windows.DependencyObject node)
    {
        while (node != null)
        {
            if (node is System.Windows.Controls.Button b) return b;
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>没有当前歌曲时随机播放一首，否则切换播放 / 暂停。</summary>
    private void OnPlay(object sender, RoutedEventArgs e)
    {
        if (_owner.Current == null) _owner.PlayRandomPublic(); else _owner.Player.Toggle();
        Refresh();
    }

    private void OnPrev(object sender, RoutedEventArgs e) { _owner.Prev(); Refresh(); }
    private void OnNext(object sender, RoutedEventArgs e) { _owner.Next(); Refresh(); }
    private void OnReturn(object sender, RoutedEventArgs e) => ReturnToMain();
    private void OnCapsule(object sender, RoutedEventArgs e) => _owner.ShowCapsulePublic();

    private void ReturnToMain() => _owner.BackToMain();

    /// <summary>置顶按钮和右键菜单共用：菜单项点击时自身已切换勾选，按钮则在这里取反。</summary>
    private void OnTogglePin(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem) PinMenu.IsChecked = !PinMenu.IsChecked;
        Topmost = PinMenu.IsChecked;
        Refresh();
    }

    private void OnDesktopLyric(object sender, RoutedEventArgs e)
    {
        _owner.ToggleDesktopLyric();
    }

    private async void OnFetchMeta(object sender, RoutedEventArgs e)
    {
        // The fetch runs on the owner; this handler only awaits it and does not call Refresh
        // afterwards.
        await _owner.FetchMetaForCurrentAsync();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
