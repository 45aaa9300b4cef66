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
            HashSet<string> texts = new(StringComparer.Ordinal);
            foreach (string t in TextsIn(root)) texts.Add(t);
            Areas.Add((where, texts));
        }

        public bool Shows(string where, string needle)
        {
            // When no area has this name, the default tuple has null Texts, so the method returns
            // false instead of throwing.
            HashSet<string> texts = Areas.FirstOrDefault(a => a.Where == where).Texts;
            if (texts == null) return false;
            // A match only needs the needle to appear somewhere inside a captured text, compared
            // case-sensitively.
            return texts.Any(t => t.Contains(needle, StringComparison.Ordinal));
        }

        public bool IsPlanted(string word) => Planted.Contains(word, StringComparison.OrdinalIgnoreCase);
    }

    // 命中点往上最多记 12 层类型名
    private static HitTestResultBehavior CollectHitChain(HitTestResult r, List<string> chain)
    {
        // At most 12 ancestors are recorded per hit, and the count is shared across hits, so once
        // the list holds 12 entries later hits add nothing.
        for (DependencyObject d = r.VisualHit; d != null && chain.Count < 12; d = VisualTreeHelper.GetParent(d))
            chain.Add(d.GetType().Name);
        // Continue lets the hit test go on to visuals further down the stack.
        return HitTestResultBehavior.Continue;
    }

    private static bool IsOtherTrack(Track x, Track lit) => x.Fingerprint != lit.Fingerprint;
}
