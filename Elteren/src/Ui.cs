/*
 * Builds the app's borderless, rounded-card dialogs entirely in code and supplies the icon helpers
 * they share. Prompt, PickImage and PickFolder each construct a window (Dialog, ImagePicker or
 * FolderPicker), show it modally, and read its result property only after ShowDialog returns.
 * Confirm uses the stock MessageBox instead. Every window pulls brushes, fonts and button styles
 * through Res, which falls back to fixed values when the app's resource dictionary lacks a key.
 * The pickers rebuild their lists on each Navigate call. FolderPicker keeps one static click
 * timestamp that all of its instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elteren;

/// <summary>
/// 应用内的对话框：无边框、圆角，跟主界面同一套样式。
/// </summary>
public static class Ui
{
    /// <summary>
    /// Returns the resource only when Application.Current exists and the found object is a T. A
    /// missing key, a missing application or a resource of another type all yield the fallback, so
    /// a missing "PaperBrush" gives white.
    /// </summary>
    internal static T Res<T>(string key, T fallback)
        => Application.Current?.TryFindResource(key) is T t ? t : fallback;

    /// <summary>资源里那张图标；取不到返回 null。</summary>
    internal static System.Windows.Media.ImageSource? AppIconSource()
    {
        // Any failure while reading or decoding the embedded icon falls through to the null
        // return.
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new System.Uri("pack://application:,,,/Assets/app.ico"));
            // With BitmapCacheOption.OnLoad the frame is decoded into memory at creation, rather
            // than on first use.
            if (info is not null)
                return System.Windows.Media.Imaging.BitmapFrame.Create(
                    info.Stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        }
        catch { }
        // Callers treat null as "keep the window's default icon".
        return null;
    }

    /// <summary>托盘图标用的位图。托盘只收 Icon，别的都不认。</summary>
    internal static System.Drawing.Icon? AppIconForTray()
    {
        // Tries the embedded ico at 32×32 first, then the icon associated with the running
        // executable, then gives up with null.
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new System.Uri("pack://application:,,,/Assets/app.ico"));
            // ico 里自带多档尺寸，GDI 托盘会挑一张合适的；不指定尺寸就拿最大的，缩到小图标时糊。
            if (info is not null) return new System.Drawing.Icon(info.Stream, new System.Drawing.Size(32, 32));
        }
        catch { }
        try
        {
            // ProcessPath can be null, so the emptiness check guards ExtractAssociatedIcon.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe)) return System.Drawing.Icon.ExtractAssociatedIcon(exe);
        }
        catch { }
        return null;
    }

    /// <summary>给窗口换上应用图标。</summary>
    public static void ApplyIcon(System.Windows.Window window)
    {
        // When no icon can be loaded, the window keeps whatever icon it already has.
        var src = AppIconSource();
        if (src is not null) window.Icon = src;
    }

    /// <summary>
    /// Maps a MessageBoxButton to (label, result, primary) tuples in left-to-right display order.
    /// The affirmative button comes last and is the only one marked primary. The default arm covers
    /// MessageBoxButton.OK and any other value with a single confirm button.
    /// </summary>
    internal static (string Label, MessageBoxResult Result, bool Primary)[] ButtonsOf(MessageBoxButton button)
        => button switch
        {
            MessageBoxButton.OKCancel => new[]
            {
                ("取消", MessageBoxResult.Cancel, false),
                ("确定", MessageBoxResult.OK, true),
            },
            MessageBoxButton.YesNo => new[]
            {
                ("否", MessageBoxResult.No, false),
                ("是", MessageBoxResult.Yes, true),
            },
            MessageBoxButton.YesNoCancel => new[]
            {
                ("取消", MessageBoxResult.Cancel, false),
                ("否", MessageBoxResult.No, false),
                ("是", MessageBoxResult.Yes, true),
            },
            _ => new[] { ("确定", MessageBoxResult.OK, true) },
        };

    /// <summary>临时弹一个小窗要一行字；确定返回输入的原文，取消返回 null。</summary>
    public static string Prompt(System.Windows.Window owner, string title, string label, string initial)
    {
        // This is the same Cancel/OK pair that ButtonsOf gives for OKCancel.
        var buttons  = new[]
        {
            ("取消", MessageBoxResult.Cancel, false),
            ("确定", MessageBoxResult.OK, true),
        };
        // Passing a non-null initial text is what makes Dialog add its input box and switch to
        // input-style key handling.
        var dialog = new Dialog(owner, title, label, buttons, initial);
        dialog.ShowDialog();
        // OK yields the typed text, or an empty string if InputText is null. Cancel, Escape, or
        // closing the window any other way leaves Result as None or Cancel, and the method returns
        // null.
        return dialog.Result == MessageBoxResult.OK ? dialog.InputText ?? string.Empty : null;
    }

    /// <summary>
    /// Uses the stock system MessageBox rather than the styled Dialog. It returns true only for OK.
    /// </summary>
    public static bool Confirm(System.Windows.Window owner, string message, string title = "游山·音乐")
        => MessageBox.Show(owner, message, title, MessageBoxButton.OKCancel,
                           MessageBoxImage.Question) == MessageBoxResult.OK;

    // ================================================================
    // 找图片 / 找文件夹：封面、背景都走这里。
    // ================================================================

    /// <summary>歌单没封面、图片又没挑到时，用它第一个字当字母合成封面。</summary>
    internal static string Initial(string album, string title)
    {
        // Album is checked before title, and the first string that isn't blank wins. After Trim,
        // its first character is returned. For example, album "  " and title " Hello" give "H". If
        // both are blank, the fixed fallback character is returned.
        foreach (var s in new[] { album, title })
        {
            if (string.IsNullOrWhiteSpace(s)) continue;
            var t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                var c = t[i];
                if (!char.IsWhiteSpace(c)) return c.ToString();
            }
        }
        return "山";
    }

    /// <summary>挑一张图片；取消返回 null。</summary>
    public static string? PickImage(System.Windows.Window owner, string initialDir)
    {
        // ShowDialog blocks until the picker closes, and SelectedFile is read only when
        // DialogResult came back true.
        var dialog = new ImagePicker(owner, initialDir);
        var ok = dialog.ShowDialog() == true;
        return ok ? dialog.SelectedFile : null;
    }

    /// <summary>挑一个文件夹；取消返回 null。</summary>
    public static string? PickFolder(System.Windows.Window owner, string title, string initial)
    {
        // Same pattern as PickImage, but reads SelectedPath.
        var dialog = new FolderPicker(owner, title, initial);
        var ok = dialog.ShowDialog() == true;
        return ok ? dialog.SelectedPath : null;
    }

    // ---------- 挑图片 --------------------------------------------

    /// <summary>选图片：路径栏能敲路径，单击选中，双击直接用这张。</summary>
    internal sealed class ImagePicker : System.Windows.Window
    {
        /// <summary>
        /// Extensions are compared after lowercasing, so ".JPG" also matches.
        /// </summary>
        static readonly string[] Exts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        readonly System.Windows.Controls.TextBox _path;
        readonly System.Windows.Controls.WrapPanel _grid;
        /// <summary>
        /// Holds the currently highlighted tile, whose Tag carries the full file path. Navigate
        /// resets it to null.
        /// </summary>
        System.Windows.Controls.Border? _picked;
        /// <summary>
        /// Holds the last directory that was listed successfully. The up button climbs from here.
        /// </summary>
        string _current = "";

        public string? SelectedFile { get; private set; }

        public ImagePicker(System.Windows.Window owner, string? initialDir)
        {
            Title = "选一张图片";
            // WPF only allows AllowsTransparency together with WindowStyle.None. With a
            // transparent background, only the card's rounded corners and shadow are visible.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Width = 620;
            Height = 480;
            ShowInTaskbar = false;
            // Centers on the owner when there is one, otherwise on the screen.
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            if (owner is not null) Owner = owner;
            var icon = AppIconSource();
            if (icon is not null) Icon = icon;

            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Res<System.Windows.Media.Brush>("PaperBrush", System.Windows.Media.Brushes.White),
                BorderBrush = Res<System.Windows.Media.Brush>("LineBrush", System.Windows.Media.Brushes.Gray),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22, 18, 22, 16),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 26, ShadowDepth = 4, Direction = 270, Opacity = 0.14,
                    Color = System.Windows.Media.Colors.Black,
                },
            };
            card.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
                // 点到缩略图、文字上得让子控件先收；否则一按住就开始拖窗口，单击/双击都选不上图。
                if (e.OriginalSource is System.Windows.Controls.Image or System.Windows.Controls.TextBlock) return;
                // DragMove throws if the left button is no longer down by the time it runs. The
                // exception is swallowed so a quick click does nothing.
                try { DragMove(); } catch { }
            };

            var stack = new System.Windows.Controls.StackPanel();
            card.Child = stack;

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "选一张图片当封面",
                FontFamily = Res("SerifFont", new System.Windows.Media.FontFamily("Microsoft YaHei UI")),
                FontSize = 17, Foreground = Res<System.Windows.Media.Brush>("InkBrush", System.Windows.Media.Brushes.Black),
                Margin = new Thickness(0, 0, 0, 10),
            });

            // In a DockPanel with LastChildFill, the two buttons dock left and the text box, added
            // last, takes the remaining width. The text box must stay the last child for this to
            // work.
            var pathBar = new System.Windows.Controls.DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
            var upBtn = new System.Windows.Controls.Button
            {
                Content = "↑ 上一级",
                Style = Res("GhostButton", (Style?)null),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // At a drive root, ParentOf returns the same path, so pressing up just re-lists that
            // directory.
            upBtn.Click += (_, _) => Navigate(ParentOf(_current));
            System.Windows.Controls.DockPanel.SetDock(upBtn, System.Windows.Controls.Dock.Left);
            pathBar.Children.Add(upBtn);

            var homeBtn = new System.Windows.Controls.Button
            {
                Content = "我的图片",
                Style = Res("GhostButton", (Style?)null),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // If MyPictures resolves to an empty string, Navigate shows its "can't open" hint
            // instead of a listing.
            homeBtn.Click += (_, _) => Navigate(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            System.Windows.Controls.DockPanel.SetDock(homeBtn, System.Windows.Controls.Dock.Left);
            pathBar.Children.Add(homeBtn);

            _path = new System.Windows.Controls.TextBox
            {
                MinHeight = 32, FontSize = 13,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            };
            // Enter navigates to the text exactly as typed.
            _path.KeyDown += (_, e) => { if (e.Key == Key.Enter) Navigate(_path.Text); };
            pathBar.Children.Add(_path);
            stack.Children.Add(pathBar);

            // Horizontal scrolling is disabled so the WrapPanel gets the viewport width and wraps
            // tiles into rows instead of one long line.
            _grid = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                Height = 296,
                Content = _grid,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 0, 12),
            };
            stack.Children.Add(scroll);

            var bottom = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            var cancel = new System.Windows.Controls.Button
            {
                Content = "取消", MinWidth = 68,
                Style = Res("GhostButton", (Style?)null),
            };
            // Setting DialogResult on a modal window closes it, and ShowDialog then returns false.
            cancel.Click += (_, _) => { DialogResult = false; };
            var ok = new System.Windows.Controls.Button
            {
                Content = "用这张", MinWidth = 92,
                Margin = new Thickness(8, 0, 0, 0),
                Style = Res("PrimaryButton", (Style?)null),
                IsDefault = true,
            };
            // Confirm does nothing when no tile is selected, so the dialog stays open.
            ok.Click += (_, _) => Confirm();
            bottom.Children.Add(cancel);
            bottom.Children.Add(ok);
            stack.Children.Add(bottom);

            Content = card;

            // 先用传进来的目录，打不开就走"图片"库，再没有就回到主目录。
            var start = initialDir;
            // Falls back from the requested directory to the Pictures folder, then to the user
            // profile.
            if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
                start = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
                start = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Navigate(start);

            // Escape cancels from anywhere in the window.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        }

        void Confirm()
        {
            // The path comes from the selected tile's Tag. Without a selection, SelectedFile stays
            // null and the window remains open.
            SelectedFile = _picked?.Tag as string;
            if (SelectedFile is not null) DialogResult = true;
        }

        static string ParentOf(string path)
        {
            // GetParent returns null at a root, and it throws on malformed input. In both cases
            // the input path is returned unchanged.
            try { var p = Directory.GetParent(path); if (p != null) return p.FullName; }
            catch { }
            return path;
        }

        void Navigate(string path)
        {
            // Clearing the grid and the selection first means an old selection never survives into
            // a new listing, even when the new path fails.
            _grid.Children.Clear();
            _picked = null;

            // An invalid path leaves _current and the text box at their previous values and shows
            // only the hint.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                _grid.Children.Add(Hint("这个目录打不开，换个路径再试。"));
                return;
            }

            _current = path;
            _path.Text = path;

            // 按文件名排，最多列 120 张。
            List<string> files;
            try
            {
                // Lists only the top level of the directory. Because OrderBy has to see every
                // match, all files are enumerated and sorted case-insensitively before the first
                // 120 are kept. Access errors raised during enumeration surface at ToList, inside
                // this try.
                files = Directory.EnumerateFiles(path)
                    .Where(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .Take(120)
                    .ToList();
            }
            catch (Exception ex)
            {
                _grid.Children.Add(Hint("读不了这个目录：" + ex.Message));
                return;
            }

            if (files.Count == 0)
            {
                _grid.Children.Add(Hint("这一层没有图片文件，支持 jpg、jpeg、png、bmp、gif。"));
                return;
            }

            // The tiles follow the sorted order, so the on-screen order is alphabetical by file
            // name.
            foreach (var file in files) _grid.Children.Add(Tile(file));
        }

        System.Windows.UIElement Hint(string text)
            => new System.Windows.Controls.TextBlock
            {
                Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = Res<System.Windows.Media.Brush>("Ink45Brush", System.Windows.Media.Brushes.Gray),
                Margin = new Thickness(4, 8, 4, 8),
            };

        /// <summary>解到 128 宽就够缩略图用；读不了的图返 null。</summary>
        static ImageSource? Thumb(string file)
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 128;
                bmp.UriSource = new Uri(file);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a fixed 120×138 card. Its Tag holds the full file path that Confirm reads back.
        /// </summary>
        System.Windows.Controls.Border Tile(string file)
        {
            var image = new System.Windows.Controls.Image
            {
                Width = 104, Height = 104, Stretch = System.Windows.Media.Stretch.UniformToFill,
                Source = Thumb(file),
            };

            var name = new System.Windows.Controls.TextBlock
            {
                Text = Path.GetFileNameWithoutExtension(file), FontSize = 11.5,
                MaxWidth = 112, TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = System.Windows.TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = Res<System.Windows.Media.Brush>("Ink70Brush", System.Windows.Media.Brushes.DimGray),
                Margin = new Thickness(0, 4, 0, 0),
            };

            var tile = new System.Windows.Controls.Border
            {
                Tag = file, Width = 120, Height = 138, Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(6), CornerRadius = new CornerRadius(6),
                Background = Res<System.Windows.Media.Brush>("SurfaceBrush", System.Windows.Media.Brushes.WhiteSmoke),
                BorderBrush = Res<System.Windows.Media.Brush>("LineBrush", System.Windows.Media.Brushes.Gray),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new System.Windows.Controls.StackPanel
                {
                    Children =
                    {
                        new System.Windows.Controls.Border
                        {
                            // ClipToBounds trims the part of a UniformToFill image that spills
                            // outside the 104-pixel square.
                            Width = 104, Height = 104, CornerRadius = new CornerRadius(4),
                            ClipToBounds = true,
                            Child = image,
                        },
                        name,
                    },
                },
            };

            // Marking the release as handled keeps it from bubbling further. A single click
            // therefore selects the tile on release.
            tile.MouseLeftButtonUp += (_, e) => { e.Handled = true; Select(tile); };
            // 第二下按下算双击：选中并直接用这张。
            tile.MouseLeftButtonDown += (_, e) => { if (e.ClickCount < 2) return; e.Handled = true; Select(tile); Confirm(); };
            // On a double click, the first press is ignored and its release selects the tile. The
            // second press, with ClickCount 2, selects again and confirms, which closes the
            // window.
            return tile;
        }

        /// <summary>
        /// Restores the previous tile to the thin line border before highlighting the new one with
        /// a 2-pixel accent border, so at most one tile looks selected.
        /// </summary>
        void Select(System.Windows.Controls.Border tile)
        {
            if (_picked is not null)
            {
                _picked.BorderBrush = Res<System.Windows.Media.Brush>("LineBrush", System.Windows.Media.Brushes.Gray);
                _picked.BorderThickness = new Thickness(1);
            }
            _picked = tile;
            tile.BorderBrush = Res<System.Windows.Media.Brush>("AccentBrush", System.Windows.Media.Brushes.Chocolate);
            tile.BorderThickness = new Thickness(2);
        }
    }

    // ---------- 挑文件夹 ------------------------------------------

    /// <summary>挑一个文件夹：路径栏可以直接敲，单击一行进入该文件夹。</summary>
    internal sealed class FolderPicker : System.Windows.Window
    {
        readonly System.Windows.Controls.TextBox _path;
        readonly System.Windows.Controls.StackPanel _list;
        /// <summary>
        /// An empty value means the drive list is showing, and Confirm refuses to return it.
        /// </summary>
        string _current = "";

        public string? SelectedPath { get; private set; }

        /// <summary>
        /// The title argument becomes the heading text inside the card. The window's own Title
        /// property is left unset.
        /// </summary>
        public FolderPicker(System.Windows.Window owner, string title, string? initial)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Width = 520; Height = 470;
            ShowInTaskbar = false;
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            if (owner is not null) Owner = owner;
            var icon = AppIconSource();
            if (icon is not null) Icon = icon;

            // 其余挑窗口的套路：无边框 + 圆角白卡 + 阴影，应用内一致。
            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Res<System.Windows.Media.Brush>("PaperBrush", System.Windows.Media.Brushes.White),
                BorderBrush = Res<System.Windows.Media.Brush>("LineBrush", System.Windows.Media.Brushes.Gray),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 20, 24, 18),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 26, ShadowDepth = 4, Direction = 270, Opacity = 0.14,
                    Color = System.Windows.Media.Colors.Black,
                },
            };
            card.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    try { DragMove(); } catch { }
            };

            var stack = new System.Windows.Controls.StackPanel();
            card.Child = stack;

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontFamily = Res("SerifFont", new System.Windows.Media.FontFamily("Microsoft YaHei UI")),
                FontSize = 17, Foreground = Res<System.Windows.Media.Brush>("InkBrush", System.Windows.Media.Brushes.Black),
                Margin = new Thickness(0, 0, 0, 12),
            });

            // 上一级 + 路径栏，回车跳到敲进去的路径。
            var pathBar = new System.Windows.Controls.DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
            var up = new System.Windows.Controls.Button
            {
                Content = "↑ 上一级",
                Style = Res("GhostButton", (Style?)null),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // From the drive list, _current is "". GetParent throws on "", so ParentOf returns ""
            // and Navigate shows the drives again.
            up.Click += (_, _) => Navigate(ParentOf(_current));
            System.Windows.Controls.DockPanel.SetDock(up, System.Windows.Controls.Dock.Left);
            pathBar.Children.Add(up);
            _path = new System.Windows.Controls.TextBox
            {
                MinHeight = 32, FontSize = 13, Text = "",
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            };
            _path.KeyDown += (_, e) => { if (e.Key == Key.Enter) Navigate(_path.Text); };
            pathBar.Children.Add(_path);
            stack.Children.Add(pathBar);

            _list = new System.Windows.Controls.StackPanel();
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                Height = 268,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 0, 14),
                Content = _list,
            };
            stack.Children.Add(scroll);

            var bottom = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            var cancel = new System.Windows.Controls.Button
            {
                Content = "取消", MinWidth = 68,
                Style = Res("GhostButton", (Style?)null),
            };
            cancel.Click += (_, _) => { DialogResult = false; };
            // Unlike the image picker's OK button, this one isn't IsDefault, so Enter in the path
            // box only navigates.
            var ok = new System.Windows.Controls.Button
            {
                Content = "选这个文件夹", MinWidth = 108,
                Style = Res("PrimaryButton", (Style?)null),
                Margin = new Thickness(8, 0, 0, 0),
            };
            ok.Click += (_, _) => Confirm();
            bottom.Children.Add(cancel);
            bottom.Children.Add(ok);
            stack.Children.Add(bottom);

            Content = card;

            // Falls back from the given folder to the Music folder, then to the user profile.
            var start = initial;
            if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
                start = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
                start = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // If the start path still fails, Navigate switches to the drive list, which resets
            // _current to "".
            _current = start;
            Navigate(start);

            KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        }

        void Confirm()
        {
            // Blank means the drive list is showing, so there is no folder to return and the
            // window stays open.
            if (string.IsNullOrWhiteSpace(_current)) return;

            // Returns the folder currently being listed, not any row under the mouse.
            SelectedPath = _current;
            DialogResult = true;
        }

        static string ParentOf(string path)
        {
            try
            {
                // Returns the parent's full path. At a root or on a malformed path, the input
                // comes back unchanged.
                var p = Directory.GetParent(path);
                if (p != null) return p.FullName;
            }
            catch { }
            return path;
        }

        void Navigate(string? path)
        {
            _list.Children.Clear();
            // A blank or null path shows the list of drives instead of a folder.
            if (string.IsNullOrWhiteSpace(path)) { AddDrives(); return; }
            // Outer whitespace is trimmed first, then surrounding double quotes. For example, `
            // "D:\Music" ` becomes `D:\Music`.
            path = path.Trim().Trim('"');
            if (!Directory.Exists(path))
            {
                // The hint goes above the drive list. AddDrives then clears _current and the text
                // box, so the bad text doesn't stay in the path bar.
                AddHint("这个目录打不开：" + path);
                AddDrives();
                return;
            }

            _current = path;
            _path.Text = path;

            string[] subs;
            // If listing fails, _current and the text box already show this path, so the OK button
            // can still return it even though no rows appear.
            try { subs = Directory.GetDirectories(path); }
            catch (Exception ex) { AddHint("读不了这个目录：" + ex.Message); return; }

            // Sorts sub-folder paths case-insensitively so rows appear alphabetically.
            Array.Sort(subs, StringComparer.OrdinalIgnoreCase);
            foreach (var sub in subs)
            {
                var info = new DirectoryInfo(sub);
                // Skips hidden and system folders.
                if (info.Attributes.HasFlag(FileAttributes.Hidden)
                    || info.Attributes.HasFlag(FileAttributes.System)) continue;
                AddRow(info.Name, sub);
            }
            // The hint also appears when every sub-folder was skipped as hidden or system.
            if (_list.Children.Count == 0) AddHint("这里没有子文件夹，可以直接选它。");
        }

        void AddDrives()
        {
            // Clearing _current here is what makes Confirm refuse while the drive list is showing.
            _current = "";
            _path.Text = "";
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that aren't ready are skipped. Each drive has its own try block, so
                    // one failing drive doesn't stop the rest from being listed.
                    if (!d.IsReady) continue;
                    // The row label is the drive name plus its volume label after two spaces when
                    // one exists, for example "C:\  System". The row navigates to the drive's root
                    // directory.
                    AddRow(d.Name + (string.IsNullOrWhiteSpace(d.VolumeLabel) ? "" : "  " + d.VolumeLabel), d.RootDirectory.FullName);
                }
                catch { }
            }
        }

        /// <summary>
        /// A single press navigates into the row's folder. A second press within 380 ms confirms,
        /// and by then _current is already that folder from the first press. Double-clicking a row
        /// therefore picks that row's folder, even though the list has been rebuilt under the
        /// pointer.
        /// </summary>
        void AddRow(string label, string fullPath)
        {
            var row = new System.Windows.Controls.Button
            {
                Content = "▸  " + label,
                Style = Res("GhostButton", (Style?)null),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(8, 6, 8, 6),
                // Click fires on the press, while the left button still reads as pressed.
                ClickMode = System.Windows.Controls.ClickMode.Press,
            };
            row.Click += (_, _) =>
            {
                // The second press lands on whatever row of the new listing is under the pointer.
                // Only the timing matters, not which row it is.
                if (IsDoubleClick()) Confirm();
                else Navigate(fullPath);
            };
            _list.Children.Add(row);
        }

        /// <summary>
        /// Static, so the timestamp is shared by every FolderPicker instance. It starts at
        /// type-initialization time.
        /// </summary>
        static long _lastClickTicks = DateTime.UtcNow.Ticks;

        static bool IsDoubleClick()
        {
            // A click triggered from the keyboard finds the left button released, so it returns
            // false without touching the timestamp.
            if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return false;
            // Ticks are 100 ns each, so 3,800,000 ticks is 380 ms. A click counts as a double
            // click only while the left button still reads as pressed and it falls inside that
            // window measured from _lastClickTicks, the time of the click before it.
            var now = DateTime.UtcNow.Ticks;
            var dbl = now - _lastClickTicks < 3800000L;
            // Every mouse press updates the timestamp. With three quick presses, the third is
            // measured from the second, so both the second and third count as double clicks.
            _lastClickTicks = now;
            return dbl;
        }

        /// <summary>
        /// Appends a grey, wrapping message below any rows already in the list.
        /// </summary>
        void AddHint(string text)
            => _list.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text, FontSize = 12.5,
                Foreground = Res<System.Windows.Media.Brush>("Ink45Brush", System.Windows.Media.Brushes.Gray), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 6, 8, 6),
            });
    }

    /// <summary>几个按钮排横的小对话框；标了 Primary 的按钮是主色，其余是幽灵色。</summary>
    internal sealed class Dialog : System.Windows.Window
    {
        /// <summary>
        /// Exists only when a non-null initial text was passed. Its presence switches both Enter
        /// and Escape handling from window level to the text box.
        /// </summary>
        readonly System.Windows.Controls.TextBox? _input;

        /// <summary>
        /// Stays at its default None until a button or key sets it. Closing the window any other
        /// way leaves it None.
        /// </summary>
        public MessageBoxResult Result { get; private set; }
        public string? InputText { get; private set; }

        public Dialog(System.Windows.Window owner, string title, string message,
                      (string Label, MessageBoxResult Result, bool Primary)[] buttons, string? initial)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            // Width is fixed at 400 while the height grows to fit the message.
            SizeToContent = SizeToContent.Height;
            Width = 400;
            ShowInTaskbar = false;
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            if (owner is not null) Owner = owner;
            var icon = AppIconSource();
            if (icon is not null) Icon = icon;

            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Res<System.Windows.Media.Brush>("PaperBrush", System.Windows.Media.Brushes.White),
                BorderBrush = Res<System.Windows.Media.Brush>("LineBrush", System.Windows.Media.Brushes.Gray),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 20, 24, 18),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 26, ShadowDepth = 4, Direction = 270, Opacity = 0.14,
                    Color = System.Windows.Media.Colors.Black,
                },
            };
            card.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    try { DragMove(); } catch { }
            };

            var stack = new System.Windows.Controls.StackPanel();
            card.Child = stack;

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontFamily = Res("SerifFont", new System.Windows.Media.FontFamily("Microsoft YaHei UI")),
                FontSize = 17, Foreground = Res<System.Windows.Media.Brush>("InkBrush", System.Windows.Media.Brushes.Black),
                Margin = new Thickness(0, 0, 0, 10),
            });
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message, FontSize = 12.5, LineHeight = 21,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res<System.Windows.Media.Brush>("Ink70Brush", System.Windows.Media.Brushes.DimGray),
                Margin = new Thickness(0, 0, 0, initial is null ? 18 : 12),
            });

            if (initial is not null)
            {
                _input = new System.Windows.Controls.TextBox { Text = initial, Margin = new Thickness(0, 0, 0, 18) };
                // Selecting all of the initial text lets the first keystroke replace it.
                _input.SelectAll();
                // 输入框里回车就确定，Esc 就取消。
                _input.KeyDown += (_, e) =>
                {
                    // The window-level KeyDown handler skips these keys when _input exists, so a
                    // key bubbling up from here isn't handled twice.
                    if (e.Key == Key.Enter) { InputText = _input.Text; Result = MessageBoxResult.OK; DialogResult = true; }
                    else if (e.Key == Key.Escape) { Result = MessageBoxResult.Cancel; DialogResult = false; }
                };
                stack.Children.Add(_input);
            }

            var bottom = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            // Buttons are added in array order, left to right, each with an 8-pixel left margin.
            foreach (var (label, result, primary) in buttons)
            {
                var button = new System.Windows.Controls.Button
                {
                    Content = label,
                    Margin = new Thickness(8, 0, 0, 0),
                    MinWidth = 68,
                    Style = Res(primary ? "PrimaryButton" : "GhostButton", (Style?)null),
                };
                button.Click += (_, _) =>
                {
                    Result = result;
                    InputText = _input?.Text;
                    // DialogResult is true only for OK or Yes. No and Cancel both give false, so
                    // callers must read Result to tell them apart.
                    DialogResult = result is MessageBoxResult.OK or MessageBoxResult.Yes;
                };
                bottom.Children.Add(button);
            }
            stack.Children.Add(bottom);

            Content = card;
            // Focus is deferred until Loaded, when the text box is part of a shown window.
            if (initial is not null) Loaded += (_, _) => _input?.Focus();

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && _input is null)
                {
                    // FirstOrDefault returns a default tuple, whose Result is None, when nothing
                    // matches. For a lone OK button, Escape therefore reports Cancel. For
                    // YesNoCancel, Cancel comes first in the array and wins over No.
                    var cancel = buttons.FirstOrDefault(b => b.Result is MessageBoxResult.Cancel or MessageBoxResult.No);
                    Result = cancel.Result == default ? MessageBoxResult.Cancel : cancel.Result;
                    DialogResult = false;
                }
                // 没有输入框时，回车按主按钮算。
                else if (e.Key == Key.Enter && _input is null)
                {
                    var primary = buttons.FirstOrDefault(b => b.Primary);
                    // Without a primary button, the default tuple's None result makes Enter do
                    // nothing.
                    if (primary.Result != default)
                    {
                        Result = primary.Result;
                        DialogResult = primary.Result is MessageBoxResult.OK or MessageBoxResult.Yes;
                    }
                }
            };
        }
    }
}
