using System.Text.RegularExpressions;

namespace Elteren;

/// <summary>一行带时间的歌词。</summary>
public sealed record LyricLine(TimeSpan Time, string Text);

/// <summary>LRC 歌词：解析、按播放位置找行、去掉行内残留标记。</summary>
public static class Lrc
{
    // [mm:ss]、[mm:ss.xx]、[mm:ss:xx]、[mm:ss.xxx]；一行可以挂好几个时间
    static readonly Regex Stamp = new(@"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]", RegexOptions.Compiled);
    static readonly Regex Inline = new(@"<\d{1,3}:\d{1,2}(?:[.:]\d{1,3})?>|\[\d{1,3}:\d{1,2}(?:[.:]\d{1,3})?\]", RegexOptions.Compiled);

    /// <summary>
    /// 只收带时间的行（[ti:]/[ar:] 这类标签和没时间的纯文本都不要），按时间排好。
    /// null、空串、开头的 BOM 都能吃。没有一行带时间就是空表。
    /// </summary>
    public static List<LyricLine> Parse(string? lrc)
    {
        var lines = new List<LyricLine>();
        if (string.IsNullOrEmpty(lrc)) return lines;
        foreach (var raw in lrc.TrimStart('\uFEFF').Split('\n'))
        {
            // Trim also removes the '\r' of CRLF line ends, which matters because the split is on
            // '\n' only.
            var line = raw.Trim().TrimStart('\uFEFF');
            int end = 0;
            var stamps = new List<TimeSpan>();
            // 时间戳只认行首连着的那几个，后面的算正文
            for (var m = Stamp.Match(line); m.Success && m.Index == end; m = m.NextMatch())
            {
                var frac = m.Groups[3].Value;
                // The fraction is scaled by its digit count: "5" is 500 ms, "25" is 250 ms and
                // "250" is 250 ms.
                int ms = frac.Length == 0 ? 0 : int.Parse(frac) * (frac.Length == 1 ? 100 : frac.Length == 2 ? 10 : 1);
                // Seconds above 59 carry over into minutes, so [01:75] lands at 2:15.
                stamps.Add(new TimeSpan(0, 0, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), ms));
                end = m.Index + m.Length;
            }
            if (stamps.Count == 0) continue;
            var text = Clean(line[end..]);
            foreach (var at in stamps) lines.Add(new LyricLine(at, text));
        }
        // OrderBy 是稳定排序：同一时间的行保持原文先后
        return lines.OrderBy(l => l.Time).ToList();
    }

    /// <summary>pos 时刻该亮的行：时间不晚于 pos 的最后一行；还没到第一行就是 -1。</summary>
    public static int IndexAt(List<LyricLine> lines, TimeSpan pos)
    {
        // Expects lines sorted by time, as Parse returns them. An empty list leaves hi at -1, so
        // the result is -1.
        int lo = 0, hi = lines.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // A match moves lo to the right, so among lines with equal times the last one is
            // found.
            if (lines[mid].Time <= pos) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }

    /// <summary>显示用的纯文字：去掉逐字时间 &lt;mm:ss.xx&gt; 和残留的 [mm:ss.xx]。</summary>
    public static string Clean(string text) => Inline.Replace(text ?? "", "").Trim();
}
