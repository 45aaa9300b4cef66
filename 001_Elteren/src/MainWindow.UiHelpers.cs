using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Elteren;

public sealed partial class MainWindow : Window
{
    // === 小工具 ===
    private sealed record Snapshot(string Title, string Artist, string Album, int? Year, int? TrackNo, string Genre, string CoverUrl, int MetaEdited);

    /// <summary>
    /// Counts the root itself when it is a T, then recurses through the visual tree, so a lone
    /// matching element gives 1. Only visual children are walked, so elements not yet loaded or
    /// outside the visual tree are not counted.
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
        /// <summary>
        /// The Label is shown to the user and the Key is what Of matches on; a key added here with
        /// no arm in Of gets the default palette.
        /// </summary>
        public static readonly List<(string Label, string Key)> Keys = new()
        {
            ("纸墨编辑", "paper"), ("墨堂", "ink"), ("山水长卷", "scroll"), ("印章构成", "seal"), ("金线工笔", "gold")
        };
        /// <summary>
        /// Unknown or null keys fall to the default arm, so the paper palette is always returned
        /// and callers never need a null check. Each tuple holds five hex colour strings in the
        /// order Paper, Rail, Surface, Ink, Rust.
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

    // 托盘菜单色彩表：用现代的浅色，和窗口的纸墨配色对齐。
    private sealed class TrayColors : System.Windows.Forms.ProfessionalColorTable
    {
        public System.Drawing.Color Bg = System.Drawing.Color.FromArgb(251, 249, 244);
        public System.Drawing.Color Hover = System.Drawing.Color.FromArgb(237, 231, 218);
        public System.Drawing.Color Pressed = System.Drawing.Color.FromArgb(239, 235, 225);
        public System.Drawing.Color Line = System.Drawing.Color.FromArgb(220, 213, 198);
        public System.Drawing.Color Hairline = System.Drawing.Color.FromArgb(240, 234, 220);
        /// <summary>
        /// All five colours are replaced together; there is no partial update.
        /// </summary>
        public void Apply(System.Drawing.Color bg, System.Drawing.Color hover, System.Drawing.Color pressed, System.Drawing.Color line, System.Drawing.Color hairline)
        { Bg = bg; Hover = hover; Pressed = pressed; Line = line; Hairline = hairline; }
        /// <summary>
        /// Every override reads the mutable fields at call time, so after Apply the new colours
        /// show on the next repaint without replacing the table.
        /// </summary>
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
