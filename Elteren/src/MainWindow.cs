/*
 * Switches the main window between its pages and builds the list-style ones (artists, folders, and
 * others shown through ShowPlain) in code. SelectPage collapses the four page hosts, shows the one
 * the tag needs, and for artists and folders builds the first batch of 120 cards or rows. It then
 * stores a pager so OnPlainScroll can append more near the bottom. A letter rail beside albums and
 * artists jumps to the first entry of each initial letter, paging in batches until that entry
 * exists. Artist photos that are not on hand are fetched in the background, at most three at once,
 * and swapped in on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Elteren;

public sealed partial class MainWindow
{
    // 搜索框里有词时为 true
    bool _searching;
    // 普通页的滚动续载：下一批由谁载、还有没有
    Action? _plainPager;
    bool _plainMore;
    // 歌手页
    int _artistShown;
    /// <summary>
    /// Panel that AppendArtistPage adds cards to; null until BuildArtists runs, and its children
    /// line up one-to-one with _artistAll by index.
    /// </summary>
    WrapPanel? _artistWrap;
    /// <summary>
    /// Task of the latest photo batch only; each appended page replaces it, so WaitArtistPhotos
    /// waits on that last batch alone.
    /// </summary>
    Task? _artistPhotos;
    // 文件夹页
    StackPanel? _folderPanel;
    /// <summary>
    /// _folderRoots is the number of distinct sources for the caption; _folderShown is how many
    /// entries of _folderAll already have rows.
    /// </summary>
    int _folderRoots, _folderShown;
    /// <summary>
    /// SourceId of the last row appended, so a source header is added only where the id changes
    /// between neighbouring rows; reset to null on each rebuild so the first row always gets one.
    /// </summary>
    string? _folderSrcLast;

    /// <summary>
    /// Raises _railSync for the whole call and lowers it in finally, so it is cleared on every
    /// early return as well.
    /// </summary>
    void SelectRail(string tag)
    {
        _railSync = true;
        try
        {
            // A null tag clears the selection; a tag that matches no ListBoxItem Tag leaves the
            // current selection as it was.
            if (tag is null)
            {
                Rail.SelectedItem = null;
                return;
            }
            foreach (var item in Rail.Items)
            {
                if (item is ListBoxItem li && li.Tag is string t && t == tag)
                {
                    Rail.SelectedItem = item;
                    Rail.ScrollIntoView(item);
                    return;
                }
            }
        }
        finally
        {
            _railSync = false;
        }
    }

    void SelectPage(string tag)
    {
        // Leaving search mode empties the box while _railSync is raised, the same guard SelectRail
        // uses around its own changes.
        if (_searching)
        {
            _searching = false;
            _railSync = true;
            SearchBox.Text = "";
            _railSync = false;
        }
        _page = tag;
        // Any page that is not a playlist ("pl:" prefix) forgets the playlist being viewed.
        if (!tag.StartsWith("pl:", StringComparison.Ordinal))
            _viewPlaylist = null;
        SelectRail(tag);

        // All four hosts are hidden first; each case below then makes visible only the host it
        // uses.
        PageTracks.Visibility = Visibility.Collapsed;
        PageAlbums.Visibility = Visibility.Collapsed;
        PageNow.Visibility = Visibility.Collapsed;
        PagePlain.Visibility = Visibility.Collapsed;

        switch (tag)
        {
            case "albums":
                PageAlbums.Visibility = Visibility.Visible;
                break;
            case "now":
                PageNow.Visibility = Visibility.Visible;
                UpdateNow();
                UpdateLyric(_player.Position);
                // Runs again once layout has finished (Loaded priority), setting _lyricIndex to -2
                // first, and only when something is playing.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _lyricIndex = -2;
                    if (_player.Current is not null)
                        UpdateLyric(_player.Position);
                }), DispatcherPriority.Loaded);
                break;
            case "artists":
            {
                int artists = Library.MetaCounts().Artists;
                var body = BuildArtists();
                ShowPlain("歌手", $"{artists} 位", body);
                // The pager is set after ShowPlain, because ShowPlain clears _plainPager and
                // _plainMore; the reverse order would turn scroll paging off.
                _plainPager = AppendArtistPage;
                _plainMore = _artistShown < _artistAll.Count;
                break;
            }
            case "folders":
            {
                var body = BuildFolders();
                ShowPlain("文件夹", FolderCaption, body);
                _plainPager = AppendFolderPage;
                _plainMore = _folderShown < _folderAll.Count;
                break;
            }
            case "playlists":
                _playlists = Library.Playlists();
                ShowPlain("歌单", $"{_playlists.Count} 张 · 自己收的集子", BuildPlaylists());
                break;
            case "recent":
                ShowRecent();
                break;
            case "queue":
                ShowQueue();
                break;
            case "all":
                PageTracks.Visibility = Visibility.Visible;
                // If the track list is already in All mode, it is shown as is and not rebuilt.
                if (_listMode == ListMode.All) break;
                ShowListPage(ListMode.All, "全部", _total, "", null, "");
                break;
            case "settings":
                ShowPlain("设置", "这台机器上的偏好", BuildSettings());
                break;
            case "sources":
                ShowPlain("媒体来源", SourcesSubtitle, BuildSources());
                break;
            case "skins":
                ShowPlain("皮肤", "五套配色，改的是同一组画刷", BuildSkins());
                break;
            case "cast":
                ShowCastPage();
                break;
            case "sync":
                ShowSyncPage();
                break;
            default:
                // A tag such as "pl:42" opens playlist 42 from _playlists; an unparsable id or one
                // not in the list falls through to the track page.
                if (tag.StartsWith("pl:", StringComparison.Ordinal)
                    && long.TryParse(tag.Substring(3), out var pid)
                    && _playlists.FirstOrDefault(p => p.Id == pid) is { } playlist)
                {
                    ShowPlaylist(playlist);
                    break;
                }
                PageTracks.Visibility = Visibility.Visible;
                break;
        }
        UpdateLetterRail(tag);
    }

    /// <summary>
    /// Only albums and artists get a letter rail; every other page empties and hides it.
    /// </summary>
    void UpdateLetterRail(string tag)
    {
        switch (tag)
        {
            case "albums":
                ShowLetterRail(_albumsAll, a => a.Name, JumpToAlbum);
                return;
            case "artists":
                ShowLetterRail(_artistAll, g => g.Name, JumpToArtist);
                return;
        }
        LetterRail.Children.Clear();
        LetterRail.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Examples: "  beatles" gives 'B', "7 Seconds" gives '#', and any first char below U+2E80,
    /// such as accented Latin, also gives '#'.
    /// </summary>
    static char LetterOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return '#';
        var s = name.Trim();
        char first = s[0];
        if (char.IsAsciiLetter(first)) return char.ToUpperInvariant(first);
        if (first < '\u2E80') return '#';

        char letter = '#';
        // Keeps the letter of the last anchor that sorts at or before the name in the current
        // culture and stops at the first anchor after it, so HanAnchors must be in ascending
        // culture order; a name before every anchor stays '#'.
        foreach (var (l, anchor) in HanAnchors)
        {
            if (string.Compare(s, anchor, StringComparison.CurrentCulture) < 0) break;
            letter = l;
        }
        return letter;
    }

    /// <summary>
    /// Sorts by letter first, then by name in the current culture. Blank names get '~', which is
    /// above 'Z' and '#', so ["", "abba", "7 Seconds"] becomes "7 Seconds", "abba", "".
    /// </summary>
    static List<T> SortByLetter<T>(IEnumerable<T> items, Func<T, string> key) =>
        items.OrderBy(x => string.IsNullOrWhiteSpace(key(x)) ? '~' : LetterOf(key(x)))
             .ThenBy(x => key(x) ?? "", StringComparer.CurrentCulture)
             .ToList();

    void ShowLetterRail<T>(IReadOnlyList<T> items, Func<T, string> key, Action<int> jump)
    {
        LetterRail.Children.Clear();
        if (items.Count == 0)
        {
            LetterRail.Visibility = Visibility.Collapsed;
            return;
        }

        // firstAt holds the first index for each letter. letters keeps the order in which letters
        // first appear, which is rail order and matches sort order when items came from
        // SortByLetter.
        var letters = new List<char>();
        var firstAt = new Dictionary<char, int>();
        for (int i = 0; i < items.Count; i++)
        {
            // Blank names get no letter and no rail entry, matching the '~' group that
            // SortByLetter puts last.
            if (string.IsNullOrWhiteSpace(key(items[i]))) continue;
            char c = LetterOf(key(items[i]));
            if (firstAt.TryAdd(c, i)) letters.Add(c);
        }

        // One row per letter in a single column, so the rail height is shared evenly among the
        // letters present.
        LetterRail.Rows = letters.Count;
        LetterRail.Columns = 1;
        foreach (char c in letters)
        {
            // Copied into a local on each pass so each cell's handler jumps to its own index.
            int target = firstAt[c];
            var cell = new TextBlock
            {
                Text = c.ToString(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Cursor = Cursors.Hand,
                Foreground = (Brush)FindResource("Ink45Brush"),
                ToolTip = $"跳到 {c} 开头"
            };
            cell.MouseLeftButtonUp += (_, _) => jump(target);
            LetterRail.Children.Add(cell);
        }
        LetterRail.Visibility = Visibility.Visible;
    }

    void JumpToAlbum(int index)
    {
        // Appends pages until the target index is loaded. Layout is then forced so a container can
        // exist for it; if none is generated, the jump does nothing.
        while (_albumShown <= index && _albumShown < _albumsAll.Count)
            AppendAlbumPage();
        AlbumScroll.UpdateLayout();
        AlbumList.UpdateLayout();
        if (AlbumList.ItemContainerGenerator.ContainerFromIndex(index) is not UIElement card) return;
        ScrollToCard(card, AlbumScroll);
    }

    void JumpToArtist(int index)
    {
        // With 120 per batch, _artistShown 120 and index 250 append twice, to 240 and then 360.
        // Index 250 then maps straight to a child of _artistWrap, because cards are added one per
        // artist in order.
        while (_artistShown <= index && _artistShown < _artistAll.Count)
            AppendArtistPage();
        if (_artistWrap is null || index >= _artistWrap.Children.Count) return;
        var card = _artistWrap.Children[index];
        if (card is null) return;
        _artistWrap.UpdateLayout();
        ScrollToCard(card, PagePlain);
    }

    static void ScrollToCard(UIElement card, ScrollViewer sv)
    {
        // The card's offset inside the viewer plus the current scroll offset gives its absolute
        // position; 2 pixels are left above it, and the result is clamped at 0.
        double y = card.TranslatePoint(new Point(0, 0), sv).Y + sv.VerticalOffset;
        sv.ScrollToVerticalOffset(Math.Max(0, y - 2));
    }

    /// <summary>
    /// Resets paging, select-all and batch state for every plain page; callers that page must set
    /// _plainPager and _plainMore afterwards.
    /// </summary>
    void ShowPlain(string title, string sub, UIElement body)
    {
        _plainPager = null;
        _plainMore = false;
        _selectAll = false;
        _lastBatch = 0;
        TrackList.UnselectAll();
        PlainTitle.Text = title;
        PlainSub.Text = sub;
        PlainBody.Children.Clear();
        PlainBody.Children.Add(body);
        PagePlain.Visibility = Visibility.Visible;
    }

    UIElement BuildArtists()
    {
        // Sorted the same way as the letter rail, so rail indexes and card indexes agree.
        _artistAll = SortByLetter(Library.ArtistSummaries(), g => g.Name);
        _artistShown = 0;
        _artistWrap = new WrapPanel { Orientation = Orientation.Horizontal };
        AppendArtistPage();
        return _artistWrap;
    }

    void AppendArtistPage()
    {
        var wrap = _artistWrap;
        if (wrap is null || _artistShown >= _artistAll.Count) return;

        // Batches of at most 120 from _artistShown; calling again once every artist is shown
        // returns at once.
        int end = Math.Min(_artistAll.Count, _artistShown + 120);
        var needCover = new Dictionary<string, Border>(StringComparer.Ordinal);
        var needPhoto = new List<(string, Border)>();
        for (int i = _artistShown; i < end; i++)
        {
            var g = _artistAll[i];
            string artist = g.Name;
            bool unknown = string.IsNullOrWhiteSpace(artist);
            string label = unknown ? "未知艺人" : artist;
            ImageSource? photo = unknown ? null : ArtistPhotos.TryLoad(artist);

            var frame = new Border
            {
                Width = 150,
                Height = 150,
                CornerRadius = new CornerRadius(4),
                Background = (Brush)FindResource("PaperDeepBrush"),
                ClipToBounds = true
            };
            // Starts with a local photo, or else the first two characters of the name. Frames
            // without a photo are then offered a track cover now and a fetched photo later.
            frame.Child = photo is null
                ? ArtistInitial(label)
                : new Image { Stretch = Stretch.UniformToFill, Source = photo };
            if (!unknown && photo is null)
            {
                // Keyed by fingerprint, so two artists with the same fingerprint keep only the
                // later frame for the cover.
                needCover[g.Fingerprint] = frame;
                needPhoto.Add((artist, frame));
            }

            var card = new StackPanel
            {
                Width = 150,
                Margin = new Thickness(0, 0, 26, 26),
                Cursor = Cursors.Hand
            };
            card.Children.Add(frame);
            card.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                Width = 150,
                Margin = new Thickness(0, 8, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource("InkBrush")
            });
            card.Children.Add(new TextBlock
            {
                Text = $"{g.Count} 首",
                FontSize = 11.5,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = (Brush)FindResource("Ink45Brush")
            });
            card.MouseLeftButtonDown += (_, _) => ShowArtist(artist);
            wrap.Children.Add(card);
        }

        _artistShown = end;
        _plainMore = _artistShown < _artistAll.Count;
        // Caption counts progress while more remain and the plain total once all are shown.
        PlainSub.Text = _plainMore ? $"已显示 {_artistShown} / {_artistAll.Count} 位 · 往下滚继续" : $"{_artistAll.Count} 位";

        if (needCover.Count > 0)
        {
            // One library call per batch looks up tracks for all waiting fingerprints; a frame
            // without a cover keeps its initials.
            foreach (var t in Library.TracksByFingerprint(needCover.Keys.ToList()))
            {
                var cover = Covers.For(t);
                if (cover is not null && needCover.TryGetValue(t.Fingerprint, out var box))
                    box.Child = new Image { Stretch = Stretch.UniformToFill, Source = cover };
            }
        }
        if (needPhoto.Count > 0)
            _artistPhotos = LoadArtistPhotosAsync(needPhoto);
    }

    UIElement ArtistInitial(string label) => new TextBlock
    {
        Text = label.Length <= 2 ? label : label.Substring(0, 2),
        FontFamily = (FontFamily)FindResource("SerifFont"),
        FontSize = 24,
        Foreground = (Brush)FindResource("InkBrush"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    void OnPlainScroll(object sender, ScrollChangedEventArgs e)
    {
        // Pages only on downward scrolls while more items remain and a pager is set.
        if (_plainPager is null || !_plainMore || e.VerticalChange <= 0) return;
        if (sender is not ScrollViewer sv) return;
        // Fires within 400 pixels of the end: with ScrollableHeight 2000 and ViewportHeight 600,
        // offsets of 1000 and above load the next batch.
        if (sv.VerticalOffset + sv.ViewportHeight < sv.ScrollableHeight - 400) return;
        _plainPager();
    }

    void ShowArtist(string artist)
    {
        // Switches to the track page first, then replaces its contents with a fixed list of this
        // artist's tracks.
        SelectPage("all");
        // Blank names and "—" count as unknown and are looked up under the empty artist name.
        bool unknown = string.IsNullOrWhiteSpace(artist) || artist == "—";
        var tracks = Library.TracksOf("artist", unknown ? "" : artist);
        ShowListPage(ListMode.Fixed, unknown ? "未知艺人" : artist, tracks.Count, "", tracks, "artist");
    }

    /// <summary>
    /// Waits up to ms for the artist photo fetch while pumping the dispatcher, because the photos
    /// are put in place through Dispatcher.InvokeAsync; a plain Wait would block them.
    /// </summary>
    void WaitArtistPhotos(int ms)
    {
        var task = _artistPhotos;
        if (task is null) return;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!task.IsCompleted && sw.ElapsedMilliseconds < ms)
        {
            // An empty Invoke at Background priority lets queued dispatcher work run, including
            // the photo updates; the loop gives up after ms even if the task is still running.
            Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            Thread.Sleep(20);
        }
    }

    async Task LoadArtistPhotosAsync(List<(string Artist, Border Frame)> items)
    {
        // Allows at most three fetches at once; it is disposed only after WhenAll finishes, by
        // which time each item has released it.
        using var gate = new SemaphoreSlim(3);
        await Task.WhenAll(items.Select(async item =>
        {
            // ConfigureAwait(false) keeps the continuations off the UI thread, which is why the
            // frame is changed through Dispatcher.InvokeAsync.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var image = await ArtistPhotos.EnsureAsync(item.Artist, default).ConfigureAwait(false);
                if (image is null) return;
                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    item.Frame.Child = new Image { Stretch = Stretch.UniformToFill, Source = image };
                }));
            }
            catch (Exception ex)
            {
                // Errors are logged per artist and swallowed, so one failed fetch neither faults
                // WhenAll nor stops the others.
                Program.Log("[artist-photo] " + ex.Message);
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// With 120 of 300 directories shown it reports progress; once all are shown it gives source
    /// and directory counts.
    /// </summary>
    string FolderCaption =>
        _folderShown < _folderAll.Count
            ? $"已显示 {_folderShown} / {_folderAll.Count} 个目录 · 往下滚继续加载"
            : $"{_folderRoots} 个来源 · {_folderAll.Count} 个目录";

    UIElement BuildFolders()
    {
        var panel = new StackPanel();
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 18)
        };

        var add = new Button
        {
            Content = "添加文件夹",
            Style = (Style)FindResource("PrimaryButton")
        };
        add.Click += (_, _) => AddSource();

        var rescan = new Button
        {
            Content = "重新扫描",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(10, 0, 0, 0)
        };
        rescan.Click += (_, _) => RescanAll();

        var remote = new Button
        {
            Content = "添加远程源…",
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(10, 0, 0, 0)
        };
        remote.Click += async (_, _) => await AddRemoteFromFoldersAsync();

        bar.Children.Add(add);
        bar.Children.Add(rescan);
        bar.Children.Add(remote);
        panel.Children.Add(bar);

        // Rebuilding resets the shown count and the last source, so the first appended row gets a
        // header again.
        _folderAll = Library.FolderSummaries();
        _folderShown = 0;
        _folderSrcLast = null;
        _folderPanel = panel;
        // Distinct source ids give the number of sources shown in the caption.
        _folderRoots = _folderAll.Select(f => f.SourceId).Distinct().Count();

        // With no directories, only the hint is shown; _folderShown and the count are both 0, so
        // SelectPage turns paging off.
        if (_folderAll.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "还没有目录。点上面的「添加文件夹」指一个本机放歌的目录，或点「添加远程源…」接一个不在本机上的音乐目录。",
                Foreground = (Brush)FindResource("Ink45Brush"),
                Margin = new Thickness(0, 6, 0, 0)
            });
            return panel;
        }
        AppendFolderPage();
        return panel;
    }

    async Task AddRemoteFromFoldersAsync()
    {
        var answer = MessageBox.Show(this,
            "游山认两种远程源：\n\n「远程音乐文件夹」——指一个放歌的目录就行（共享文件夹、SFTP、WebDAV、FTP，或浏览器打开能列目录的普通地址）。里面的歌会像本机目录一样按文件夹分组显示在这里。\n\n「曲目清单」——填对方给你的一个清单地址（另一台开着「局域网投送」的游山，把地址原样贴进来）。\n\n要加哪一种？",
            "添加远程源", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        // Yes (the default) adds a remote folder, No adds a track list, and Cancel does nothing.
        if (answer == MessageBoxResult.Cancel) return;

        if (answer == MessageBoxResult.Yes)
            await AddRemoteStoreAsync();
        else
            await AddRemoteSource();
        // Reopens the folders page so the list is rebuilt with the new source.
        SelectPage("folders");
    }

    void AppendFolderPage()
    {
        var panel = _folderPanel;
        if (panel is null || _folderShown >= _folderAll.Count) return;

        // Same 120-row batches as the artist page; the caption is refreshed after each batch.
        int end = Math.Min(_folderAll.Count, _folderShown + 120);
        for (int i = _folderShown; i < end; i++)
        {
            var f = _folderAll[i];
            if (_folderSrcLast != f.SourceId)
            {
                // With no display name (RootLabel), the last segment of the root path is used.
                // Trailing separators are trimmed first, because GetFileName returns an empty
                // string for a path that ends in one.
                string name = string.IsNullOrWhiteSpace(f.RootLabel)
                    ? Path.GetFileName(Path.TrimEndingDirectorySeparator(f.RootPath))
                    : f.RootLabel;
                panel.Children.Add(new TextBlock
                {
                    Text = name + "  ·  " + f.RootPath,
                    FontSize = 12,
                    Foreground = (Brush)FindResource("Ink25Brush"),
                    Margin = new Thickness(0, 16, 0, 6),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                _folderSrcLast = f.SourceId;
            }
            // Every directory gets a row even when it begins a new source; the header is extra.
            panel.Children.Add(FolderRow(f.SourceId, f.RootPath, f.Dir, f.TrackCount));
        }

        _folderShown = end;
        _plainMore = _folderShown < _folderAll.Count;
        PlainSub.Text = FolderCaption;
    }

    /// <summary>
    /// An empty rel shows the root's last segment, e.g. "D:\Music\" gives "Music". Otherwise the
    /// result is parent, backslash, then name; a single segment like "Live" has no parent and stays
    /// "Live".
    /// </summary>
    static string FolderTitle(string root, string rel)
    {
        if (string.IsNullOrEmpty(rel))
            return Path.GetFileName(root.TrimEnd('\\', '/'));
        string name = Path.GetFileName(rel);
        string parent = Path.GetDirectoryName(rel);
        return string.IsNullOrEmpty(parent) ? name : parent + "\\" + name;
    }

    /// <summary>
    /// Like ShowArtist, it switches to the track page and then fills it with a fixed list from one
    /// folder.
    /// </summary>
    void ShowFolder(string sourceId, string root, string rel)
    {
        SelectPage("all");
        var tracks = Library.TracksOfFolder(sourceId, rel);
        ShowListPage(ListMode.Fixed, FolderTitle(root, rel), tracks.Count, "", tracks, "folder");
    }

    /// <summary>
    /// Appends every track of the folder to the queue in library order, and the toast reports the
    /// count or says the folder had none.
    /// </summary>
    void EnqueueFolder(string sourceId, string rel, string shown)
    {
        var tracks = Library.TracksOfFolder(sourceId, rel);
        foreach (var t in tracks) _queue.Add(t);
        Toast(tracks.Count == 0 ? $"「{shown}」里没有能放的歌" : $"已加入队列 {tracks.Count} 首：{shown}");
    }

    UIElement FolderRow(string sourceId, string root, string rel, int count)
    {
        // Four columns: icon, title taking the remaining width, track count, and the enqueue
        // button.
        var row = new Grid
        {
            Height = 44,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The root row gets a square mark, subfolders a pointer.
        var icon = new TextBlock
        {
            Text = string.IsNullOrEmpty(rel) ? "▣" : "▸",
            FontSize = 12,
            Margin = new Thickness(2, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("Ink45Brush")
        };
        Grid.SetColumn(icon, 0);

        var title = new TextBlock
        {
            Text = string.IsNullOrEmpty(rel) ? "（根目录）" : rel.Replace('/', '\\'),
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("Ink70Brush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);

        var tally = new TextBlock
        {
            Text = $"{count} 首",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("Ink45Brush"),
            Margin = new Thickness(0, 0, 14, 0)
        };
        Grid.SetColumn(tally, 2);

        var enqueue = new Button
        {
            Content = "入队",
            Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(9, 2, 9, 2),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(enqueue, 3);

        // Root rows are named "根目录" in toasts and tooltips; subfolders show rel with backslashes.
        string shown = rel.Length == 0 ? "根目录" : rel.Replace('/', '\\');
        enqueue.Click += (_, _) => EnqueueFolder(sourceId, rel, shown);

        row.Children.Add(icon);
        row.Children.Add(title);
        row.Children.Add(tally);
        row.Children.Add(enqueue);
        row.MouseLeftButtonUp += (_, _) => ShowFolder(sourceId, root, rel);
        // Hover tint is swapped by hand on enter and leave; the transparent background keeps the
        // whole row hit-testable.
        row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("PaperDeepBrush");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        // The tooltip joins the root, with trailing separators trimmed, and the subfolder with one
        // backslash.
        row.ToolTip = Path.TrimEndingDirectorySeparator(root) + (rel.Length == 0 ? "" : "\\" + shown);

        // A one-pixel bottom border draws the line between rows.
        return new Border
        {
            Child = row,
            BorderBrush = (Brush)FindResource("HairlineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }
}
