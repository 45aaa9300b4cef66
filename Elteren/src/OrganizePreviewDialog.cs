/*
 * Shows a read-only preview of a plan from Organizer.Plan. The constructor counts the items by
 * kind, then stacks a header with a confirm button, a summary, a notice and a list of the items
 * that would move or conflict. Kept items appear only in the counts, and nothing here moves files.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elteren;

// 「整理文件」的预演：说明这一版只预演不搬东西，摆出要怎么归类。
public sealed class OrganizePreviewDialog : Window
{
    private static readonly Brush Paper = new SolidColorBrush(Color.FromRgb(246, 243, 236));
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(34, 48, 46));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(122, 127, 118));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(176, 92, 63));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(220, 213, 198));

    public OrganizePreviewDialog(string root, string layout, string naming, IReadOnlyList<Organizer.PlanItem> plan)
    {
        Title = "整理文件 · 预演";
        Width = 720;
        // Height follows the content but stays between 320 and 720; the list's own MaxHeight of
        // 380 makes long plans scroll inside the list instead.
        SizeToContent = SizeToContent.Height;
        MinHeight = 320;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        Background = Paper;
        FontFamily = new FontFamily("Microsoft YaHei UI, 微软雅黑");

        // Three separate passes over the plan. With 10 items, of which 6 are Move, 3 Keep and 1
        // Conflict, the summary reads 10, 6, 3 and 1.
        int move = plan.Count(p => p.Kind == Organizer.Kind.Move);
        int keep = plan.Count(p => p.Kind == Organizer.Kind.Keep);
        int conflict = plan.Count(p => p.Kind == Organizer.Kind.Conflict);

        // Children docked Top stack in the order they are added, and LastChildFill lets the list,
        // added last, take the remaining space.
        var outer = new DockPanel { Margin = new Thickness(24, 20, 24, 18), LastChildFill = true };

        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 2) };
        // The PrimaryButton style must be found through this window's resource lookup, or
        // FindResource throws during construction.
        var confirm = new Button
        {
            Content = "知道了",
            Style = (Style)FindResource("PrimaryButton"),
            MinWidth = 88,
            Height = 30,
            FontSize = 12.5,
        };
        // Setting DialogResult closes a window opened with ShowDialog, and that call then returns
        // true.
        confirm.Click += (_, _) => DialogResult = true;
        // The button is docked right and added before the title, so the title, as the last child,
        // fills the rest of the row.
        DockPanel.SetDock(confirm, Dock.Right);
        header.Children.Add(confirm);
        header.Children.Add(new TextBlock
        {
            Text = "整理文件 · 预演",
            FontFamily = new FontFamily("Noto Serif SC, 宋体"),
            FontSize = 18,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);

        var summary = new TextBlock
        {
            Text = Organizer.LayoutLabel(layout) + " · " + Organizer.NamingLabel(naming) + " → " + root + "\n"
                 + $"共 {plan.Count} 首：要移动 {move} 首、已在位 {keep} 首、目标被占 {conflict} 首",
            FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(summary, Dock.Top);
        outer.Children.Add(summary);

        var note = new TextBlock
        {
            Text = "这一版只预演，不会移动或改名任何文件。真要整理时再单独确认。",
            FontSize = 11.5,
            Foreground = Accent,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(note, Dock.Top);
        outer.Children.Add(note);

        var list = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 12),
            MaxHeight = 380,
        };
        // With horizontal scrolling disabled, each row is held to the list width, so the
        // CharacterEllipsis trimming below can shorten long titles and paths.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Keep items are left out and at most 400 rows are built, while the summary still counts
        // every item.
        foreach (var item in plan.Where(p => p.Kind != Organizer.Kind.Keep).Take(400))
        {
            var row = new StackPanel { Margin = new Thickness(0, 3, 0, 5) };
            row.Children.Add(new TextBlock
            {
                Text = item.Track.Title + (string.IsNullOrWhiteSpace(item.Track.Artist) ? "" : " · " + item.Track.Artist),
                FontSize = 12.5,
                Foreground = Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Conflict rows get a label and the accent color, and moves get an arrow and the muted
            // color.
            row.Children.Add(new TextBlock
            {
                Text = (item.Kind == Organizer.Kind.Conflict ? "冲突  " : "→  ") + ShowPath(root, item.To),
                FontSize = 11,
                Foreground = item.Kind == Organizer.Kind.Conflict ? Accent : Muted,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            list.Items.Add(new ListBoxItem
            {
                Content = row,
                Padding = new Thickness(2, 2, 2, 2),
                Background = System.Windows.Media.Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
        }
        // The list is empty when every planned track is Keep or the plan itself is empty, for
        // example when Plan was given a blank root.
        if (list.Items.Count == 0)
        {
            list.Items.Add(new ListBoxItem
            {
                Content = new TextBlock { Text = "全部已在目标位置，不需要整理。", FontSize = 12.5, Foreground = Muted },
                Background = System.Windows.Media.Brushes.Transparent,
            });
        }
        outer.Children.Add(list);

        Content = outer;
    }

    /// <summary>
    /// Shows a target relative to root when it lies inside root: root C:\Music and
    /// C:\Music\Foo\a.mp3 give Foo\a.mp3. A result that starts with ".." lies outside root, so the
    /// full path is shown, and any exception from GetRelativePath also falls back to the full path.
    /// </summary>
    private static string ShowPath(string root, string full)
    {
        try
        {
            var rel = Path.GetRelativePath(root, full);
            return rel.StartsWith("..", StringComparison.Ordinal) ? full : rel;
        }
        catch
        {
            return full;
        }
    }
}
