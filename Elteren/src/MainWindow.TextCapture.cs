/*
 * Self-check support. TextSnapshot records the visible text of named UI areas using TextsIn, then
 * answers substring queries about them. Further helpers record the type names up a hit-test chain,
 * compare track fingerprints, and find the first Thumb in a visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace Elteren;

public sealed partial class MainWindow
{
    // 自检：按区域收下界面上的文字，再逐条查
    private sealed class TextSnapshot
    {
        public List<(string Where, HashSet<string> Texts)> Areas = new();
        public string Planted;

        public void Capture(string where, DependencyObject root)
        {
            // An ordinal set drops repeated strings, so each text is kept once per area.
            HashSet<string> texts = new(StringComparer.Ordinal);
            foreach (string t in TextsIn(root)) texts.Add(t);
            Areas.Add((where, texts));
        }

        public bool Shows(string where, string needle)
        {
            // When no area matches, FirstOrDefault returns a default tuple whose Texts is null,
            // hence the null check. If two areas share a name, the first capture wins.
            HashSet<string> texts = Areas.FirstOrDefault(a => a.Where == where).Texts;
            if (texts == null) return false;
            return texts.Any(t => t.Contains(needle, StringComparison.Ordinal));
        }

        /// <summary>
        /// The match ignores case, and Planted must be set before this is called.
        /// </summary>
        public bool IsPlanted(string word) => Planted.Contains(word, StringComparison.OrdinalIgnoreCase);
    }

    // 命中点往上最多记 12 层类型名
    private static HitTestResultBehavior CollectHitChain(HitTestResult r, List<string> chain)
    {
        // The loop walks from the hit visual up through its parents until the root or 12 names.
        // Returning Continue lets later hits append to the same list, but the cap of 12 then
        // limits the total.
        for (DependencyObject d = r.VisualHit; d != null && chain.Count < 12; d = VisualTreeHelper.GetParent(d))
            chain.Add(d.GetType().Name);
        return HitTestResultBehavior.Continue;
    }

    private static bool IsOtherTrack(Track x, Track lit) => x.Fingerprint != lit.Fingerprint;

    // 看得见的字：文本块、输入框，和直接拿字符串当内容的控件；收起来的整枝跳过
    private static IEnumerable<string> TextsIn(DependencyObject root)
    {
        // An invisible element ends its whole branch here, so none of its children are visited.
        if (root is UIElement { IsVisible: false }) yield break;
        string? text = root switch
        {
            System.Windows.Controls.TextBlock tb => tb.Text,
            System.Windows.Controls.TextBox box => box.Text,
            System.Windows.Controls.ContentControl { Content: string s } => s,
            _ => null,
        };
        // Only controls whose Content is a plain string contribute their own text; other content
        // is reached through the visual children.
        if (!string.IsNullOrEmpty(text)) yield return text;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (string t in TextsIn(VisualTreeHelper.GetChild(root, i)))
                yield return t;
    }

    // 可视树里的第一个滑块（滚动条的那个拇指）
    private static System.Windows.Controls.Primitives.Thumb? FindThumbIn(DependencyObject root)
    {
        // The search is depth-first in child order, and it returns the element itself if it is a
        // Thumb.
        if (root is System.Windows.Controls.Primitives.Thumb thumb) return thumb;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindThumbIn(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }
}
