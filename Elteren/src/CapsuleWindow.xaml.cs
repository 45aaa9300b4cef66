/*
 * A small floating player window that keeps no playback state of its own: its playback handlers
 * call into the owning MainWindow, and Refresh then redraws title, cover, progress and menu checks
 * from the owner's current values. The progress bar works as a seek control spread over three
 * mouse handlers. Press captures the mouse and starts a drag, move only updates the drawn width
 * and a pending target in seconds, and release seeks the owner once. While _barDrag is set,
 * Refresh leaves the bar width alone so an outside refresh does not snap it back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Elteren;

// 胶囊：比 Mini 更小的一条浮窗，只留封面、曲名、播放/下一首和一条进度。
public partial class CapsuleWindow : Window
{
    /// <summary>
    /// The main window whose player, current track and position this window reads and drives.
    /// </summary>
    private readonly MainWindow _owner;

    /// <summary>进度条是否正在被拖动。</summary>
    private bool _barDrag;
    /// <summary>
    /// Seek target in seconds picked by the current drag, applied only on mouse release.
    /// </summary>
    private double _barTarget;

    public CapsuleWindow(MainWindow owner)
    {
        InitializeComponent();
        _owner = owner;
        // 默认贴在工作区右下角，和 Mini 同一个位置。
        Left = SystemParameters.WorkArea.Right - Width - 24;
        Top = SystemParameters.WorkArea.Bottom - Height - 72;
        Refresh();
    }

    /// <summary>把主窗口里正在播放的歌曲同步过来（只读主窗的状态，不复制）。</summary>
    public void Refresh()
    {
        var t = _owner.Current;
        if (t == null)
        {
            TitleText.Text = "还没开始";
            Cover.ImageSource = null;
            Glyph.Text = "山";
            Glyph.Visibility = Visibility.Visible;
            // With nothing playing, the bar is emptied and the placeholder glyph is shown.
            Progress.Width = 0;
        }
        else
        {
            TitleText.Text = t.Title + " · " + t.ArtistOrDash;
            var img = Covers.For(t);
            Cover.ImageSource = img;
            Glyph.Text = Ui.Initial(t.Album, t.Title);
            Glyph.Visibility = img == null ? Visibility.Visible : Visibility.Collapsed;
            // 拖动进度条期间不覆盖拖动中的位置。
            if (!_barDrag)
            {
                var len = _owner.Length.TotalSeconds;
                // Example: a 200 s length, a 50 s position and a 300-pixel bar give frac 0.25 and
                // a 75-pixel fill; a zero length gives frac 0, and a bar ten pixels wide or
                // narrower, as before layout, is drawn empty.
                var frac = len <= 0 ? 0 : Math.Clamp(_owner.Position.TotalSeconds / len, 0, 1);
                Progress.Width = BarHit.ActualWidth <= 10 ? 0 : BarHit.ActualWidth * frac;
            }
        }
        // Two bars while playing, a triangle otherwise.
        PlayGlyph.Data = _owner.IsPlaying
            ? Geometry.Parse("M4,3 L7.5,3 L7.5,17 L4,17 Z M12.5,3 L16,3 L16,17 L12.5,17 Z")
            : Geometry.Parse("M7,3 L17,10 L7,17 Z");
        PlayGlyph.Fill = (Brush)FindResource("PaperBrush");
        // The owner may set Topmost after construction, so the checks follow the window each time.
        PinItem.IsChecked = Topmost;
        MuteItem.IsChecked = _owner.IsMuted;
    }

    private void OnBarDown(object sender, MouseButtonEventArgs e)
    {
        if (_owner.Current == null) return;
        _barDrag = true;
        // Capturing the mouse keeps move and up events coming to the bar after the pointer leaves
        // it, so a release outside the bar still ends the drag.
        BarHit.CaptureMouse();
        // 从当前位置起拖：量不出进度条时松手也不会跳到上一回的旧位置。
        _barTarget = _owner.Position.TotalSeconds;
        DragBarTo(e.GetPosition(BarHit).X);
        e.Handled = true;
    }

    private void OnBarMove(object sender, MouseEventArgs e)
    {
        if (!_barDrag) return;
        DragBarTo(e.GetPosition(BarHit).X);
    }

    private void OnBarUp(object sender, MouseButtonEventArgs e)
    {
        if (!_barDrag) return;
        _barDrag = false;
        BarHit.ReleaseMouseCapture();
        // 松手才跳，拖的途中不跳。
        _owner.SeekToPublic(TimeSpan.FromSeconds(_barTarget));
        Refresh();
    }

    private void DragBarTo(double x)
    {
        var len = _owner.Length.TotalSeconds;
        // Nothing moves while the length is unknown or the bar is not laid out; the target then
        // stays at the position OnBarDown stored.
        if (len <= 0 || BarHit.ActualWidth < 10) return;
        // Example: with a 300-pixel bar and a 200 s track, x = 150 gives a 100 s target; an x past
        // either end clamps to 0 or 200 s.
        _barTarget = Math.Clamp(x / BarHit.ActualWidth, 0, 1) * len;
        Progress.Width = Math.Clamp(x, 0, BarHit.ActualWidth);
    }

    // 空白处按住拖窗口，双击回主窗口；按钮上的点击留给按钮。
    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element; any Button ancestor means the click
        // belongs to that button, so neither drag nor double-click handling runs.
        for (var node = e.OriginalSource as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
            if (node is Button) return;
        if (e.ClickCount >= 2) { _owner.BackToMain(); return; }
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try { DragMove(); }
            catch { /* 鼠标已松开时 DragMove 会抛异常，忽略 */ }
        }
    }

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        // With no current track, the play button starts a random track instead of toggling.
        if (_owner.Current == null) _owner.PlayRandomPublic(); else _owner.Player.Toggle();
        Refresh();
    }

    private void OnPrev(object sender, RoutedEventArgs e) { _owner.Prev(); Refresh(); }
    private void OnNext(object sender, RoutedEventArgs e) { _owner.Next(); Refresh(); }
    private void OnReturn(object sender, RoutedEventArgs e) => _owner.BackToMain();
    private void OnDesktopLyric(object sender, RoutedEventArgs e) => _owner.ToggleDesktopLyric();
    private void OnMute(object sender, RoutedEventArgs e) { _owner.ToggleMutePublic(); Refresh(); }

    /// <summary>勾选项点击时已自己切换勾选，置顶跟着它走。</summary>
    private void OnTogglePin(object sender, RoutedEventArgs e)
    {
        Topmost = PinItem.IsChecked;
        Refresh();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
