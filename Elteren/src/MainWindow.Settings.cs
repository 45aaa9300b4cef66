/*
 * Builds the main window's settings page as one vertical StackPanel of WPF controls, and holds the
 * handlers behind its organize and export buttons. BuildSettings puts together the toggles, the
 * desktop lyric colour and size pickers, read-only info rows, cache and bulk actions, and the
 * file-organizing section, and wires each control to a handler. Toggle and Row are small layout
 * helpers it reuses. PreviewOrganize and ApplyOrganize both need a target directory, call
 * EnsureFull, and build the same plan from _all with Organizer.Plan. Preview only shows that plan
 * in a dialog, while apply moves files after a confirmation and then reloads. ExportJson writes a
 * snapshot of options, sources, playlists and tracks as JSON into My Documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Elteren;

public sealed partial class MainWindow
{
    /// <summary>
    /// In this code it is assigned only by the now-playing info toggle, just before RebuildNowInfo
    /// runs, so it holds the latest toggle choice at that point.
    /// </summary>
    bool _nowInfoOn;

    /// <summary>
    /// Returns a new control tree on every call; the handlers close over locals such as dirText,
    /// layoutBox and nameBox, so each built page is tied to its own controls.
    /// </summary>
    UIElement BuildSettings()
    {
        var panel = new StackPanel();
            // The account block comes first, followed by a 1px divider drawn with LineBrush.
            panel.Children.Add(BuildAccountBlock());
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = (Brush)FindResource("LineBrush"),
                Margin = new Thickness(0, 4, 0, 20),
            });

        // _restoreLast and _pinned are kept in fields as well as in settings, because ExportJson
        // later reads the fields and not the stored strings.
        panel.Children.Add(Toggle("启动时恢复上次进度", "关掉后每次打开都从曲库第一首等你点。",
            _restoreLast, v => { _restoreLast = v; Library.SetSetting("restoreLast", v ? "1" : "0"); }));
        panel.Children.Add(Toggle("小窗置顶", "卡片与胶囊浮在其它窗口上面（下次打开生效）。",
            _pinned, v => { _pinned = v; Library.SetSetting("pinned", v ? "1" : "0"); }));
        // The defaults differ on purpose: autoFill tests != "0", so a missing setting counts as
        // on, while nowInfo below tests == "1", so a missing setting counts as off.
        panel.Children.Add(Toggle("开机自动补封面和歌词", "每次打开只补一天一次、最多 24 首，缺什么补什么；关掉就完全不出站。",
            Library.GetSetting("autoFill") != "0", v => Library.SetSetting("autoFill", v ? "1" : "0")));
        panel.Children.Add(Toggle("正在播放页显示曲目信息", "默认收起。打开后在「正在播放」的唱片下面列出专辑、年份、格式、时长、文件与所在位置。",
            Library.GetSetting("nowInfo") == "1",
            v => { _nowInfoOn = v; Library.SetSetting("nowInfo", v ? "1" : "0"); RebuildNowInfo(); }));

        panel.Children.Add(new TextBlock { Text = "桌面歌词", Style = (Style)FindResource("Title2"), Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(new TextBlock
        {
            Text = "字色和字号改完立刻生效；歌词窗上右键也是这两项。默认「温和」是暖纸灰——原来直接用朱砂，压在桌面上太跳，暖色壁纸上还会糊成一片。",
            Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap,
        });
        var swatches = new List<UIElement>();
        foreach (var (title, hex) in DesktopLyric.Palette)
        {
            // The compare ignores case, so a saved "#ABCDEF" still marks the palette entry
            // "#abcdef" as current; the current swatch gets a 2px AccentBrush border, the others a
            // 1px LineBrush border.
            var current = string.Equals(hex, DesktopLyric.HexSetting(), StringComparison.OrdinalIgnoreCase);
            var sw = new Border
            {
                Width = 30, Height = 22, Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(4),
                Background = DesktopLyric.BrushFrom(hex),
                BorderBrush = (Brush)FindResource(current ? "AccentBrush" : "LineBrush"),
                BorderThickness = new Thickness(current ? 2 : 1),
                Cursor = Cursors.Hand, ToolTip = title,
            };
            // The colour is saved and an open desktop lyric is restyled in place. The settings page
            // is then rebuilt so the highlighted swatch follows the new choice.
            sw.MouseLeftButtonUp += (_, _) => PickDesktopLyricColor(hex);
            swatches.Add(sw);
        }
        panel.Children.Add(SettingsLine("字色", swatches.ToArray()));

        var steps = new List<UIElement>();
        foreach (var (label, size) in DesktopLyric.Steps)
        {
            // Sizes are compared with a 0.01 tolerance instead of ==, so a saved size that differs
            // from a step only by rounding still highlights that step with HoverBrush.
            var current = Math.Abs(size - DesktopLyric.SizeSetting()) < 0.01;
            var b = new Button
            {
                Content = label, Style = (Style)FindResource("GhostButton"),
                Margin = new Thickness(0, 0, 6, 0),
                Background = current ? (Brush)FindResource("HoverBrush") : Brushes.Transparent,
                ToolTip = $"{size:0} 号",
            };
            // A size change keeps the saved colour; only the size is written.
            b.Click += (_, _) => PickDesktopLyricSize(size);
            steps.Add(b);
        }
        panel.Children.Add(SettingsLine("字号", steps.ToArray()));

        panel.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, 8, 0, 20) });
        // These rows are filled in once, when the page is built, and show the counts and paths of
        // that moment until the page is built again.
        panel.Children.Add(Row("版本", $"{Update.Version} · {Environment.OSVersion.VersionString}"));
        panel.Children.Add(Row("曲库", $"{_total} 首 · {_data.Albums.Count} 张专辑 · {RealSources().Count} 个来源"));
        panel.Children.Add(Row("歌词", $"{_data.LyricCount} 首有歌词"));
        panel.Children.Add(Row("资料库", _data.DbPath));
        panel.Children.Add(Row("封面缓存", Library.CacheDir));
        // BuildUpdateSection appends its controls straight into panel, so they land between the
        // info rows and the next divider.
        BuildUpdateSection(panel);
        panel.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, 22, 0, 18) });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        var changeCacheDir = new Button
        {
            Content = "换缓存目录…", Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(10, 4, 10, 4), FontSize = 12,
        };
        changeCacheDir.Click += (_, _) => ChooseCacheDir();
        var clear = new Button
        {
            Content = "清空缓存", Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(10, 4, 10, 4), FontSize = 12, Margin = new Thickness(10, 0, 0, 0),
        };
        clear.Click += (_, _) => ClearCache();
        actions.Children.Add(changeCacheDir);
        actions.Children.Add(clear);
        panel.Children.Add(actions);

        var heavy = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var fillBtn = new Button
        {
            Content = "批量补资料与歌词", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 10, 0),
        };
        fillBtn.Click += (_, _) => EnrichMissing();
        heavy.Children.Add(fillBtn);
        var exportBtn = new Button { Content = "导出资料库 JSON", Style = (Style)FindResource("GhostButton") };
        exportBtn.Click += (_, _) => ExportJson();
        heavy.Children.Add(exportBtn);
        panel.Children.Add(heavy);

        panel.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, 22, 0, 18) });
        panel.Children.Add(Row("整理文件",
            "把音频按「歌手 / 专辑」归类并改名。先预演看路径，确认后再真搬。"));

        var org = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

        var dirRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // A null, empty or whitespace-only _organizeRoot counts as not chosen and shows the
        // placeholder in the grey Ink45Brush. The same TextBlock is passed to PickOrganizeRoot so
        // that handler has the label to work on.
        var dirText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(_organizeRoot) ? "还没选目标目录" : _organizeRoot,
            FontSize = 12.5,
            Foreground = string.IsNullOrWhiteSpace(_organizeRoot)
                ? (Brush)FindResource("Ink45Brush") : (Brush)FindResource("InkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 560,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var pickDir = new Button
        {
            Content = "选目录…", Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(12, 0, 0, 0),
        };
        pickDir.Click += (_, _) => PickOrganizeRoot(dirText);
        dirRow.Children.Add(dirText);
        dirRow.Children.Add(pickDir);
        org.Children.Add(dirRow);

        var patternRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        patternRow.Children.Add(new TextBlock
        {
            Text = "目录结构", FontSize = 12.5, Foreground = (Brush)FindResource("Ink45Brush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        });
        var layoutBox = new ComboBox { Width = 180, FontSize = 12.5 };
        layoutBox.Items.Add(Organizer.LayoutLabel("none"));
        layoutBox.Items.Add(Organizer.LayoutLabel("artist"));
        layoutBox.Items.Add(Organizer.LayoutLabel("album"));
        // Any key other than "artist" or "album", including null, selects index 0 ("none"); for
        // example "album" gives 2.
        layoutBox.SelectedIndex = _organizeLayout switch { "artist" => 1, "album" => 2, _ => 0 };
        // SetOrganizeLayout maps the index back to the key and saves it, so its index order must
        // match the items above.
        layoutBox.SelectionChanged += (_, _) => SetOrganizeLayout(layoutBox);
        patternRow.Children.Add(layoutBox);

        patternRow.Children.Add(new TextBlock
        {
            Text = "命名", FontSize = 12.5, Foreground = (Brush)FindResource("Ink45Brush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 10, 0),
        });
        var nameBox = new ComboBox { Width = 150, FontSize = 12.5 };
        nameBox.Items.Add(Organizer.NamingLabel("title"));
        nameBox.Items.Add(Organizer.NamingLabel("artist-title"));
        nameBox.Items.Add(Organizer.NamingLabel("track-title"));
        // Mirrors the layout box: "artist-title" is 1, "track-title" is 2, and any other key falls
        // to 0 ("title"). The index order has to match the items added above.
        nameBox.SelectedIndex = _organizeNaming switch { "artist-title" => 1, "track-title" => 2, _ => 0 };
        nameBox.SelectionChanged += (_, _) => SetOrganizeNaming(nameBox);
        patternRow.Children.Add(nameBox);
        org.Children.Add(patternRow);

        var orgPreview = new Button
        {
            Content = "预演整理", Style = (Style)FindResource("GhostButton"), HorizontalAlignment = HorizontalAlignment.Left,
        };
        orgPreview.Click += (_, _) => PreviewOrganize();
        var orgGo = new Button
        {
            Content = "开始整理（会移动文件）", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(10, 0, 0, 0),
        };
        orgGo.Click += (_, _) => ApplyOrganize();
        var orgRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        orgRow.Children.Add(orgPreview);
        orgRow.Children.Add(orgGo);
        org.Children.Add(orgRow);
        panel.Children.Add(org);

        return panel;
    }
    
    /// <summary>
    /// Stops with a notice when no target directory is set, so Organizer.Plan and Apply never get a
    /// blank root.
    /// </summary>
    void ApplyOrganize()
    {
        if (string.IsNullOrWhiteSpace(_organizeRoot))
        {
            MessageBox.Show(this, "先选一个目标目录。", "整理文件", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // EnsureFull runs before the plan is built, so the plan reads _all only after that call.
        EnsureFull();
        var plan = Organizer.Plan(_all, _organizeRoot, _organizeLayout, _organizeNaming);
        // Only Move entries change the disk. If there are none, the counts of Keep and Conflict
        // entries are reported and nothing else happens. For example, a plan of 10 with 7 Keep and
        // 3 Conflict shows "0 to move" and returns.
        var move = plan.Count(p => p.Kind == Organizer.Kind.Move);
        if (move == 0)
        {
            var keep = plan.Count(p => p.Kind == Organizer.Kind.Keep);
            var conflict = plan.Count(p => p.Kind == Organizer.Kind.Conflict);
            MessageBox.Show(this, $"没有要动的文件（已在位 {keep} 首，目标被占 {conflict} 首）。", "整理文件",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The last argument makes Cancel the default button, so pressing Enter on this warning
        // does not start moving files.
        var yes = MessageBox.Show(this,
            $"要移动并改名 {move} 首到：\n{_organizeRoot}\n\n" +
            $"已在位 {plan.Count(p => p.Kind == Organizer.Kind.Keep)} 首、" +
            $"目标被占 {plan.Count(p => p.Kind == Organizer.Kind.Conflict)} 首会跳过。\n" +
            "移动后库里的播放进度、收藏、歌词会跟着走。这一步会改硬盘上的文件，确定吗？",
            "开始整理", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        if (yes != MessageBoxResult.OK) return;

        // The plan that was confirmed is passed to Apply unchanged, together with the same root.
        var r = Organizer.Apply(plan, _organizeRoot, null);
        // At most the first five error messages are listed, while the count shows every failure;
        // with 8 failures the text says 8 but lists 5 lines.
        var tail = r.Failed > 0 ? "\n\n失败：\n" + string.Join("\n", r.Errors.Take(5)) : "";
        MessageBox.Show(this, $"已移动 {r.Moved} 首，跳过 {r.Skipped} 首，失败 {r.Failed} 首。{tail}", "整理完成",
            MessageBoxButton.OK, r.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        // 移动会改每首歌的路径，索引要重建，却又不能打断正在播的这首。
        ReloadKeepingView();
        Toast($"已整理 {r.Moved} 首");
    }
    
    /// <summary>
    /// Uses the same guard and the same plan call as ApplyOrganize, but writes nothing. Only an
    /// empty plan stops it before the modal dialog, which is owned by this window.
    /// </summary>
    void PreviewOrganize()
    {
        if (string.IsNullOrWhiteSpace(_organizeRoot))
        {
            MessageBox.Show(this, "先选一个目标目录，再预演。\n" +
                "（预演只算路径，不会往里写任何文件。）", "整理文件", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        EnsureFull();
        var plan = Organizer.Plan(_all, _organizeRoot, _organizeLayout, _organizeNaming);
        if (plan.Count == 0)
        {
            MessageBox.Show(this, "曲库是空的，没什么可整理。", "整理文件", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new OrganizePreviewDialog(_organizeRoot, _organizeLayout, _organizeNaming, plan) { Owner = this }
            .ShowDialog();
    }
    
    /// <summary>
    /// A null or whitespace-only answer from the prompt cancels the export. The name is trimmed and
    /// gets ".json" added unless it already ends with it in any case: "backup" becomes
    /// "backup.json", while "Lib.JSON" stays as it is.
    /// </summary>
    void ExportJson()
    {
        var raw = Ui.Prompt(this, "导出资料库", "文件名（存到「我的文档」）", "elteren-library.json");
        if (string.IsNullOrWhiteSpace(raw)) return;
        var name = raw.Trim();
        if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) name += ".json";
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var path = Path.Combine(docs, name);
        // EnsureFull, serialization and the write are all inside the try, so any exception from
        // them ends in the warning box showing its message.
        try
        {
            EnsureFull();
            // Anonymous types are serialized under their property names as written, so the
            // explicit names stay camelCase (app, exportedAt), while copied members keep their
            // PascalCase names (Title, DurationMs). Each playlist carries its items from
            // Library.PlaylistItems.
            var doc = new
            {
                app = "elteren",
                version = Update.Version,
                exportedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                db = _data.DbPath,
                options = new { restoreLast = _restoreLast, pinned = _pinned },
                sources = RealSources().Select(s => new { s.Id, s.Label, s.Root, s.Kind }),
                playlists = Library.Playlists()
                    .Select(p => new { p.Id, Name = p.Name, Tracks = Library.PlaylistItems(p.Id) }),
                tracks = _all.Select(t => new
                {
                    t.Fingerprint, t.Title, t.Artist, t.Album, t.Genre, t.DurationMs, t.Year,
                    t.TrackNo, t.Codec, t.SampleRate, t.BitDepth, t.CoverUrl, t.Path,
                    source = t.SourceLabel, t.Favorite, t.PositionMs, t.Finished,
                }),
            };
            var json = JsonSerializer.Serialize(doc, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
            Directory.CreateDirectory(docs);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
            // Library.Playlists() is called again here just for the count shown in the message.
            MessageBox.Show($"已导出到\n{path}\n\n共 {_all.Count} 首、{Library.Playlists().Count} 张歌单。",
                "导出资料库", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception e)
        {
            MessageBox.Show("导出失败：" + e.Message, "导出资料库", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    
    /// <summary>
    /// IsChecked is set in the initializer before the handlers are attached, so building the row
    /// does not call onChange; after that, every Checked or Unchecked event passes true or false to
    /// it.
    /// </summary>
    UIElement Toggle(string title, string hint, bool value, Action<bool> onChange)
    {
        var box = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        box.Checked += (_, _) => onChange(true);
        box.Unchecked += (_, _) => onChange(false);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13.5 });
        text.Children.Add(new TextBlock { Text = hint, FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0),
            Foreground = (Brush)FindResource("Ink45Brush") });
        // The first column is sized to the checkbox and the second takes the remaining width, so
        // long hints stay aligned beside the box.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(box);
        grid.Children.Add(text);
        return grid;
    }
    
    /// <summary>
    /// Stacks a small grey label above a wrapping value, so long paths such as the database or
    /// cache directory break across lines instead of being cut off.
    /// </summary>
    UIElement Row(string label, string value)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = (Brush)FindResource("Ink45Brush") });
        sp.Children.Add(new TextBlock { Text = value, FontSize = 13, Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Ink70Brush") });
        return sp;
    }
}
