/*
 * Supplies the main window's theming and tray pieces. ApplySkin turns a skin key into five base
 * colours, derives tints from them, and rewrites the shared brushes in place so every bound
 * element changes at once. It then records the choice and pushes matching colours into the tray
 * colour table. BuildTray creates the notification icon, whose menu draws its colours from that
 * same table.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Elteren;

public sealed partial class MainWindow : Window
{
    // === 小工具 ===
    private sealed record Snapshot(string Title, string Artist, string Album, int? Year, int? TrackNo, string Genre, string CoverUrl, int MetaEdited);

    /// <summary>
    /// Walks the visual tree depth first and counts root itself when it matches, so a lone T with
    /// no children gives 1.
    /// </summary>
    internal static int CountDescendants<T>(DependencyObject root)
    {
        int n = root is T ? 1 : 0;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            n += CountDescendants<T>(VisualTreeHelper.GetChild(root, i));
        return n;
    }

    private static class SkinSets
    {
        public static readonly List<(string Label, string Key)> Keys = new()
        {
            ("纸墨编辑", "paper"), ("墨堂", "ink"), ("山水长卷", "scroll"), ("印章构成", "seal"), ("金线工笔", "gold")
        };
        /// <summary>
        /// Unknown keys fall to the last arm, which is also the "paper" palette. The tuple order is
        /// paper, rail, surface, ink, accent.
        /// </summary>
        public static (string Paper, string Rail, string Surface, string Ink, string Rust) Of(string key) => key switch
        {
            "ink" => ("#1E2A28", "#18211F", "#26332F", "#EFEBE1", "#C4704F"),
            "scroll" => ("#F3EEE2", "#EAE3D3", "#FAF6EA", "#2A2A26", "#A8603F"),
            "seal" => ("#F2E7DD", "#E8DACD", "#FBF3EC", "#4A2A22", "#A8482F"),
            "gold" => ("#F5F0E4", "#ECE5D4", "#FBF7EC", "#2B2A24", "#8A6B2C"),
            _ => ("#F6F3EC", "#EFEBE1", "#FBF9F4", "#22302E", "#B05C3F"),
        };
    }

    /// <summary>
    /// 换皮肤：五个底色写进同一组画刷（还是那几支画刷，用着它们的地方当场跟着变），
    /// 淡墨几档是墨色加透明，线和悬停由纸色往墨色调出来；托盘菜单一起换。
    /// </summary>
    private void ApplySkin(string key)
    {
        var (paper, rail, surface, ink, rust) = SkinSets.Of(key);
        static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        // Linear blend from a toward b, truncated to byte. For example, paper 0xF6 and ink 0x22 at
        // t=0.16 give 246 − 33.92 = 212 in the red channel.
        static Color Mix(Color a, Color b, double t)
            => Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        static System.Drawing.Color Gdi(Color c) => System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        Color p = Hex(paper), r = Hex(rail), s = Hex(surface), i = Hex(ink);
        // All three lines tints mix paper toward ink by a small share. The line tint gets the most
        // ink and the hairline the least, so all three track each skin's own contrast.
        Color line = Mix(p, i, 0.16), hairline = Mix(p, i, 0.05), hover = Mix(p, i, 0.07);
        Paint("PaperBrush", p);
        Paint("PaperDeepBrush", r);
        Paint("SurfaceBrush", s);
        Paint("InkBrush", i);
        // Fixed alpha bytes give 179, 115 and 64 out of 255, which is about 70%, 45% and 25% of
        // the ink colour over whatever lies beneath.
        Paint("Ink70Brush", Color.FromArgb(0xB3, i.R, i.G, i.B));
        Paint("Ink45Brush", Color.FromArgb(0x73, i.R, i.G, i.B));
        Paint("Ink25Brush", Color.FromArgb(0x40, i.R, i.G, i.B));
        Paint("AccentBrush", Hex(rust));
        Paint("LineBrush", line);
        Paint("HairlineBrush", hairline);
        Paint("HoverBrush", hover);
        // For a key missing from Keys, FirstOrDefault yields a default tuple with a null Label,
        // and the ?? keeps the previous skin name.
        _skin = SkinSets.Keys.FirstOrDefault(k => k.Key == key).Label ?? _skin;
        // The raw key is stored under "skin", even when it was unknown and fell back to the
        // default palette.
        Library.SetSetting("skin", key);
        // The argument order maps surface to the menu background, hover to the selected item, and
        // rail to the pressed item.
        _trayColors.Apply(Gdi(s), Gdi(hover), Gdi(r), Gdi(line), Gdi(hairline));
    }

    // 皮肤写进本体那层（App.xaml 合并层的第一本），热更主题后加在它上面才盖得住；
    // 画刷没冻住就原地改色，冻住了就在同一个键上换一支新的
    private static void Paint(string key, Color c)
    {
        var res = Application.Current.Resources.MergedDictionaries[0];
        // A key not yet in the dictionary reads as null, so it takes the else branch and gets a
        // fresh brush.
        if (res[key] is SolidColorBrush { IsFrozen: false } brush) brush.Color = c;
        else res[key] = new SolidColorBrush(c);
    }

    private System.Windows.Forms.NotifyIcon? _tray;

    /// <summary>托盘图标：双击回主窗，右键菜单能回主窗、开卡片小窗、开关桌面歌词、退出。</summary>
    private void BuildTray()
    {
        // The renderer holds _trayColors itself. Its overrides read the mutable fields, so later
        // Apply calls recolour the menu without rebuilding it.
        var menu = new System.Windows.Forms.ContextMenuStrip
        {
            Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(_trayColors),
        };
        menu.Items.Add("打开游山·音乐", null, (_, _) => BackToMain());
        menu.Items.Add("卡片小窗", null, (_, _) => ShowMini());
        menu.Items.Add("桌面歌词", null, (_, _) => ToggleDesktopLyric());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => CloseApp());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = Ui.AppIconForTray(),
            Text = "游山·音乐",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Double-clicking does the same as the first menu item.
        _tray.DoubleClick += (_, _) => BackToMain();
    }

    // 托盘菜单色彩表：用现代的浅色，和窗口的纸墨配色对齐。
    private sealed class TrayColors : System.Windows.Forms.ProfessionalColorTable
    {
        /// <summary>
        /// These starting colours stay in effect until Apply is first called.
        /// </summary>
        public System.Drawing.Color Bg = System.Drawing.Color.FromArgb(251, 249, 244);
        public System.Drawing.Color Hover = System.Drawing.Color.FromArgb(237, 231, 218);
        public System.Drawing.Color Pressed = System.Drawing.Color.FromArgb(239, 235, 225);
        public System.Drawing.Color Line = System.Drawing.Color.FromArgb(220, 213, 198);
        public System.Drawing.Color Hairline = System.Drawing.Color.FromArgb(240, 234, 220);
        /// <summary>
        /// The five fields are replaced together. Each override below returns one of them, so
        /// several menu parts share a colour.
        /// </summary>
        public void Apply(System.Drawing.Color bg, System.Drawing.Color hover, System.Drawing.Color pressed, System.Drawing.Color line, System.Drawing.Color hairline)
        { Bg = bg; Hover = hover; Pressed = pressed; Line = line; Hairline = hairline; }
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
        public override System.Drawing.Color MenuItemPressedGradientBegin => Pressed;
        public override System.Drawing.Color MenuItemPressedGradientEnd => Pressed;
        public override System.Drawing.Color MenuItemPressedGradientMiddle => Pressed;
        public override System.Drawing.Color MenuItemBorder => Hairline;
        public override System.Drawing.Color MenuBorder => Line;
        public override System.Drawing.Color ToolStripBorder => Line;
        public override System.Drawing.Color ToolStripGradientBegin => Bg;
        public override System.Drawing.Color ToolStripGradientMiddle => Bg;
        public override System.Drawing.Color ToolStripGradientEnd => Bg;
        public override System.Drawing.Color MenuStripGradientBegin => Bg;
        public override System.Drawing.Color MenuStripGradientEnd => Bg;
        public override System.Drawing.Color SeparatorDark => Line;
        public override System.Drawing.Color SeparatorLight => Hairline;
        public override System.Drawing.Color ImageMarginGradientBegin => Bg;
        public override System.Drawing.Color ImageMarginGradientMiddle => Bg;
        public override System.Drawing.Color ImageMarginGradientEnd => Bg;
    }
}
