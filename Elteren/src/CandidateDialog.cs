/*
 * Builds, entirely in code, a borderless modal dialog that lists online metadata candidates for
 * one track, each as a clickable row carrying its Candidate in Tag. Clicking a row marks it
 * through Select, which keeps a single highlighted row in _picked. The apply button, Enter via
 * IsDefault, or a double click on a row all go through Confirm, which copies the picked candidate
 * and the cover-only checkbox into Chosen and CoverOnly and closes with a true result. Cancel and
 * Escape close with false and leave Chosen null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elteren;

// 「在线补资料」：摆出在线查到的候选，挑一条套用；可以只要它的封面。
public sealed class CandidateDialog : Window
{
    /// <summary>
    /// The row currently highlighted; its Tag holds the Candidate that Confirm hands back, and it
    /// stays null until the first row click.
    /// </summary>
    private Border? _picked;

    /// <summary>挑中的候选；取消时为 null。</summary>
    public Candidate? Chosen { get; private set; }

    /// <summary>勾了「只换封面」：其余资料不动。</summary>
    public bool CoverOnly { get; private set; }

    public CandidateDialog(Track t, List<Candidate> hits)
    {
        Title = "在线补资料";
        // AllowsTransparency requires WindowStyle.None, and the transparent background lets the
        // card's rounded corners show; with no title bar, dragging comes from the card's own mouse
        // handler.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // Only the width is fixed and the height follows the content; the list's ScrollViewer caps
        // the candidate area at 400, so long result sets scroll instead of growing the window.
        SizeToContent = SizeToContent.Height;
        Width = 520;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.ApplyIcon(this);

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Ui.Res<Brush>("PaperBrush", Brushes.White),
            BorderBrush = Ui.Res<Brush>("LineBrush", Brushes.Gray),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22, 18, 22, 16),
        };
        card.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws when the button is no longer down, so the state is checked first and
            // any exception is swallowed.
            if (e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch { }
        };
        var stack = new StackPanel();
        card.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Text = "在线补资料",
            FontFamily = Ui.Res("SerifFont", new FontFamily("Microsoft YaHei UI")),
            FontSize = 17, Foreground = Ui.Res<Brush>("InkBrush", Brushes.Black),
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"「{t.Title}」· {t.ArtistOrDash} · {t.AlbumOrDash}\n找到 {hits.Count} 条候选，单击选中，双击直接套用。",
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res<Brush>("Ink45Brush", Brushes.Gray),
            Margin = new Thickness(0, 4, 0, 12),
        });

        // Created before the rows because each row's double-click handler reads this checkbox; Row
        // captures it, so it must be assigned before the first Row call in the loop below.
        var coverOnly = new CheckBox
        {
            Content = "只换封面", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ui.Res<Brush>("Ink70Brush", Brushes.DimGray),
        };
        var list = new StackPanel();
        foreach (var c in hits) list.Children.Add(Row(c));
        stack.Children.Add(new ScrollViewer
        {
            Content = list, MaxHeight = 400,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // With LastChildFill off, the right-docked buttons keep their own width and the free space
        // stays between the checkbox and the buttons.
        var bottom = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(coverOnly, Dock.Left);
        bottom.Children.Add(coverOnly);
        var ok = new Button
        {
            Content = "套用", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = true,
            Style = Ui.Res("PrimaryButton", (Style?)null),
        };
        ok.Click += (_, _) => Confirm(coverOnly.IsChecked == true);
        var cancel = new Button { Content = "取消", MinWidth = 68, Style = Ui.Res("GhostButton", (Style?)null) };
        // Setting DialogResult on a window opened with ShowDialog closes it and makes ShowDialog
        // return that value.
        cancel.Click += (_, _) => DialogResult = false;
        // Both buttons dock right in insertion order, so the apply button sits at the far right
        // and cancel sits to its left.
        DockPanel.SetDock(ok, Dock.Right);
        DockPanel.SetDock(cancel, Dock.Right);
        bottom.Children.Add(ok);
        bottom.Children.Add(cancel);
        stack.Children.Add(bottom);

        Content = card;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };

        Border Row(Candidate c)
        {
            var art = new Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(4), ClipToBounds = true,
                Background = Ui.Res<Brush>("PaperDeepBrush", Brushes.WhiteSmoke),
                Margin = new Thickness(0, 0, 10, 0),
            };
            // The cover loads from its URL in the background; a bad URL just leaves the tile empty.
            if (!string.IsNullOrWhiteSpace(c.CoverUrl))
                try { art.Child = new Image { Source = new BitmapImage(new Uri(c.CoverUrl)), Stretch = Stretch.UniformToFill }; }
                catch { }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = c.Line, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Res<Brush>("InkBrush", Brushes.Black),
            });
            // The agreement part appears only when Agree exceeds one; Score is formatted without
            // decimals, so 87.6 shows as 88.
            text.Children.Add(new TextBlock
            {
                Text = $"{c.Badge} · 匹配 {c.Score:0} 分" + (c.Agree > 1 ? $" · {c.Agree} 家一致" : ""),
                FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0),
                Foreground = Ui.Res<Brush>("Ink45Brush", Brushes.Gray),
            });
            var dock = new DockPanel();
            DockPanel.SetDock(art, Dock.Left);
            dock.Children.Add(art);
            dock.Children.Add(text);

            // Tag carries the candidate so Confirm can recover it from _picked without a separate
            // lookup.
            var row = new Border
            {
                Child = dock, Tag = c, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                Background = Ui.Res<Brush>("SurfaceBrush", Brushes.WhiteSmoke),
                BorderBrush = Ui.Res<Brush>("LineBrush", Brushes.Gray), BorderThickness = new Thickness(1),
            };
            // Handled keeps clicks on a row from starting a window drag; the second press of a
            // double click applies the row at once.
            row.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                Select(row);
                if (e.ClickCount >= 2) Confirm(coverOnly.IsChecked == true);
            };
            return row;
        }
    }

    /// <summary>
    /// Resets the previous row's border before highlighting the new one, so at most one row is
    /// marked; clicking the same row again just reapplies the highlight.
    /// </summary>
    private void Select(Border row)
    {
        if (_picked is not null)
        {
            _picked.BorderBrush = Ui.Res<Brush>("LineBrush", Brushes.Gray);
            _picked.BorderThickness = new Thickness(1);
        }
        _picked = row;
        row.BorderBrush = Ui.Res<Brush>("AccentBrush", Brushes.Chocolate);
        row.BorderThickness = new Thickness(2);
    }

    private void Confirm(bool coverOnly)
    {
        // With nothing picked the dialog stays open.
        if (_picked?.Tag is not Candidate c) return;
        // Chosen and CoverOnly are set before DialogResult because setting DialogResult closes the
        // dialog, and the caller reads them right after.
        Chosen = c;
        CoverOnly = coverOnly;
        DialogResult = true;
    }
}
