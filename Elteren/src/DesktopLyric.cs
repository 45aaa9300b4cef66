// 桌面歌词窗口：透明、无边框的浮层，
// 常规状态下只显示当前一句——不撑开播放器窗口。
// 字色、字号、置顶都可在右键菜单里单独选；持久化到 Library 设置。
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elteren;

public partial class DesktopLyric : Window
{
    /// <summary>
    /// Owning main window, used to report style changes and to close the whole app. It can be null,
    /// and then the close item shuts down the application directly.
    /// </summary>
    internal MainWindow? Host;
    /// <summary>
    /// The pin menu item. It is created in BuildMenu, which the constructor calls, so it is
    /// non-null from then on.
    /// </summary>
    internal MenuItem? PinItem;

    // 常用色板：名与 #。温和（#E7DFCB）是默认
    internal static readonly (string Name, string Hex)[] Palette =
    {
        ("温和", "#E7DFCB"),
        ("纸白", "#F8F5EE"),
        ("松绿", "#7FA08C"),
        ("湖蓝", "#6E93A8"),
        ("暖金", "#C9A85C"),
        ("朱砂", "#B05C3F"),
        ("墨青", "#22302E"),
    };
    /// <summary>
    /// Font-size choices shown under 字号, in pixels. Each Px is stored as the menu item's Tag so
    /// Match can compare it with the saved size.
    /// </summary>
    internal static readonly (string Label, double Px)[] Steps =
    {
        ("小", 16),
        ("中", 20),
        ("大", 26),
        ("特大", 34),
    };
    internal const string DefaultHex = "#E7DFCB";
    internal const double DefaultSize = 20;

    public DesktopLyric()
    {
        InitializeComponent();
        var work = SystemParameters.WorkArea;
        // Centers the window horizontally in the work area and sets its bottom edge 96 px above
        // the work area's bottom, clear of the taskbar.
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Bottom - Height - 96;
        // 拖动仍走 DragMove；双击收起
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount >= 2) { Hide(); return; }
            // Any exception from DragMove is swallowed, so a failed drag leaves the window where
            // it is.
            try { DragMove(); } catch { }
        };
        BuildMenu();
        // Restores the persisted colour and size, or the defaults when nothing valid is stored.
        ApplyStyle(HexSetting(), SizeSetting());
    }

    internal static string HexSetting()
    {
        var hx = Library.GetSetting("lyricColor");
        // Only checks the shape: a 7-character string starting with '#'. "#12" falls back to the
        // default, but "#ZZZZZZ" passes here and is left to BrushFrom's catch.
        return !string.IsNullOrWhiteSpace(hx) && hx!.Length == 7 && hx[0] == '#' ? hx : DefaultHex;
    }

    internal static double SizeSetting()
    {
        var px = Library.GetSetting("lyricSize");
        // Parses with the invariant culture and keeps the size only within 12–60. For example,
        // "18.5" gives 18.5, while "70" or garbage gives 20.
        return double.TryParse(px, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var d)
               && d >= 12 && d <= 60
                ? d
                : DefaultSize;
    }

    internal static void Save(string? hex, double? size)
    {
        if (hex != null) Library.SetSetting("lyricColor", hex);
        // The "0.##" format writes 26 as "26" and 18.5 as "18.5", which SizeSetting reads back
        // unchanged.
        if (size.HasValue)
            Library.SetSetting("lyricSize", size.Value.ToString(
                                                "0.##",
                                                System.Globalization.CultureInfo.InvariantCulture));
    }

    internal void ApplyStyle(string hex, double size)
    {
        Line.Foreground = BrushFrom(hex);
        Line.FontSize = size;
    }

    internal static Brush BrushFrom(string hex)
    {
        try
        {
            // Invalid strings make the converter throw, so the accent brush from the application
            // resources is used instead.
            return (new BrushConverter().ConvertFromString(hex) as Brush) ?? Brushes.White;
        }
        catch { return (Brush)Application.Current.FindResource("AccentBrush"); }
    }

    private void BuildMenu()
    {
        var m = new ContextMenu();
        PinItem = new MenuItem { Header = "置顶", IsCheckable = true, IsChecked = Topmost };
        PinItem.Click += OnTogglePin;
        m.Items.Add(PinItem);

        var colorMenu = new MenuItem { Header = "字色" };
        foreach (var (name, hex) in Palette)
        {
            var it = new MenuItem { Header = name, Tag = hex, IsCheckable = true };
            it.Click += (_, _) =>
            {
                // Saves only the colour and reapplies it with the stored size, so the other
                // setting is kept.
                Save(hex, null);
                ApplyStyle(hex, SizeSetting());
                Host?.NotifyLyricStyle();
            };
            colorMenu.Items.Add(it);
        }
        m.Items.Add(colorMenu);

        var sizeMenu = new MenuItem { Header = "字号" };
        foreach (var (label, px) in Steps)
        {
            var it = new MenuItem { Header = label, Tag = px, IsCheckable = true };
            it.Click += (_, _) =>
            {
                Save(null, px);
                ApplyStyle(HexSetting(), px);
                Host?.NotifyLyricStyle();
            };
            sizeMenu.Items.Add(it);
        }
        m.Items.Add(sizeMenu);
        m.Items.Add(new Separator());

        var collapse = new MenuItem { Header = "收起歌词" };
        collapse.Click += (_, _) => Hide();
        m.Items.Add(collapse);
        var close = new MenuItem { Header = "关闭游山·音乐" };
        close.Click += (_, _) =>
        {
            if (Host != null) Host.CloseApp();
            else Application.Current.Shutdown();
        };
        m.Items.Add(close);
        // Checkmarks are recomputed from the stored settings each time the menu opens, not tracked
        // per click.
        m.Opened += (_, _) => SyncChecks();
        ContextMenu = m;
    }

    // 打开菜单时同步当前色/字号的勾选
    private void SyncChecks()
    {
        var hex = HexSetting();
        var px = SizeSetting();
        if (ContextMenu == null) return;
        foreach (var item in ContextMenu.Items)
        {
            if (item is not MenuItem mi) continue;
            // Colour and size submenus are matched by their Tags. The pin, collapse and close
            // items have neither children nor Tag, so their check state is untouched.
            if (mi.HasItems)
            {
                foreach (var sub in mi.Items)
                {
                    if (sub is MenuItem s) s.IsChecked = Match(s.Tag, hex, px);
                }
            }
            else if (mi.Tag != null) mi.IsChecked = Match(mi.Tag, hex, px);
        }
    }

    private static bool Match(object? tag, string hex, double px)
    {
        if (tag is string s)
            return string.Equals(s, hex, StringComparison.OrdinalIgnoreCase);
        // A 0.01 tolerance absorbs rounding from the "0.##" round trip.
        if (tag is double d)
            return Math.Abs(d - px) < 0.01;
        return false;
    }

    /// <summary>传入当前一句歌词（可空串 → 显示默认）。</summary>
    public void SetLine(string text) =>
        Line.Text = string.IsNullOrWhiteSpace(text) ? "游山 · 音乐" : text;

    /// <summary>
    /// The pin item is checkable, so its IsChecked has already flipped by the time Click fires.
    /// </summary>
    internal void OnTogglePin(object sender, RoutedEventArgs e) => Topmost = PinItem!.IsChecked;
}
