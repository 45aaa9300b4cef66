/*
 * Runs the main window's startup, player wiring, seek and volume input, and the track detail
 * drawer where one track's stored metadata, cover and lyrics are edited. The constructor loads a
 * first window of 600 tracks, reads settings, routes player events onto the UI thread, and then
 * restores the queue and the last played track. EnsureFull swaps that window for the whole library
 * when a feature needs every track. The drawer keeps its track in _detail and re-reads it from
 * Library by fingerprint after each change. A candidate apply first stores a Snapshot in
 * _detailUndo, which Undo writes back and Save or Clear discard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Elteren;

public partial class MainWindow
{
    // 资料补全面板里的歌词预览。
    private List<LyricLine> _detailLyricViews = new();

    // 最近一次查到的补全候选。
    private List<Candidate> _detailCandidates = new();

    /// <summary>
    /// When true, AutoFillAsync returns at once, so the daily library pass is skipped.
    /// </summary>
    public bool ShotMode { get; set; }
    /// <summary>
    /// Read-only views of the player and lyric state for code outside this class.
    /// </summary>
    public Player Player => _player;
    public Track? Current => _player.Current;
    public TimeSpan Position => _player.Position;
    public TimeSpan Length => _player.Length;
    public bool IsPlaying => _player.IsPlaying;
    public IReadOnlyList<LyricLine> Lyric => _lyric;
    public int LyricIndex => _lyricIndex;

    private readonly Player _player = new();
    /// <summary>
    /// Starts with empty lists so members can be read before LoadLibrary replaces the whole object.
    /// </summary>
    private LibraryData _data = new()
    {
        DbPath = "", Tracks = new List<Track>(), Albums = new List<AlbumGroup>(), Sources = new List<SourceInfo>(),
    };
    /// <summary>
    /// Holds the 600-track window after LoadLibrary and every track after EnsureFull; _fullLoaded
    /// tells which one it is.
    /// </summary>
    private readonly List<Track> _all = new();
    private List<Track> _view = new();
    private string _viewTitle = "全部";
    private readonly List<LyricLine> _lyric = new();
    /// <summary>
    /// -1 means no lyric line is current yet.
    /// </summary>
    private int _lyricIndex = -1;
    /// <summary>
    /// Polls the mouse while a seek drag runs, so the drag still ends when the button-up event
    /// never arrives.
    /// </summary>
    private readonly DispatcherTimer _seekWatch = new();
    private float _lastVolume = 0.85f;
    private string _skin = "纸墨编辑";
    private string _page = "all";
    private string _organizeRoot = "";
    private string _organizeLayout = "album";
    private string _organizeNaming = "title";
    private List<Library.GroupSummary> _artistAll = new();
    private List<(string SourceId, string RootPath, string RootLabel, string Dir, int TrackCount)> _folderAll = new();
    private readonly List<string> _lanUrls = new();
    private string _flash = "";
    private List<Library.PlaylistInfo> _playlists = new();
    private readonly ObservableCollection<Track> _queue = new();
    private bool _restoreLast = true;
    private bool _pinned = true;
    private string _subPlain = "";
    public string Mode { get; private set; } = "顺序";
    private readonly TrayColors _trayColors = new();
    private float _pendingVol = -1f;
    private List<RemoteStore> _stores = new();
    private string _needle = "";
    private List<Track> _fixed = new();
    private string _listOrigin = "";
    private readonly ObservableCollection<Track> _paged = new();
    private int _lastBatch = -1;
    private readonly ObservableCollection<AlbumGroup> _albumsPaged = new();
    private List<AlbumGroup> _albumsAll = new();
    private TextBlock _updateResult = NewResultLine();
    /// <summary>
    /// The library's track count from Library.TotalTracks, or 0 when the database file is missing;
    /// it can exceed _all.Count while only the window is loaded.
    /// </summary>
    private int _total;
    private bool _fullLoaded;
    /// <summary>
    /// Set by RestoreLast, then taken and cleared by ApplyPendingRestore, so the track is opened
    /// only once.
    /// </summary>
    private Track? _pendingRestore;
    /// <summary>
    /// While true, OnRailChanged ignores selection changes.
    /// </summary>
    private bool _railSync;
    // 抽屉里开着的那首；套用候选前照的那份（撤回用）；歌词预览亮着的那行
    private Track? _detail;
    /// <summary>
    /// Null means there is nothing to undo; only ApplyCandidateAsync sets it.
    /// </summary>
    private Snapshot? _detailUndo;
    /// <summary>
    /// Reset to -1 on each lyric load; HighlightDetailLyric restyles only when the index it
    /// computes differs from this value.
    /// </summary>
    private int _detailLyricIndex = -1;

    public MainWindow()
    {
        InitializeComponent();
        Width = 1304;
        Height = 820;
        // Preview routing lets OnKeyDown see keys before child controls handle them.
        PreviewKeyDown += OnKeyDown;

        // 进度条拖拽的移动 / 松手 / 按下在窗口层统一接，已处理过的事件也要收到。
        AddHandler(MouseMoveEvent,
            new System.Windows.Input.MouseEventHandler((_, e) => OnSeekMove(this, e)), true);
        AddHandler(MouseLeftButtonUpEvent,
            new System.Windows.Input.MouseButtonEventHandler((_, e) => OnSeekUp(this, e)), true);
        // Ignores presses while a drag is already running or when no track is loaded. Positions
        // are measured relative to SeekSlider, so the slider's top-left is (0,0).
        AddHandler(MouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler((_, e) =>
        {
            if (_seeking || _player.Current is null) return;
            var p = e.GetPosition(SeekSlider);
            var h = SeekSlider.ActualHeight;
            var w = SeekSlider.ActualWidth;
            // Presses in the band 22 to 90 px below the slider are only logged as rejected. For
            // example, with h=20 a press at y=60 is logged and then refused by the next check.
            if (p.Y > h + 22 && p.Y < h + 90)
                SeekTrace($"[seek-ui] 按下被拒 x={p.X:0} y={p.Y:0} 带高={h:0} 带宽={w:0}");
            // Accepts a press from 6 px outside either end and from 10 px above to 22 px below the
            // slider. With w=400, x=404 starts a seek and x=410 does not.
            if (p.X < -6 || p.X > w + 6 || p.Y < -10 || p.Y > h + 22) return;
            OnSeekDown(SeekSlider, e);
        }), true);

        // 拖动中每 150ms 看一眼左键：松手或按满约 3 秒都收尾。
        _seekWatch.Interval = TimeSpan.FromMilliseconds(150);
        // Because && short-circuits, the counter only grows while the button is held. 20 ticks of
        // 150 ms is about 3 s, so a held button still ends the seek there, and a released one ends
        // it on the next tick.
        _seekWatch.Tick += (_, _) =>
        {
            if (System.Windows.Input.Mouse.PrimaryDevice.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                && ++_seekWatchTicks < 20) return;
            EndSeek(true);
        };

        // Runs before LoadLibrary, so the first read of the library sees its result.
        Library.RepairText();
        LoadLibrary();
        // Only a stored "0" turns these options off; a missing setting or any other value leaves
        // them on.
        _restoreLast = Library.GetSetting("restoreLast") != "0";
        _pinned = Library.GetSetting("pinned") != "0";
        _organizeRoot = Library.GetSetting("organizeRoot") ?? "";
        // A missing setting falls back to the same defaults the fields start with.
        _organizeLayout = Library.GetSetting("organizeLayout") ?? "album";
        _organizeNaming = Library.GetSetting("organizeNaming") ?? "title";
        var savedSkin = Library.GetSetting("skin");
        // Applies the saved skin only when it matches a key in SkinSets; otherwise the window
        // keeps its current skin.
        if (!string.IsNullOrWhiteSpace(savedSkin) && SkinSets.Keys.Any(k => k.Key == savedSkin))
            ApplySkin(savedSkin);

        // Player events can be raised off the UI thread. Dispatcher.Invoke runs the handler on the
        // UI thread and blocks the raising thread until it finishes; the peer push uses
        // BeginInvoke and does not wait.
        _player.StateChanged += () => Dispatcher.Invoke(new Action(OnPlayerState));
        _player.PositionChanged += p => Dispatcher.Invoke(new Action(() => OnPlayerPosition(p)));
        _player.TrackEnded += () => Dispatcher.Invoke(new Action(OnTrackEnded));
        SyncHub.FollowPush += s => Dispatcher.BeginInvoke(new Action<SyncHub.PeerState>(ApplyPeerState), s);

        // Runs before the ValueChanged handler is attached, so any slider change it makes does not
        // go through that handler.
        ApplySavedVolume();
        VolumeSlider.ValueChanged += (_, e) =>
        {
            // Skips the player update and RememberVolume while _loading is set.
            if (_loading) return;
            _player.Volume = (float)e.NewValue;
            RememberVolume((float)e.NewValue);
        };
        // Writes out any volume that RememberVolume has not stored yet when the window closes.
        Closed += (_, _) => FlushVolume();
        PreviewMouseWheel += (_, e) =>
        {
            if (!InVolumeBand(e.GetPosition(VolumeSlider))) return;
            // Each wheel notch moves the volume by 0.05 within 0 to 1; 0.98 plus one notch up
            // becomes 1.0. Setting Value fires ValueChanged, which passes the volume to the
            // player.
            VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + (e.Delta > 0 ? 0.05 : -0.05), 0.0, 1.0);
            e.Handled = true;
        };

        // Restored before CollectionChanged is subscribed, so refilling the queue does not save it
        // back straight away.
        RestoreQueue();
        _queue.CollectionChanged += (_, _) => RememberQueue();
        Closed += (_, _) => FlushQueue();

        // The rail and page are selected, then the last track is shown and opened, in that order,
        // since ApplyPendingRestore consumes what RestoreLast stored.
        SelectRail("all");
        SelectPage("all");
        _playlists = Library.Playlists();
        RebuildRail("all", null);
        UpdateModeGlyph();
        RestoreLast();
        ApplyPendingRestore();
        Ui.ApplyIcon(this);
        BuildTray();
        // Runs after the window has loaded, so the daily pass doesn't hold up construction.
        Loaded += async (_, _) => await AutoFillAsync();
    }

    /// <summary>每天第一次打开时，把整个曲库过一遍自动补资料和歌词。</summary>
    private async Task AutoFillAsync()
    {
        // Returns at once in ShotMode or when the autoFill setting is "0".
        if (ShotMode || Library.GetSetting("autoFill") == "0") return;
        // The date is stored before the run starts, so a failed or interrupted run still counts as
        // today's pass and won't repeat until the date changes.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (Library.GetSetting("autoFillLast") == today) return;
        Library.SetSetting("autoFillLast", today);
        // Keeps the bar text so it can be put back after the progress messages overwrite it.
        var idleMeta = BarMeta.Text;
        // The pass needs every track, not just the 600-track window.
        EnsureFull();
        // The callback shows progress as "i/total · title" in the bottom bar.
        var r = await AutoFill.RunAsync(_all, 24,
            (i, total, t) => BarMeta.Text = $"自动补全 {i}/{total} · {t.Title}");
        BarMeta.Text = idleMeta;
        // Reloads the view only when at least one track got metadata or lyrics.
        if (r.Applied > 0 || r.Lyriced > 0)
        {
            Program.Log($"[auto-fill] 补资料 {r.Applied} 首、补歌词 {r.Lyriced} 首");
            ReloadKeepingView();
        }
    }

    /// <summary>读库：先只取前 600 首和专辑汇总，全量等用到时再由 EnsureFull 补。</summary>
    private void LoadLibrary()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var exists = Library.DbExists();
        var lyricCount = Library.MetaCounts().Lyrics;
        // A missing database gives 0 tracks and an error text instead of an exception.
        _total = exists ? Library.TotalTracks() : 0;
        _data = new LibraryData
        {
            DbPath = Library.DbPath,
            Tracks = new List<Track>(),
            Albums = exists ? BuildAlbumGroups(Library.AlbumSummaries()) : new List<AlbumGroup>(),
            Sources = exists ? Library.Sources() : new List<SourceInfo>(),
            LyricCount = lyricCount,
            Error = exists ? null : "找不到库文件：" + Library.DbPath,
        };
        // Clears _fullLoaded and _all first, so a reload doesn't keep the old full list or append
        // to it.
        _fullLoaded = false;
        _all.Clear();
        if (exists) _all.AddRange(Library.LoadTracks(0, 600));
        ShowListPage(ListMode.All, "全部", _total, "", null, "");
        ShowAlbumsPage();
        RefreshPlayingMarks();
        Program.Log($"[load] total={_total} window={_all.Count} albums={_data.Albums.Count} ms={sw.ElapsedMilliseconds}");
        CountText.Text = $"曲库 {_total} 首";
        // The load error is shown as an extra text line in PlainBody, together with the database
        // path.
        if (_data.Error is not null)
        {
            PlainBody.Children.Add(new TextBlock
            {
                Text = "读库失败：" + _data.Error + "\n" + _data.DbPath,
                Foreground = (System.Windows.Media.Brush)this.FindResource("Ink45Brush"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
            });
        }
    }

    /// <summary>
    /// One AlbumGroup per summary; the summary's Count becomes Total.
    /// </summary>
    private static List<AlbumGroup> BuildAlbumGroups(List<Library.GroupSummary> summaries)
        => summaries.Select(s => new AlbumGroup
        {
            Name = s.Name, Artist = s.Artist, Total = s.Count, Codec = s.Codec, Fingerprint = s.Fingerprint,
        }).ToList();

    /// <summary>
    /// Safe to call repeatedly: after the first full load it returns at once. The Clear keeps the
    /// earlier window's tracks from being added twice.
    /// </summary>
    private void EnsureFull()
    {
        if (_fullLoaded) return;
        _all.Clear();
        _all.AddRange(Library.LoadAll());
        _fullLoaded = true;
    }

    /// <summary>
    /// Shows the track's info at once but only stores it for opening; ApplyPendingRestore does the
    /// actual open.
    /// </summary>
    private void RestoreLast()
    {
        if (!_restoreLast) return;
        var t = Library.LastPlayed();
        if (t is null) return;
        ShowTrackInfo(t);
        _pendingRestore = t;
    }

    /// <summary>
    /// The field is cleared before the open, so a second call does nothing.
    /// </summary>
    private void ApplyPendingRestore()
    {
        if (_pendingRestore is null) return;
        var t = _pendingRestore;
        _pendingRestore = null;
        // A failed open or seek is swallowed, so startup still shows the track's info and lyric.
        try
        {
            _player.Open(t);
            _player.Position = TimeSpan.FromMilliseconds(t.PositionMs);
        }
        catch { }
        // Keeps the fingerprint and position of the restored track in _savedFp and _savedAt.
        _savedFp = t.Fingerprint;
        _savedAt = t.PositionMs;
        ShowTrackInfo(t);
        LoadLyric(t);
    }

    private void OnRailChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by code while _railSync is set are ignored here.
        if (_railSync) return;
        if (Rail.SelectedItem is not ListBoxItem item) return;
        var page = item.Tag as string ?? "all";
        // An item tagged "!" does not navigate; the rail is set back to the current page.
        if (page == "!")
        {
            SelectRail(_page);
            return;
        }
        SelectPage(page);
    }

    /// <summary>
    /// The title is always replaced. Artist and album are replaced only when the candidate has
    /// them, and the year only when it is above 0.
    /// </summary>
    private void PrefillDetailFields(Candidate c)
    {
        DfTitle.Text = c.Title;
        if (!string.IsNullOrWhiteSpace(c.Artist)) DfArtist.Text = c.Artist;
        if (!string.IsNullOrWhiteSpace(c.Album)) DfAlbum.Text = c.Album;
        if (c.Year is { } y && y > 0) DfYear.Text = y.ToString();
    }

    // 套用一条候选：搜专辑补封面 + 年份 → 存 → 去缓存下载封面。
    private async Task ApplyCandidateAsync(Track t, Candidate c, bool automatic = false)
    {
        // The snapshot is taken before the first await, so undo gets the values from before this
        // apply.
        _detailUndo = SnapshotOf(t);
        var (cover, year) = await Online.FetchAlbumExtraAsync(c);
        // Year priority is the fetched year, then the candidate's, then the track's own; a null
        // fetch with a candidate year of 2001 stores 2001. The last argument is 0 for an automatic
        // apply and 1 for a click.
        Library.SaveDetail(
            t.Fingerprint, c.Title, c.Artist, c.Album,
            year ?? c.Year ?? t.Year, t.TrackNo, c.Genre ?? t.Genre,
            cover, automatic ? 0 : 1);
        // The cover is cached only when a non-empty cover was fetched.
        if (cover is { Length: > 0 }) await Online.CacheCoverAsync(cover);
        // Clears cached cover images before the reload, so views read the new cover.
        Covers.Forget();
        ReloadKeepingView();
        RefreshDetailIfOpen();
        RefreshPlayingIf(t.Fingerprint);
        RedrawCandidates();
        var had = !string.IsNullOrEmpty(cover);
        DfNote.Text = $"已套用「{c.Title}」{(had ? "（含封面）" : "")}。要改就点「保存」，点「撤回这次补全」退回原样。";
        DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
        DfNote.Visibility = System.Windows.Visibility.Visible;
        DfUndo.Visibility = System.Windows.Visibility.Visible;
    }

    // 候选卡：点整卡 = 套用。
    private UIElement CandidateCard(Track t, Candidate c)
    {
        // The whole card is the click target, and the hand cursor is set on its content.
        var body = new StackPanel { Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        var card = new Border
        {
            Padding = new System.Windows.Thickness(10, 8, 10, 8), CornerRadius = new System.Windows.CornerRadius(6),
            Background = (System.Windows.Media.Brush)this.FindResource("SurfaceBrush"),
            BorderBrush = (System.Windows.Media.Brush)this.FindResource("LineBrush"),
            BorderThickness = new System.Windows.Thickness(1), Child = body,
        };
        body.Children.Add(new TextBlock
        {
            Text = c.Line, FontSize = 13, TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)this.FindResource("InkBrush"),
        });
        // The score is rounded to a whole number, so 87.6 shows as 88. The count of agreeing
        // sources appears only when it is above 1.
        body.Children.Add(new TextBlock
        {
            Text = $"匹配 {c.Score:0} 分" + (c.Agree > 1 ? $" · {c.Agree} 家一致" : ""),
            FontSize = 11.5, Margin = new System.Windows.Thickness(0, 3, 0, 0),
            Foreground = (System.Windows.Media.Brush)this.FindResource("Ink45Brush"),
        });
        // Applies with automatic left false, so the track is saved with the flag 1.
        card.MouseLeftButtonUp += async (_, _) => await ApplyCandidateAsync(t, c);
        return card;
    }

    // 改之前照一份：资料 + 封面 + 是否手改过，撤回时退回这份。
    private Snapshot SnapshotOf(Track t)
    {
        // Re-reads the stored track, so the snapshot holds saved values rather than a possibly
        // stale object; it falls back to t when the lookup returns null.
        var fresh = Library.TrackByFingerprint(t.Fingerprint) ?? t;
        return new Snapshot(fresh.Title, fresh.Artist, fresh.Album, fresh.Year, fresh.TrackNo,
                            fresh.Genre, fresh.CoverUrl,
                            Library.IsMetaEdited(fresh.Fingerprint) ? 1 : 0);
    }

    private void OnDetailUndo(object sender, RoutedEventArgs e)
    {
        var t = _detail;
        var b = _detailUndo;
        // Needs both an open track and a snapshot; otherwise it does nothing.
        if (t is null || b is null) return;
        Library.RestoreDetail(t.Fingerprint, b.Title, b.Artist, b.Album, b.Year, b.TrackNo,
                              b.Genre, b.CoverUrl, b.MetaEdited);
        Covers.Forget();
        ReloadKeepingView();
        RefreshDetailIfOpen();
        RefreshPlayingIf(t.Fingerprint);
        // Hiding the button and clearing the snapshot allow only one undo per apply.
        DfUndo.Visibility = System.Windows.Visibility.Collapsed;
        _detailUndo = null;
        DfNote.Text = "已退回补全前的资料。";
        DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("Ink45Brush");
        Toast("已撤回这次补全");
    }

    private void OnDetailSave(object sender, RoutedEventArgs e)
    {
        // Blank, non-numeric, zero or negative input gives null; " 7 " gives 7.
        int? ParseInt(string s) => int.TryParse(s.Trim(), out var v) && v > 0 ? v : (int?)null;
        // 用打开面板时抓的那首存。
        var t = _detail;
        if (t is null) return;
        var title = DfTitle.Text.Trim();
        // An empty title is refused before anything is written.
        if (string.IsNullOrWhiteSpace(title)) { Toast("曲名不能空着"); return; }
        // Keeps the track's current cover and passes 1 as the edited flag.
        Library.SaveDetail(
            t.Fingerprint, title, NullIfBlank(DfArtist.Text), NullIfBlank(DfAlbum.Text),
            ParseInt(DfYear.Text), ParseInt(DfTrackNo.Text), NullIfBlank(DfGenre.Text),
            t.CoverUrl, 1);
        // 歌词编辑框开着就把里面的词一并存成手改的一版。
        if (DfLyricEdit.Visibility == System.Windows.Visibility.Visible)
            Library.SaveLyricText(t.Fingerprint, DfLyricEdit.Text, "manual",
                                  Lrc.Parse(DfLyricEdit.Text).Count > 0);
        ReloadKeepingView();
        RefreshDetailIfOpen();
        RefreshPlayingIf(t.Fingerprint);
        // A save replaces the applied candidate, so the undo snapshot is dropped.
        DfUndo.Visibility = System.Windows.Visibility.Collapsed;
        _detailUndo = null;
        DfNote.Text = "已存进曲库。重扫不会覆盖你改过的资料。";
        DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
        DfNote.Visibility = System.Windows.Visibility.Visible;
        Toast("资料已保存");
    }

    /// <summary>
    /// Blank input becomes null; other text is trimmed.
    /// </summary>
    private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Both enter and leave hide the drop hint; only OnCoverDragOver shows it.
    /// </summary>
    private void OnCoverEnter(object sender, System.Windows.Input.MouseEventArgs e)
        => DfCoverDrop.Visibility = System.Windows.Visibility.Collapsed;
    private void OnCoverLeave(object sender, System.Windows.Input.MouseEventArgs e)
        => DfCoverDrop.Visibility = System.Windows.Visibility.Collapsed;

    private void OnCoverRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_detail is null) return;
        // Marks the click handled before building the menu, which opens at the cover box.
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = DfCoverBox };
        var local = new MenuItem { Header = "换成本地图片…" };
        local.Click += (_, _) => PickLocalCover();
        menu.Items.Add(local);
        var clear = new MenuItem { Header = "清掉这张封面" };
        clear.Click += (_, _) => ClearLocalCover();
        menu.Items.Add(clear);
        menu.Items.Add(new Separator());
        // A disabled item that only tells the user about drag and drop.
        menu.Items.Add(new MenuItem { Header = "也可以直接把图片拖到这张图上", IsEnabled = false });
        menu.IsOpen = true;
    }

    /// <summary>替换封面时默认开在这首歌的目录里，图片常就在那。</summary>
    private void PickLocalCover()
    {
        var t = _detail;
        if (t is null) return;
        // Starts the picker in the track's folder when that folder exists. An empty path gives
        // null, and Directory.Exists("") is false, so the picker gets null.
        var dir = string.IsNullOrWhiteSpace(t.Path) ? null : Path.GetDirectoryName(t.Path);
        var file = Ui.PickImage(this, Directory.Exists(dir ?? "") ? dir : null);
        if (file is not null) ApplyLocalCover(file);
    }

    /// <summary>
    /// 把一张本地图片定成这首歌的封面（拖到封面图上、或右键选来都走这里）。
    /// 只记在库里，不改音频文件。
    /// </summary>
    private void ApplyLocalCover(string file)
    {
        var t = _detail;
        if (t is null) return;
        // The image must first load through Covers.FromPath and then be stored by SetCoverImage; a
        // null from either stops with a note and changes nothing.
        if (Covers.FromPath(file) is null)
        {
            DfNote.Text = "这张图读不出来，换 jpg、jpeg、png、bmp 或 gif 试试。";
            DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
            DfNote.Visibility = System.Windows.Visibility.Visible;
            return;
        }
        if (Library.SetCoverImage(t.Fingerprint, file) is null)
        {
            DfNote.Text = "这张图存不进封面缓存，看看缓存目录是否可写。";
            DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
            DfNote.Visibility = System.Windows.Visibility.Visible;
            return;
        }
        Covers.Forget();
        _detail = Library.TrackByFingerprint(t.Fingerprint) ?? t;   // 拿到新的封面路径
        FillDetailFields(_detail);
        ReloadKeepingView();
        RefreshPlayingIf(t.Fingerprint);
        DfNote.Text = "封面已换成本地这张图（只记在库里，不改音频文件）。";
        DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
        DfNote.Visibility = System.Windows.Visibility.Visible;
        Toast("封面已更新");
    }

    private void ClearLocalCover()
    {
        var t = _detail;
        if (t is null) return;
        // Clears only the library's record; per the note text, an image embedded in the file can
        // still be read.
        Library.ClearCover(t.Fingerprint);
        Covers.Forget();
        _detail = Library.TrackByFingerprint(t.Fingerprint) ?? t;
        FillDetailFields(_detail);
        ReloadKeepingView();
        RefreshPlayingIf(t.Fingerprint);
        DfNote.Text = "已清掉这张封面。文件里真嵌了图的话还会读到那张。";
        DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("Ink45Brush");
        DfNote.Visibility = System.Windows.Visibility.Visible;
    }

    private void OnCoverDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Non-image drags are refused and the hint stays hidden.
        if (DragImage(e) is null)
        {
            e.Effects = System.Windows.DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = System.Windows.DragDropEffects.Copy;
        e.Handled = true;
        DfCoverDrop.Visibility = System.Windows.Visibility.Visible;
    }

    private void OnCoverDrop(object sender, System.Windows.DragEventArgs e)
    {
        // Hides the hint first, so it goes away whether or not the drop succeeds.
        DfCoverDrop.Visibility = System.Windows.Visibility.Collapsed;
        var f = DragImage(e);
        if (f is null)
        {
            DfNote.Text = "只能拖图片文件（jpg / png / bmp / gif）。";
            DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
            DfNote.Visibility = System.Windows.Visibility.Visible;
            e.Handled = true;
            return;
        }
        ApplyLocalCover(f);
        e.Handled = true;
    }

    private void OnCoverDragLeave(object sender, System.Windows.DragEventArgs e)
        => DfCoverDrop.Visibility = System.Windows.Visibility.Collapsed;

    /// <summary>拖进来的第一张图片文件，不是图片返回 null。</summary>
    private static string? DragImage(System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return null;
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] items) return null;
        // Takes the first file whose lower-cased extension is in ImageExts, and checks only that
        // file for existence. With "a.txt" and "b.PNG", b.PNG is picked if ".png" is listed.
        var f = items.FirstOrDefault(f => ImageExts.Contains(Path.GetExtension(f).ToLowerInvariant()));
        return f is not null && File.Exists(f) ? f : null;
    }

    /// <summary>把这首已保存的资料全部抹掉，曲名退回文件名；音频文件不动。</summary>
    private void OnDetailClear(object sender, RoutedEventArgs e)
    {
        var t = _detail;
        if (t is null) return;
        // Nothing is cleared unless the user confirms with OK.
        var answer = System.Windows.MessageBox.Show(this,
            "要把「" + t.Title + "」已保存的资料全部清空吗？\n\n歌手 / 专辑 / 年份 / 曲序 / 风格 / 封面都会置空，曲名退回文件名。\n只是抹掉库里记的这些，不动音频文件；之后重扫或再搜在线资料都能重新认。",
            "清除资料", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
        if (answer != System.Windows.MessageBoxResult.OK) return;
        // The title falls back to the file name without extension, or to the current title when
        // the path gives none.
        var name = Path.GetFileNameWithoutExtension(t.Path);
        if (string.IsNullOrWhiteSpace(name)) name = t.Title;
        Library.ClearDetail(t.Fingerprint, name);
        Covers.Forget();
        ReloadKeepingView();
        // The re-read may return null, and then the form and lyric are left as they were.
        _detail = Library.TrackByFingerprint(t.Fingerprint);
        if (_detail is { } fresh)
        {
            FillDetailFields(fresh);
            LoadDetailLyric(fresh);
        }
        RefreshPlayingIf(t.Fingerprint);
        DfUndo.Visibility = System.Windows.Visibility.Collapsed;
        _detailUndo = null;
        // Drops the shown candidate cards together with the undo state.
        DfCandidates.Items.Clear();
        DfNote.Text = "已清掉这首的资料，曲名退回文件名。要重新认就点「搜在线资料」。";
        DfNote.Foreground = (System.Windows.Media.Brush)this.FindResource("Ink45Brush");
        DfNote.Visibility = System.Windows.Visibility.Visible;
        Toast("资料已清除");
    }

    /// <summary>右键「查看详情」：抽屉打开这一首，表单和歌词都按库里现存的填。</summary>
    private void OpenDetail(Track t)
    {
        // Re-reads the stored track by fingerprint, falling back to the passed object.
        _detail = Library.TrackByFingerprint(t.Fingerprint) ?? t;
        // A freshly opened track has nothing to undo and no candidates yet.
        _detailUndo = null;
        _detailCandidates = new();
        DfCandidates.Items.Clear();
        DfUndo.Visibility = System.Windows.Visibility.Collapsed;
        DfNote.Visibility = System.Windows.Visibility.Collapsed;
        DfLyricEdit.Visibility = System.Windows.Visibility.Collapsed;
        FillDetailFields(_detail);
        LoadDetailLyric(_detail);
        // Opens on the details tab, so the metadata block is visible.
        ShowDetailTab(false);
        Drawer.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>详情跟随：抽屉开着时换了歌，就换成这首；抽屉没开就不动。</summary>
    private void FollowDetail(Track t)
    {
        // Does nothing when the drawer is closed or already shows this track.
        if (Drawer.Visibility != System.Windows.Visibility.Visible || _detail?.Fingerprint == t.Fingerprint) return;
        OpenDetail(t);
    }

    private void CloseDetail()
    {
        // Clearing _detail makes the detail handlers return at once until the drawer reopens.
        Drawer.Visibility = System.Windows.Visibility.Collapsed;
        _detail = null;
        _detailUndo = null;
        DfUndo.Visibility = System.Windows.Visibility.Collapsed;
        DfLyricEdit.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void FillDetailFields(Track t)
    {
        DfTitle.Text = t.Title;
        DfArtist.Text = t.Artist ?? "";
        DfAlbum.Text = t.Album ?? "";
        DfYear.Text = t.Year?.ToString() ?? "";
        DfTrackNo.Text = t.TrackNo?.ToString() ?? "";
        DfGenre.Text = t.Genre ?? "";
        // 封面铺在封面框的底上；没有封面就退回框本来的纸色。
        var cover = Covers.For(t);
        // SetResourceReference keeps the fallback colour tied to the resource, so it follows a
        // skin change.
        if (cover is null) DfCoverBox.SetResourceReference(Border.BackgroundProperty, "PaperDeepBrush");
        else DfCoverBox.Background = new System.Windows.Media.ImageBrush(cover) { Stretch = System.Windows.Media.Stretch.UniformToFill };
    }

    /// <summary>库里这首的歌词：逐行进预览，原文进编辑框（编辑框要点「编辑歌词」才露出来）。</summary>
    private void LoadDetailLyric(Track t)
    {
        var text = Library.LoadLyric(t.Fingerprint);
        // Fills the preview and the edit box from the same stored text; a missing lyric gives an
        // empty edit box.
        _detailLyricViews = Lrc.Parse(text);
        _detailLyricIndex = -1;
        DfLyricList.ItemsSource = _detailLyricViews;
        DfLyricEdit.Text = text ?? "";
    }

    /// <summary>
    /// Runs on every position tick, so it returns at once unless the drawer is open on the
    /// playing track, and restyles only when the line changes. The offset is the same as the
    /// now-playing lyric's.
    /// </summary>
    private void HighlightDetailLyric()
    {
        if (_detail is null || _detailLyricViews.Count == 0 || Drawer.Visibility != System.Windows.Visibility.Visible
            || _player.Current?.Fingerprint != _detail.Fingerprint) return;
        // The offset is subtracted and a negative result is clamped to zero: at 1 s with a 1500 ms
        // offset the lookup uses 0.
        var at = _player.Position - TimeSpan.FromMilliseconds(_lyricOffsetMs);
        int idx = Lrc.IndexAt(_detailLyricViews, at < TimeSpan.Zero ? TimeSpan.Zero : at);
        if (idx == _detailLyricIndex) return;
        _detailLyricIndex = idx;
        // Rows with no generated container or an unexpected visual shape are skipped.
        for (int i = 0; i < _detailLyricViews.Count; i++)
        {
            // Same container shape as the now-playing list: a ContentPresenter around a TextBlock.
            if (DfLyricList.ItemContainerGenerator.ContainerFromIndex(i) is not ContentPresenter cp
                || System.Windows.Media.VisualTreeHelper.GetChildrenCount(cp) == 0
                || System.Windows.Media.VisualTreeHelper.GetChild(cp, 0) is not TextBlock tb) continue;
            tb.Foreground = (System.Windows.Media.Brush)FindResource(i == idx ? "AccentBrush" : "Ink45Brush");
        }
    }

    /// <summary>库里这首改过了：抽屉开着就按库里重读一遍，资料和歌词都重填。</summary>
    private void RefreshDetailIfOpen()
    {
        // Does nothing when the drawer is closed.
        if (_detail is null || Drawer.Visibility != System.Windows.Visibility.Visible) return;
        _detail = Library.TrackByFingerprint(_detail.Fingerprint) ?? _detail;
        FillDetailFields(_detail);
        LoadDetailLyric(_detail);
    }

    private void RedrawCandidates()
    {
        // Always clears first, and leaves the list empty when no track is open.
        DfCandidates.Items.Clear();
        if (_detail is null) return;
        foreach (var c in _detailCandidates) DfCandidates.Items.Add(CandidateCard(_detail, c));
    }

    /// <summary>歌词页收起资料块，资料页两块都露着。</summary>
    private void ShowDetailTab(bool lyric)
        => DrawerMeta.Visibility = lyric ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    /// <summary>
    /// 把手：开着就收起；收着就打开。没指定哪首时先拿正在放的，再拿列表里第一首，最后拿曲库第一首
    /// （只看 _view 会在没全选时误以为库里没歌）。
    /// </summary>
    private void OnDrawerTabClick(object sender, RoutedEventArgs e)
    {
        if (Drawer.Visibility == System.Windows.Visibility.Visible) { CloseDetail(); return; }
        // Picks the drawer's last track first, then the playing track, then the first paged row,
        // then the first loaded track.
        var t = _detail ?? _player.Current ?? _paged.FirstOrDefault() ?? _all.FirstOrDefault();
        if (t is null) { Toast("库里还没有歌，先加一个目录"); return; }
        OpenDetail(t);
    }

    /// <summary>在线抓抽屉里这首的歌词，存进库；结果一律从底栏报。</summary>
    private async void OnDfFetchLyric(object sender, RoutedEventArgs e)
    {
        var t = _detail;
        if (t is null) return;
        Online.Lyric? hit;
        // Failures are reported as a toast and nothing is saved.
        try { hit = await Online.FetchLyricAsync(t); }
        catch (Exception ex) { Toast("抓歌词失败：" + ex.Message); return; }
        if (hit is null) { Toast("「" + t.Title + "」没找到歌词"); return; }
        // The last argument is whether the fetched text contains '['.
        Library.SaveLyricText(t.Fingerprint, hit.Text, hit.Source, hit.Text.Contains('['));
        // The drawer may have moved to another track during the fetch, so its preview is reloaded
        // only if it still shows t.
        if (_detail?.Fingerprint == t.Fingerprint) LoadDetailLyric(t);
        RefreshPlayingIf(t.Fingerprint);
        Toast($"歌词已存（{Lrc.Parse(hit.Text).Count} 行 · {Online.Code(hit.Source)}）");
    }

    /// <summary>「编辑歌词」：编辑框装上库里现存的词露出来；开着时「保存」会把它存成手改的一版。</summary>
    private void OnDfEdit(object? sender, RoutedEventArgs e)
    {
        var t = _detail;
        if (t is null) return;
        // Reloads the stored lyric, discarding any text left in the box from earlier.
        DfLyricEdit.Text = Library.LoadLyric(t.Fingerprint) ?? "";
        DfLyricEdit.Visibility = System.Windows.Visibility.Visible;
        DfLyricEdit.Focus();
    }

    /// <summary>
    /// 「搜在线资料」：按抽屉里这首搜一遍，最像的一条先预填进表单（点「保存」才存），
    /// 全部候选排成卡片，点哪张就套用哪张（连封面）。
    /// </summary>
    private async void OnDfSearch(object sender, RoutedEventArgs e)
    {
        var t = _detail;
        if (t is null) return;
        DfNote.Text = "正在搜在线资料…";
        DfNote.Foreground = (System.Windows.Media.Brush)FindResource("Ink45Brush");
        DfNote.Visibility = System.Windows.Visibility.Visible;
        List<Candidate> hits;
        // A failed search leaves the earlier candidates and form unchanged.
        try { hits = await Online.SearchAsync(t); }
        catch (Exception ex) { DfNote.Text = "联网查资料失败：" + ex.Message; return; }
        // The drawer may have moved to another track while the search ran.
        if (_detail?.Fingerprint != t.Fingerprint) return;
        _detailCandidates = hits;
        RedrawCandidates();
        // An empty result leaves the form as it was.
        if (hits.Count == 0) { DfNote.Text = "没搜到像样的资料。"; return; }
        // The best hit only fills the form; nothing is stored until Save or a card click.
        PrefillDetailFields(hits[0]);
        DfNote.Text = $"找到 {hits.Count} 条候选，最像的一条已填进上面，点「保存」才存；也可以点下面的候选直接套用（连封面）。";
    }
}
