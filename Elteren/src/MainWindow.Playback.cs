/*
 * Runs the main window's playback side: picking the next track, reacting to player state and
 * position events, and keeping the bottom bar, the now-playing panel, lyrics, saved progress and
 * the sync broadcast up to date. Track changes come in through Next and OnTrackEnded; the position
 * callback then drives the slider, the time text, lyric highlighting, the mini view, throttled
 * sync and a progress save every five seconds. Seek-bar drags can start from WPF mouse-down or
 * from a window message hook, and both feed the same StartSeek, SeekDragToX and EndSeek path. The
 * shared _seeking flag keeps position ticks off the slider while a drag is in progress, and
 * _loading marks slider writes made by code so the change handlers ignore them. The sleep timer
 * and the volume save each use one DispatcherTimer, created on first use and restarted on every
 * later request.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using Cursors = System.Windows.Input.Cursors;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using RadioButton = System.Windows.Controls.RadioButton;
using VerticalAlignment = System.Windows.VerticalAlignment;
using MediaBrushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Elteren;

// === 主窗口（播放器主体） ===

public sealed partial class MainWindow : Window
{
    // 正在显示的那首（底栏、正在播放页）
    private Track? _current;
    // 代码正在写滑块（不是用户拖的）
    private bool _loading;
    // 进度条拖动
    private bool _seeking, _seekPressedSeen, _seekMoveLogged;
    /// <summary>
    /// Drag target in seconds, in slider units; EndSeek hands it to the player.
    /// </summary>
    private double _seekTarget;
    /// <summary>
    /// Reset to 0 by every StartSeek.
    /// </summary>
    private int _seekWatchTicks;
    // 进度落盘：记到哪首、记到哪一毫秒
    private string? _savedFp;
    /// <summary>
    /// Last saved position in milliseconds; the five-second save throttle measures from it.
    /// </summary>
    private double _savedAt;
    // 歌词
    private int _lyricOffsetMs;
    /// <summary>
    /// Stays false until HighlightLyric finds at least one generated line container, so later ticks
    /// retry the styling.
    /// </summary>
    private bool _lyricStyled;
    /// <summary>
    /// Null while no desktop lyric window exists; the Closed handler sets it back to null.
    /// </summary>
    private DesktopLyric? _deskLyric;
    // 定时关闭：剩几秒、选的几分钟
    private int _sleepLeft, _sleepMinutes;
    private System.Windows.Threading.DispatcherTimer? _sleepTimer;
    /// <summary>
    /// Debounce timer for the volume save, created on the first RememberVolume call.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _volumeSave;

    /// <summary>
    /// Picks in this order: the head of the play queue, then a one-shot random pick from the whole
    /// library, then a nearby library track when the page is empty, and finally the current page in
    /// the current mode.
    /// </summary>
    public void Next()
    {
        if (_queue.Count > 0)
        {
            // 队列里的歌先播，播完回正常顺序
            Track q = _queue[0];
            // The head is removed before playing so the next call moves on to the following queued
            // track.
            _queue.RemoveAt(0);
            PlayTrack(q);
            // When the rail is on the queue page, selecting it again redraws the list without the
            // track just taken.
            if (Rail.SelectedItem is ListBoxItem sel && sel.Tag is string ptag
                && ptag == "queue") SelectPage("queue");
            return;
        }
        Track? cur = _player.Current;
        // Up to four random draws. If every draw matches the current track, or the library returns
        // null, control falls through to the normal order below.
        if (_randomNext)
        {
            // 一次性随机：从整个曲库挑一首，挑到当前那首就再挑
            for (int tryN = 0; tryN < 4; tryN++)
            {
                Track? pick = Library.RandomTrack();
                if (pick == null) break;
                if (cur == null || pick.Fingerprint != cur.Fingerprint)
                {
                    PlayTrack(pick);
                    return;
                }
            }
        }
        if (_view.Count == 0)
        {
            // 当前页没歌（比如在播放队列/最近播放清空了）——「下一首」别沉默，就近去曲库挑一首
            if (cur != null)
            {
                // This steps forward from the current track in the library. With nothing playing,
                // "next" does nothing.
                Track? fallback = Library.NeighborTrack(cur.Fingerprint, forward: true);
                if (fallback != null) PlayTrack(fallback);
            }
            return;
        }
        // -1 when nothing is playing or the playing track is not on this page.
        int idx = cur == null ? -1 : _view.FindIndex(x => x.Fingerprint == cur.Fingerprint);
        Track next;
        // The pool leaves out the current track, so random mode never picks the same song twice in
        // a row. With a single track the sequential branch is used and plays _view[0].
        if (Mode == "随机" && _view.Count > 1)
        {
            var pool = _view.Where(x => x.Fingerprint != cur?.Fingerprint).ToList();
            next = pool[Random.Shared.Next(pool.Count)];
        }
        else
        {
            // Wraps to the top. With five tracks, idx 4 gives _view[0], idx 2 gives _view[3] and
            // idx -1 gives _view[0]. Every mode other than "随机" takes this branch.
            next = idx < 0 || idx >= _view.Count - 1 ? _view[0] : _view[idx + 1];
        }
        PlayTrack(next);
    }

    private void OnTrackEnded()
    {
        // Saved as finished before anything new is chosen, while the player and _savedFp still
        // describe the track that just ended.
        SaveProgressNow(finished: true);
        if (Mode == "单曲")
        {
            // In "单曲" mode the same track restarts. If the player has no track, Next runs instead,
            // where queued tracks still come first.
            Track? cur = _player.Current;
            if (cur != null) { PlayTrack(cur); return; }
        }
        Next();
    }

    private void OnPlayerState()
    {
        // The geometry is parsed again on every state change, choosing one of two shapes by
        // IsPlaying.
        PlayGlyph.Data = Geometry.Parse(_player.IsPlaying
            ? "M4,3 L7.5,3 L7.5,17 L4,17 Z M12.5,3 L16,3 L16,17 L12.5,17 Z"
            : "M7,3 L17,10 L7,17 Z");
        PlayGlyph.Fill = (Brush)FindResource("PaperBrush");
        UpdateDiscSpin();
        UpdateMini();
        PublishSync(_player.Position, force: true);   // 播/停/换歌：关键事件，不等节流
    }

    // 播放时封面慢慢转，暂停就停下
    private void UpdateDiscSpin()
    {
        if (_player.IsPlaying)
        {
            // An animation is already running, and starting another would restart the turn.
            if (DiscSpin.HasAnimatedProperties) return;
            // Starts from the paused angle so the cover carries on where it stopped. Each full
            // turn takes 14 s and repeats forever.
            double from = DiscSpin.Angle % 360;
            var a = new DoubleAnimation(from, from + 360, TimeSpan.FromSeconds(14))
            { RepeatBehavior = RepeatBehavior.Forever };
            DiscSpin.BeginAnimation(RotateTransform.AngleProperty, a);
        }
        else
        {
            // The animated angle is read before the animation is removed. Clearing the animation
            // returns the property to its base value, so writing the captured angle freezes the
            // cover in place.
            double current = DiscSpin.Angle;
            DiscSpin.BeginAnimation(RotateTransform.AngleProperty, null);
            DiscSpin.Angle = current % 360;
        }
    }

    private void OnPlayerPosition(TimeSpan pos) => UpdatePosition(pos);

    private void UpdatePosition(TimeSpan pos)
    {
        if (_seeking) return;   // 拖动时用鼠标的位置，别让定时器顶掉（否则手柄闪现又弹回）
        if (!_seeking)
        {
            _loading = true;
            // Maximum never drops below 1, so a zero-length track still has a usable slider, and
            // the value is capped at the maximum. _loading marks these writes as coming from code.
            SeekSlider.Maximum = Math.Max(1, _player.Length.TotalSeconds);
            SeekSlider.Value = Math.Min(pos.TotalSeconds, SeekSlider.Maximum);
            _loading = false;
        }
        PosText.Text = Fmt(pos);
        LenText.Text = Fmt(_player.Length);
        UpdateLyric(pos);
        UpdateMini();
        // 高频路径不强制推送
        PublishSync(pos);
        // Saves only when the position has moved more than 5000 ms from the last save in either
        // direction. For example, saved at 10000 ms, a position of 15001 ms saves, and a jump back
        // to 2000 ms saves too.
        if (_player.IsPlaying && !string.IsNullOrEmpty(_savedFp)
            && Math.Abs(pos.TotalMilliseconds - _savedAt) > 5000)
        {
            // 5 秒存一次进度，关掉再开能接着听
            _savedAt = pos.TotalMilliseconds;
            Library.SaveProgress(_savedFp, (int)pos.TotalMilliseconds,
                (int)_player.Length.TotalMilliseconds, finished: false);
        }
    }

    // 立刻存一次（关程序、换歌时调）
    private void SaveProgressNow(bool finished)
    {
        // Skips when no fingerprint is set.
        string fp = _savedFp;
        if (string.IsNullOrEmpty(fp)) return;
        // With no track in the player, the last saved position is used again. Negative values are
        // clamped to 0, and _savedAt is updated so the five-second throttle restarts from this
        // point.
        double ms = _player.Current == null ? _savedAt : _player.Position.TotalMilliseconds;
        double len = _player.Length.TotalMilliseconds;
        Library.SaveProgress(fp, (int)Math.Max(0, ms), (int)Math.Max(0, len), finished);
        _savedAt = ms;
    }

    /// <summary>
    /// Minutes are not wrapped into hours: 75 min 3 s shows as "75:03".
    /// </summary>
    private static string Fmt(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    // === 当前正在听的那张面板：封面 + 歌词 ===

    private void ShowTrackInfo(Track t)
    {
        // Reads the track again from the library so edited tags and covers show, falling back to
        // the object passed in. The player's copy is retagged only when it is the same song.
        Track fresh = Library.TrackByFingerprint(t.Fingerprint) ?? t;
        _current = fresh;
        if (_player.Current?.Fingerprint == fresh.Fingerprint) _player.Retag(fresh);

        BarTitle.Text = fresh.Title;
        BarMeta.Text = fresh.ArtistOrDash + " · " + fresh.AlbumOrDash;
        ImageSource? cover = Covers.ForAlbum(fresh);
        // The initial glyph is visible only when the album has no cover image.
        string glyph = Ui.Initial(fresh.Album, fresh.Title);
        BarCover.Source = cover;
        BarGlyph.Text = glyph;
        BarGlyph.Visibility = cover == null ? Visibility.Visible : Visibility.Collapsed;

        NowTitle.Text = fresh.Title;
        NowMeta.Text = fresh.ArtistOrDash + " · " + fresh.AlbumOrDash;
        NowCoverBrush.ImageSource = cover;
        NowGlyph.Text = glyph;
        NowGlyph.Visibility = cover == null ? Visibility.Visible : Visibility.Collapsed;

        FillNowInfo(fresh);
    }

    // 专辑/风格/年份/曲序/格式/时长/文件/位置：没有值就不显示这一行
    private void FillNowInfo(Track t)
    {
        // Adds a two-column row, a 66 px label and a value cut off with an ellipsis, and skips
        // blank values entirely.
        void Row(string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var k = new TextBlock { Text = label, FontSize = 11.5,
                Foreground = (Brush)FindResource("Ink45Brush") };
            var v = new TextBlock { Text = value, FontSize = 12,
                Foreground = (Brush)FindResource("InkBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(v, 1);
            row.Children.Add(k);
            row.Children.Add(v);
            NowInfo.Children.Add(row);
        }

        // Rows are appended, so the panel is cleared first; calling this again rebuilds the card
        // instead of doubling it.
        NowInfo.Children.Clear();
        // 这张信息卡只有设置里 nowInfo 为 "1" 时才显示
        NowInfoCard.Visibility = Library.GetSetting("nowInfo") == "1" ? Visibility.Visible : Visibility.Collapsed;
        Row("专辑", t.Album ?? "");
        Row("风格", t.Genre ?? "");
        Row("年份", t.Year?.ToString() ?? "");
        Row("曲序", t.TrackNo?.ToString() ?? "");
        Row("格式", t.QualityText);
        Row("时长", t.DurationMs > 0 ? $"{t.Duration:mm\\:ss}" : "");
        Row("文件", Path.GetFileName(t.Path));
        Row("位置", string.IsNullOrEmpty(t.SourceRoot) ? "" : t.SourceRoot);
    }

    // 设置里拨了「显示曲目信息」：信息卡当场跟着显隐，按正在显示的那首重填
    private void RebuildNowInfo()
    {
        // The card is refilled only when a track is on display.
        NowInfoCard.Visibility = _nowInfoOn ? Visibility.Visible : Visibility.Collapsed;
        if (_current != null) FillNowInfo(_current);
    }

    // 这台电脑现在正在听什么 —— 发给 SyncHub 给别的电脑校准
    // force=false 是高频路径（定时器调）：可以节流
    // force=true 是关键事件（换歌/拖动）：立刻推
    private void PublishSync(TimeSpan pos, bool force = false)
    {
        // Prefers the displayed track, which was re-read from the library, over the player's copy.
        // The play mode and the playing state go out with the position.
        Track? t = _current ?? _player.Current;
        SyncHub.Publish(new SyncHub.SyncState(
            0, t?.Fingerprint, t?.Title, t?.Artist, t?.Album,
            (long)pos.TotalMilliseconds, (long)_player.Length.TotalMilliseconds,
            _player.IsPlaying, Mode, 0), force);
    }

    // 详情页返回：回到它来的那一路
    private void OnNowBack(object sender, RoutedEventArgs e) => SelectPage("all");
    private void OnListBack(object sender, RoutedEventArgs e)
        => SelectPage(_listOrigin switch { "album" => "albums", "artist" => "artists",
            "folder" => "folders", _ => "all" });

    // 「跟听」：把那台电脑的状态落到这台；偏差大则硬校准
    private void ApplyPeerState(SyncHub.PeerState s)
    {
        // States without a fingerprint are ignored; a track missing from the local library is
        // logged and skipped.
        if (string.IsNullOrWhiteSpace(s.Fingerprint)) return;
        Track? t = Library.TrackByFingerprint(s.Fingerprint);
        if (t == null)
        {
            Program.Log($"[sync:follow] 本机曲库里没有这首歌：{s.Fingerprint}");
            return;
        }
        // Opens the file only when the song differs, so updates for the same song do not restart
        // it. If opening fails, the method logs and returns before touching position or play
        // state.
        if (_player.Current?.Fingerprint != t.Fingerprint)
        {
            try { _player.Open(t); } catch (Exception ex) { Program.Log($"[sync:follow] 打不开：{ex.Message}"); return; }
        }
        TimeSpan target = TimeSpan.FromMilliseconds(s.PositionMs);
        // Local 62000 ms against peer 65000 ms is a 3000 ms gap, so there is no seek; against peer
        // 67000 ms the gap is 5000 ms and the position jumps.
        if (Math.Abs(_player.Position.TotalMilliseconds - s.PositionMs) > 4000)
            _player.Position = target;   // 硬切：>4s 才动
        if (s.Playing) _player.Play(); else _player.Pause();
    }

    /// <summary>
    /// Returns the fingerprint, or "" when nothing is playing; the position in whole seconds,
    /// truncated; and a label of title, "@", seconds and a state character, with "无" as the title
    /// when no track is loaded.
    /// </summary>
    internal (string fp, int pos, string label) PeerProbe()
        => (_player.Current?.Fingerprint ?? "",
            (int)_player.Position.TotalSeconds,
            $"{_player.Current?.Title ?? "无"}@{_player.Position.TotalSeconds:0}s{(_player.IsPlaying ? "播" : "停")}");

    // === 歌词 ===

    private void LoadLyric(Track t)
    {
        // Resets every per-song lyric value, including the offset, before anything is loaded.
        _lyric.Clear();
        _lyricIndex = -1; _lyricStyled = false; _lyricOffsetMs = 0;
        // _lyric is the same list for every song: the panel only refreshes when ItemsSource is
        // dropped first, and the desktop line goes blank until the new song's lyric moves.
        LyricList.ItemsSource = null;
        _deskLyric?.SetLine("");
        // The library copy comes first; the sidecar file is read only when the library has
        // nothing.
        string? lrc = Library.LoadLyric(t.Fingerprint);
        // 一曲一份：库里没记录就看文件夹里有没有同名 .lrc，有就收进库（只收一次）
        if (string.IsNullOrWhiteSpace(lrc)) lrc = LyricFromSidecar(t);
        // With no text at all, the empty notice shows and the offset label falls back to its zero
        // text.
        if (string.IsNullOrWhiteSpace(lrc))
        {
            LyricBox.Visibility = Visibility.Collapsed;
            LyricEmpty.Visibility = Visibility.Visible;
            UpdateOffsetLabel();
            return;
        }
        _lyric.AddRange(Lrc.Parse(lrc!));
        // The stored offset is loaded only when the song has lyric text.
        _lyricOffsetMs = Library.LoadLyricOffset(t.Fingerprint);
        LyricList.ItemsSource = _lyric;
        LyricBox.Visibility = Visibility.Visible;
        // If text exists but no timed lines were parsed, the list stays visible and the empty
        // notice shows as well.
        LyricEmpty.Visibility = _lyric.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateOffsetLabel();
        // 容器要等布局跑完才存在 —— 那时再把高亮和行字号套一遍
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Resetting the index to -2 and calling UpdateLyric at Loaded priority applies the
            // highlight and scroll after the containers for the new list have been generated.
            _lyricIndex = -2;
            if (_player.Current != null) UpdateLyric(_player.Position);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // 文件夹里有同名 .lrc 就读出来并收进库；读不出东西返回 null
    private static string? LyricFromSidecar(Track t)
    {
        // Stored with source "file" and a flag saying whether any timed lines parse. Later loads
        // then find it in the library, so the file itself is read only while the library has no
        // text.
        string? txt = Library.ReadSidecarLyric(t.Path);
        if (string.IsNullOrWhiteSpace(txt)) return null;
        Library.SaveLyricText(t.Fingerprint, txt, source: "file",
            hasTimed: Lrc.Parse(txt).Count > 0);
        return txt;
    }

    // 哪里改了这首歌（封面/标签/歌词），悬浮栏和正在听的封面就跟着刷
    private void RefreshPlayingIf(string fingerprint)
    {
        // Acts only on the track now playing. Its info, lyric, list marks and mini view are
        // refreshed, then a sync update is forced.
        if (_player.Current?.Fingerprint != fingerprint) return;
        Track? fresh = Library.TrackByFingerprint(fingerprint);
        if (fresh == null) return;
        _player.Retag(fresh);
        ShowTrackInfo(fresh);
        LoadLyric(fresh);
        RefreshPlayingMarks();
        UpdateMini();
        PublishSync(_player.Position, force: true);
    }

    private void UpdateOffsetLabel()
    {
        if (LyricOffsetText == null) return;
        // 1200 shows "歌词 +1.2s", -400 shows "歌词 -0.4s" and 0 shows the plain label. The method
        // returns quietly when the text element is missing.
        LyricOffsetText.Text = _lyricOffsetMs == 0 ? "歌词对轴"
            : $"歌词 {(_lyricOffsetMs > 0 ? "+" : "")}{_lyricOffsetMs / 1000.0:0.0}s";
    }

    private void OnLyricEarlier(object sender, RoutedEventArgs e) => ShiftLyric(-200);
    private void OnLyricLater(object sender, RoutedEventArgs e) => ShiftLyric(200);

    // 这首的歌词整体早/晚 200ms；桌面歌词也跟着动，不用重开
    private void ShiftLyric(int deltaMs)
    {
        if (_lyric.Count == 0) { BarMeta.Text = "这首还没有歌词，先右键「在线下歌词」"; return; }
        // Clamped to ±5000. At 4900, +200 gives 5000; at 5000, another +200 also gives 5000, so
        // the method returns with nothing saved.
        int next = Math.Clamp(_lyricOffsetMs + deltaMs, -5000, 5000);
        if (next == _lyricOffsetMs) return;   // 顶到头了
        _lyricOffsetMs = next;
        string? fp = _current?.Fingerprint;
        // Saved under the displayed track's fingerprint, so the shift persists for that song only.
        if (fp != null) Library.SaveLyricOffset(fp, _lyricOffsetMs);
        UpdateOffsetLabel();
        // Forces restyling so the new offset takes effect on the current line right away.
        _lyricIndex = -2;
        UpdateLyric(_player.Position);
        BarMeta.Text = $"歌词对轴 {(_lyricOffsetMs > 0 ? "+" : "")}{_lyricOffsetMs / 1000.0:0.0}s";
    }

    // 高频路径（定时器/事件触发）：只在换行或还没套好样式时才重扫容器
    private void UpdateLyric(TimeSpan pos)
    {
        HighlightDetailLyric();
        if (_lyric.Count == 0) return;
        // A positive offset delays lines: at 10.0 s with +1200 ms the lookup uses 8.8 s. Results
        // below zero are held at zero near the start.
        TimeSpan adj = pos - TimeSpan.FromMilliseconds(_lyricOffsetMs);
        if (adj < TimeSpan.Zero) adj = TimeSpan.Zero;
        int idx = Lrc.IndexAt(_lyric, adj);
        if (idx == _lyricIndex && _lyricStyled) return;   // 没换行且已套好样式，不用再扫一遍容器
        _lyricIndex = idx;
        // False when no containers exist yet, which makes the next tick try again.
        _lyricStyled = HighlightLyric(idx);
        if (ShotMode) Program.Log($"[shot] lyric idx={idx} styled={_lyricStyled} lines={_lyric.Count} pos={adj.TotalSeconds:0.0}");
        // The desktop window changes only while visible and only for a real line index, so before
        // the first line it keeps the old text.
        if (_deskLyric is { IsVisible: true } && idx >= 0 && idx < _lyric.Count)
            _deskLyric.SetLine(_lyric[idx].Text);
    }

    // 桌面上的悬浮歌词窗

    public void ToggleDesktopLyric()
    {
        // Created on first use with this window as Host. Hide keeps it for reuse, while closing it
        // clears the field so the next toggle builds a new one.
        if (_deskLyric == null)
        {
            _deskLyric = new DesktopLyric { Host = this };
            _deskLyric.Closed += (_, _) => _deskLyric = null;
        }
        if (_deskLyric.IsVisible) { _deskLyric.Hide(); BarMeta.Text = "桌面歌词已关"; return; }
        // The current line is set before Show so the window does not open blank.
        if (_lyricIndex >= 0 && _lyricIndex < _lyric.Count) _deskLyric.SetLine(_lyric[_lyricIndex].Text);
        _deskLyric.Show();
        BarMeta.Text = "桌面歌词已开 · 双击歌词收起";
    }

    // 歌词样式（字号/字体/行距）改了 → 设置页得重刷
    internal void NotifyLyricStyle()
    {
        if (_page == "settings") SelectPage("settings");   // 重开设置页才会刷新范例
    }

    // 打开播放界面时：歌词容器得等布局完才存在；最多试几轮，直到样式真到位
    private void EnsureLyricStyled()
    {
        // At most four rounds, stopping once any line container has been styled.
        if (_player.Current == null) return;
        for (int i = 0; i < 4 && !_lyricStyled; i++)
        {
            _lyricIndex = -2;
            UpdateLyric(_player.Position);
            WaitForLayout();
            // An empty Invoke at Loaded priority returns only after the dispatcher has run the
            // higher-priority work queued ahead of it, layout included.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    // 一个歌词容器都还没生成就返回 false，让上层补布局后重套
    private bool HighlightLyric(int index)
    {
        // Goes through every line. Items without a generated container are skipped, a
        // ContentPresenter is unwrapped to its first child, and only TextBlocks are styled: 17
        // with the accent brush for the current line and 15.5 for the rest.
        bool styled = false;
        for (int i = 0; i < _lyric.Count; i++)
        {
            if (LyricList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement c) continue;
            if (c is ContentPresenter cp && VisualTreeHelper.GetChildrenCount(cp) > 0)
                c = (FrameworkElement)VisualTreeHelper.GetChild(cp, 0);
            if (c is not TextBlock tb) continue;
            styled = true;
            tb.Foreground = (Brush)FindResource(i == index ? "AccentBrush" : "Ink45Brush");
            tb.FontSize = i == index ? 17d : 15.5;
        }
        if (index >= 0 && LyricList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement cur)
        {
            try
            {
                // Centres the current line: y 400, viewport 300 and height 24 give 400 - 150 + 12
                // = 262, with the result never below 0. TransformToAncestor throws when the
                // element is not under the list, and that case is ignored.
                double y = cur.TransformToAncestor(LyricList).Transform(new Point(0, 0)).Y;
                LyricBox.ScrollToVerticalOffset(Math.Max(0, y - LyricBox.ViewportHeight / 2 + cur.ActualHeight / 2));
            }
            catch { }
        }
        return styled;
    }

    private void UpdateNow()
    {
        if (_player.Current is { } t) ShowTrackInfo(t);
    }

    // === 悬浮栏控制 ===

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        // With nothing loaded, the button starts a random track instead. When the toggle leaves
        // playback paused, progress is saved so the pause point survives a restart.
        if (_player.Current == null) { PlayRandom(); return; }
        _player.Toggle();
        if (!_player.IsPlaying) SaveProgressNow(finished: false);
    }

    private void OnPrev(object sender, RoutedEventArgs e) => OnPrev();

    private void OnNext(object sender, RoutedEventArgs e) => Next();

    private void OnMode(object sender, RoutedEventArgs e)
    {
        // Cycles 顺序 → 随机 → 单曲 → 列表 → 顺序; any unrecognised value goes to 顺序.
        Mode = Mode switch { "顺序" => "随机", "随机" => "单曲", "单曲" => "列表", _ => "顺序" };
        UpdateModeGlyph();
    }

    private void UpdateModeGlyph()
    {
        // The default glyph covers both "列表" and unrecognised values.
        ModeGlyph.Text = Mode switch { "顺序" => "→", "随机" => "⤨", "单曲" => "↻", _ => "☰" };
        ModeButton.ToolTip = "当前播放模式：" + Mode + "（点一下切换）";
    }

    private void OnVolumeMute(object sender, RoutedEventArgs e)
    {
        // Anything above 0.001 counts as audible and is remembered before zeroing. Unmuting
        // restores that value, or 0.85 when none was kept. Both paths go through the slider, so
        // OnVolumeChanged applies them to the player.
        if (VolumeSlider.Value > 0.001)
        {
            _lastVolume = (float)VolumeSlider.Value;
            VolumeSlider.Value = 0;
        }
        else
        {
            VolumeSlider.Value = _lastVolume <= 0 ? 0.85 : _lastVolume;
        }
    }

    private void OnSleepMenu(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // A new menu is built on every open, with a check mark on the current choice; option 0
        // turns the timer off.
        foreach (int opt in new[] { 0, 15, 30, 60, 90 })
        {
            string label = opt == 0 ? "关闭" : $"{opt} 分钟";
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = _sleepMinutes == opt };
            item.Click += (_, _) => SetSleepTimer(opt);
            menu.Items.Add(item);
        }
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
    }

    private void SetSleepTimer(int minutes)
    {
        _sleepMinutes = minutes;
        // Minutes become the seconds remaining. Choosing 0 stops the timer and restores the idle
        // glyph.
        _sleepLeft = minutes * 60;
        if (minutes <= 0)
        {
            _sleepTimer?.Stop();
            SleepGlyph.Text = "◷";
            BarMeta.Text = "定时关闭已取消";
        }
        else
        {
            if (_sleepTimer == null)
            {
                // The timer and its Tick handler are created once, so choosing a new time never
                // adds a second handler.
                _sleepTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _sleepTimer.Tick += (_, _) =>
                {
                    _sleepLeft--;
                    if (_sleepLeft <= 0)
                    {
                        _sleepTimer?.Stop();
                        _player.Pause();
                        _sleepMinutes = 0;
                        SleepGlyph.Text = "◷";
                        BarMeta.Text = "定时到，已暂停";
                    }
                    else
                    {
                        var t = TimeSpan.FromSeconds(_sleepLeft);
                        // For example, 5400 s is 1.5 h and shows "1h"; 1790 s is 29.83 min and the
                        // "0" format rounds it to "30m".
                        SleepGlyph.Text = t.TotalHours >= 1 ? $"{(int)t.TotalHours}h" : $"{t.TotalMinutes:0}m";
                    }
                };
            }
            // Stopping before starting makes the first tick come a full second after this choice.
            _sleepTimer.Stop(); _sleepTimer.Start();
            SleepGlyph.Text = $"{minutes}m";
            BarMeta.Text = $"{minutes} 分钟后暂停";
        }
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Writes made by code under _loading do not reach the player here.
        if (_loading) return;
        _player.Volume = (float)e.NewValue;
    }

    // 上回存下的音量（没存过就 0.85）放到滑块和播放器上；这一下是代码写的，不算用户拖
    private void ApplySavedVolume()
    {
        // Parsed with the invariant culture. An unparsable value, or one outside 0–1 such as
        // "1.2", falls back to 0.85. Since the slider write is ignored under _loading, the player
        // volume is set directly.
        float v = float.TryParse(Library.GetSetting("volume"), System.Globalization.NumberStyles.Float,
                      System.Globalization.CultureInfo.InvariantCulture, out var f) && f >= 0 && f <= 1 ? f : 0.85f;
        _loading = true;
        VolumeSlider.Value = v;
        _loading = false;
        _player.Volume = v;
    }

    /// <summary>
    /// Debounce like RememberQueue: each change restarts the 600 ms timer, so a drag ends in one
    /// save 600 ms after the last change.
    /// </summary>
    private void RememberVolume(float v)
    {
        // Only the latest value is kept; earlier ones in the same burst are dropped.
        _pendingVol = v;
        if (_volumeSave == null)
        {
            _volumeSave = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // The Tick stops its own timer, so each burst of changes saves only once.
            _volumeSave.Tick += (_, _) => { _volumeSave.Stop(); FlushVolume(); };
        }
        _volumeSave.Stop();
        _volumeSave.Start();
    }

    // 连同时间戳一起存：云端恢复时按它判断哪台后设置的音量
    private void FlushVolume()
    {
        // -1 means nothing is pending, so a second flush writes nothing. With the "0.###" format,
        // 0.8512 is stored as "0.851"; the time stored alongside is UTC Unix milliseconds.
        if (_pendingVol < 0) return;
        Library.SetSetting("volume", _pendingVol.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        Library.SetSetting("volumeAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        _pendingVol = -1f;
    }

    /// <summary>
    /// The wheel band is the volume slider plus 6 px on each side and 10 px above and below, the
    /// same margins as the seek band's sides and top.
    /// </summary>
    private bool InVolumeBand(Point p)
        => p.X >= -6 && p.X <= VolumeSlider.ActualWidth + 6 && p.Y >= -10 && p.Y <= VolumeSlider.ActualHeight + 10;

    // 窗口快捷键：空格 播放/暂停，← → 退/进 5 秒，Ctrl+← → 上一首/下一首
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Text boxes, password boxes and buttons are identified by the original event source. Keys
        // with no action return without Handled, so they keep their usual behaviour.
        var src = e.OriginalSource;
        string action = KeyAction(e.Key, (Keyboard.Modifiers & ModifierKeys.Control) != 0,
            src is TextBoxBase or PasswordBox, src is ButtonBase, _player.HasTrack);
        switch (action)
        {
            case "播放/暂停": OnPlayPause(this, e); break;
            case "上一首": OnPrev(); break;
            case "下一首": Next(); break;
            case "后退5秒":
            case "前进5秒":
                double step = action == "后退5秒" ? -5 : 5;
                // Clamped to the track: at 3 s, stepping back lands on 0.
                SeekToPublic(TimeSpan.FromSeconds(Math.Clamp(_player.Position.TotalSeconds + step, 0, _player.Length.TotalSeconds)));
                break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Maps a key to the action name, or "" to leave the key alone. In a text box every key is
    /// left to typing; on a button Space belongs to the button; the seek and skip keys need a
    /// track.
    /// </summary>
    private static string KeyAction(Key key, bool ctrl, bool inTextBox, bool onButton, bool hasTrack)
    {
        // Space works with or without Ctrl; any key other than Space, Left and Right returns "".
        if (inTextBox) return "";
        if (key == Key.Space) return onButton ? "" : "播放/暂停";
        if (!hasTrack || key is not (Key.Left or Key.Right)) return "";
        if (ctrl) return key == Key.Left ? "上一首" : "下一首";
        return key == Key.Left ? "后退5秒" : "前进5秒";
    }

    /// <summary>
    /// A click also jumps: the drag starts at the point pressed.
    /// </summary>
    private void OnSeekDown(object sender, MouseButtonEventArgs e)
    {
        if (_player.Current == null) return;
        if (_seeking) return;   // WM_LBUTTONDOWN 那条路已经接管过了，别重复开始
        StartSeek();
        SeekDragToX(e.GetPosition(SeekSlider).X);
        e.Handled = true;
    }

    private void StartSeek()
    {
        // The slider maximum is refreshed under _loading. The target starts at the current value,
        // so releasing without moving keeps the position, and mouse capture keeps move events
        // coming after the pointer leaves the slider.
        _loading = true; SeekSlider.Maximum = Math.Max(1, _player.Length.TotalSeconds); _loading = false;
        _seeking = true;
        _seekPressedSeen = false;
        _seekWatchTicks = 0;
        _seekTarget = SeekSlider.Value;
        _seekWatch.Start();   // 看门狗：丢了鼠标抬起就自己结束，别让手柄钉死
        bool captured = SeekSlider.CaptureMouse();
        SeekTrace($"[seek-ui] 按下 宽={SeekSlider.ActualWidth:0} 高={SeekSlider.ActualHeight:0} 值={SeekSlider.Value:0} 捕获成功={captured}");
    }

    private void SeekDragToX(double x)
    {
        // Only the slider and the time text move during a drag; the player's position changes in
        // EndSeek.
        _seekTarget = ValueAt(x, SeekSlider.ActualWidth, SeekSlider);
        SeekSlider.Value = _seekTarget;
        PosText.Text = Fmt(TimeSpan.FromSeconds(_seekTarget));
    }

    private void OnSeekMove(object sender, MouseEventArgs e)
    {
        if (!_seeking) return;
        // A move with the button up ends the drag only after a pressed move has been seen;
        // otherwise the drag stays open.
        if (e.LeftButton != MouseButtonState.Pressed) { if (_seekPressedSeen) EndSeek(commit: true); return; }
        _seekPressedSeen = true;
        if (!_seekMoveLogged)
        {
            _seekMoveLogged = true;
            SeekTrace($"[seek-ui] 首次拖动 x={e.GetPosition(SeekSlider).X:0} 目标={_seekTarget:0}");
        }
        SeekDragToX(e.GetPosition(SeekSlider).X);
        e.Handled = true;
    }

    private static void SeekTrace(string s)
    {
        try
        {
            // Appends a line with a millisecond time to seek-ui.log under the roaming application
            // data folder, creating the folder first. File errors are ignored, and the message
            // still goes to Program.Log.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Elteren", "seek-ui.log");
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.AppendAllText(p, $"{DateTime.Now:HH:mm:ss.fff} {s}\n");
        }
        catch { }
        Program.Log(s);
    }

    // 底层兜底：在窗口消息层接管进度条附近的左键按下 ——
    // WPF 的点击到不了 Slider 时（比如点在手柄上，或浮在条子上的时长标签上）也能拖起来
    private nint SeekWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_LBUTTONDOWN = 0x0201;
        if (msg == WM_LBUTTONDOWN && !_seeking && _player.Current != null)
        {
            // The low and high 16 bits of lParam are the signed client x and y in physical pixels.
            // At 200% scaling, a raw x of 800 becomes 400 DIP before the conversion to slider
            // coordinates.
            long raw = lParam.ToInt64();
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // 客户区坐标是物理像素，要换成 DIP 再比（200% 屏差一倍）
            double dx = (short)(raw & 0xFFFF) / dpi.DpiScaleX;
            double dy = (short)((raw >> 16) & 0xFFFF) / dpi.DpiScaleY;
            Point p = SeekSlider.PointFromScreen(PointToScreen(new Point(dx, dy)));
            const double padX = 6, padY = 10;
            // The hit band reaches 6 px past each end, 10 px above the slider and 22 px below it.
            bool hits = p.X >= -padX && p.X <= SeekSlider.ActualWidth + padX
                && p.Y >= -padY && p.Y <= SeekSlider.ActualHeight + 22;
            // Only presses in a wider band, from 60 px above to 120 px below, are logged.
            if (p.Y > -60 && p.Y < SeekSlider.ActualHeight + 120)
                SeekTrace($"[seek-ui] WM按下 x={p.X:0} y={p.Y:0} 接管={hits}");
            if (hits)
            {
                StartSeek();
                SeekDragToX(p.X);
                // Marking the message handled keeps WPF from also raising the mouse-down for it.
                handled = true;
            }
        }
        return 0;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook can be added only once the window has its HwndSource, which happens here.
        if (PresentationSource.FromVisual(this) is HwndSource src) src.AddHook(SeekWndProc);
    }

    private void OnSeekUp(object sender, MouseButtonEventArgs e)
    {
        // Builds a diagnostic chain of up to six element names under the pointer, then commits the
        // drag.
        var hit = new List<string>();
        try
        {
            var res = VisualTreeHelper.HitTest(this, e.GetPosition(this));
            for (DependencyObject? d = res?.VisualHit; d != null; d = VisualTreeHelper.GetParent(d))
                hit.Add(d.GetType().Name + (d is FrameworkElement fe && fe.Name.Length > 0 ? "#" + fe.Name : ""));
        }
        catch { }
        SeekTrace($"[seek-ui] 抬起 提交目标={_seekTarget:0} 播放器={_player.Position.TotalSeconds:0} " +
            $"拖动中={_seeking} 捕获={System.Windows.Input.Mouse.Captured?.GetType().Name ?? "无"} " +
            $"命中链={string.Join(" < ", hit.Take(6))}");
        EndSeek(commit: true);
        e.Handled = true;
    }

    // 捕获丢了：不在这里结束拖动，交给窗口层和看门狗收尾
    private void OnSeekCaptureLost(object sender, MouseEventArgs e)
    {
        if (_seeking) Program.Log("[seek] 捕获中途丢了，交给窗口层和看门狗收尾");
    }

    private void EndSeek(bool commit)
    {
        // A repeated call returns at once. The player is moved only when committing, when not
        // under _loading and when a track exists. UpdatePosition then runs with _seeking cleared,
        // redrawing the slider from the player's real position.
        if (!_seeking) return;
        _seeking = false;
        _seekWatch.Stop();
        try { SeekSlider.ReleaseMouseCapture(); } catch { }
        if (commit && !_loading && _player.HasTrack) _player.Position = TimeSpan.FromSeconds(_seekTarget);
        PublishSync(_player.Position, force: true);   // 拖动落点：关键事件，立刻推
        UpdatePosition(_player.Position);
    }

    // 鼠标横坐标 → Slider value（让进度条支持点击跳转）
    internal static double ValueAt(double x, double width, Slider s)
    {
        // Below 11 px of width the current value is returned unchanged. A 5 px margin on each side
        // maps onto the ends: width 210 and x 105 give 100 / 200 = 0.5, which is 120 s on a 240 s
        // track, and any x below 5 gives the minimum.
        if (width <= 10) return s.Value;
        double pad = 5;   // 左右留白
        double ratio = Math.Clamp((x - pad) / (width - pad * 2), 0, 1);
        return s.Minimum + ratio * (s.Maximum - s.Minimum);
    }
}
