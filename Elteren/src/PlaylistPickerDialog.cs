/*
 * Builds a borderless modal card that lists playlists as clickable rows and reports the pick
 * through Chosen and DialogResult. The constructor lays out a title, a count line, a scrolling
 * list and a cancel button, and Row builds each entry. Clicking a row sets Chosen to that row's id
 * and closes with true. Cancel or Escape close with false and leave Chosen null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Elteren;

// 「加入歌单」：列出已有歌单，外加一行「新建歌单」。
public sealed class PlaylistPickerDialog : Window
{
    /// <summary>选中的歌单 id；0 表示「新建歌单」，取消时为 null。</summary>
    public long? Chosen { get; private set; }

    public PlaylistPickerDialog(List<Library.PlaylistInfo> playlists, int total)
    {
        Title = "加入歌单";
        WindowStyle = WindowStyle.None;
        // WPF only allows AllowsTransparency together with WindowStyle.None. The transparent
        // background is what lets the card's rounded corners show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // Height follows the content, so the list's MaxHeight of 360 caps how tall the dialog
        // grows. Longer lists scroll instead.
        SizeToContent = SizeToContent.Height;
        Width = 360;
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
        // With no title bar, pressing on the card is the only way to move the window. DragMove
        // throws if the left button is no longer down, hence the state check and the swallowed
        // exception.
        card.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch { }
        };
        var stack = new StackPanel();
        card.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Text = "加入歌单",
            FontFamily = Ui.Res("SerifFont", new FontFamily("Microsoft YaHei UI")),
            FontSize = 17, Foreground = Ui.Res<Brush>("InkBrush", Brushes.Black),
        });
        // total is only displayed here and has no effect on which rows are built.
        stack.Children.Add(new TextBlock
        {
            Text = $"{playlists.Count} 张歌单 · 曲库共 {total} 首",
            FontSize = 12, Foreground = Ui.Res<Brush>("Ink45Brush", Brushes.Gray),
            Margin = new Thickness(0, 2, 0, 12),
        });

        var list = new StackPanel();
        // 第一行永远是「新建歌单」（id 0），调用方再问名字。
        list.Children.Add(Row("＋ 新建歌单", "", 0));
        // The count column shows each playlist's own size, for example Count 12 gives "12 首". The
        // create-new row leaves it blank.
        foreach (var p in playlists) list.Children.Add(Row(p.Name, $"{p.Count} 首", p.Id));
        stack.Children.Add(new ScrollViewer
        {
            Content = list, MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var cancel = new Button
        {
            Content = "取消", MinWidth = 68, HorizontalAlignment = HorizontalAlignment.Right,
            Style = Ui.Res("GhostButton", (Style?)null),
        };
        // Setting DialogResult closes a window shown with ShowDialog, and Chosen is left null.
        cancel.Click += (_, _) => DialogResult = false;
        stack.Children.Add(cancel);

        Content = card;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
    }

    private Border Row(string name, string count, long id)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The name takes the star column and trims with an ellipsis, so a long name never pushes
        // the count out of view. Id 0 is drawn in the accent color.
        grid.Children.Add(new TextBlock
        {
            Text = name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Ui.Res<Brush>(id == 0 ? "AccentBrush" : "InkBrush", Brushes.Black),
        });
        var n = new TextBlock { Text = count, FontSize = 11.5, Foreground = Ui.Res<Brush>("Ink45Brush", Brushes.Gray) };
        Grid.SetColumn(n, 1);
        grid.Children.Add(n);

        var row = new Border
        {
            Child = grid, Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
        };
        // The background switches only while the pointer is over the row and goes back to
        // transparent on leave.
        row.MouseEnter += (_, _) => row.Background = Ui.Res<Brush>("HoverBrush", Brushes.WhiteSmoke);
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        // Handled keeps the click from reaching the card, which would start a window drag.
        row.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The pick happens on release. Handled stops the event from bubbling up to the card.
        row.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Chosen = id;
            DialogResult = true;
        };
        return row;
    }
}
