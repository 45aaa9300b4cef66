/*
 * Repairs short tag strings, such as titles and artists, whose bytes were shown one per character,
 * and routes every message-box call through a modal Ui.Dialog. Text.Repair is the entry point.
 * UsableArtist and SplitTitleArtist run it first, so they always work on repaired, trimmed text.
 * Gb is built once during type initialization and is shared by every decode. The MessageBox
 * overloads all funnel into the five-argument Show that takes an owner.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Windows;

namespace Elteren;

/// <summary>
/// 歌名/歌手从标签读取时，字节数据很容易被按 Latin-1 之类的单字节代码页误读成乱码。
/// 这里把这类字符串按字节取回、再用 GBK 反向解码回原中文；看起来已经对了的原样返回。
/// 只作用于歌名/歌手这类短字段。
/// </summary>
public static class Text
{
    private static System.Text.Encoding CreateGb()
    {
        // RegisterProvider has to run before GetEncoding(936), because that code page comes from
        // the registered provider. If either call throws, decoding falls back to UTF-8.
        try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); return System.Text.Encoding.GetEncoding(936); }
        catch { return System.Text.Encoding.UTF8; }
    }
    private static readonly System.Text.Encoding Gb = CreateGb();

    /// <summary>
    /// 把可能被"错码页"字符化的字符串反向解码回中文。已经读对了的（或本来就不该解码的）原样返回。
    /// 解码用 GBK（代码页 936；注册编码提供程序失败时退回 UTF-8）。
    ///
    /// 字节里可能夹着智能引号（‘’“”）这类单字节表里没有的宽字符，整段按字节取回时会变成 '?'，
    /// 所以也拿"智能引号换成 ASCII 引号"的副本再解一次。
    /// </summary>
    public static string Repair(string raw)
    {
        // Null and empty input come back unchanged, so callers that use ?. still see null.
        if (string.IsNullOrEmpty(raw)) return raw;
        // The result is trimmed even when no decoding happens afterwards.
        string s = raw.Trim();
        if (s.Length == 0) return s;
        // 没有任何"文本当字节显示"的标志就别动，省得每次刷新都做一遍解码。
        if (!s.Any(c => c >= 128 && (c <= 255 || c is '‘' or '’' or '“' or '”' or '\uFFFD'))) return s;   // 0x80–0xFF / 智能引号 / U+FFFD

        // 已经有汉字、且没有 U+FFFD → 只按 run 修其中残留的高位字节段（见 FixRuns）。
        if (HasCjk(s) && !s.Contains('�'))
            return FixRuns(s);

        // 整段按 Latin-1 取回字节再解。
        string whole = Decode(Latin1Bytes(s));
        // A whole-string decode is accepted only if LooksRight finds Chinese, no U+FFFD and no C1
        // control characters. Otherwise the smart-quote retry below runs.
        if (LooksRight(whole)) return whole;

        // 整段解出来还是不对（可能夹着智能引号），把智能引号换成 ASCII 引号再试。
        string desmarted = s.Replace('‘', '\'').Replace('’', '\'').Replace('“', '"').Replace('”', '"');
        // Replace hands back the same instance when there is nothing to replace. So this branch
        // only runs when at least one smart quote was swapped and the swap alone already reads
        // right (Chinese and no U+FFFD).
        if (!ReferenceEquals(desmarted, s) && LooksRight(desmarted))
            return desmarted;
        // With the smart quotes turned into ASCII, Latin1Bytes writes them as their own single
        // bytes instead of '?'.
        string @fixed = Decode(Latin1Bytes(desmarted));
        if (LooksRight(@fixed)) return @fixed;

        // When every attempt fails, the trimmed input is returned, not the raw input.
        if (!s.Contains('�')) return s;        // 没有 U+FFFD → 不是编码错字符，原样
        // 什么都解不回来——把 U+FFFD 换成 ’，免得列表里显示替换字符。
        return s.Replace("�", "’");
    }

    /// <summary>
    /// 把 0x80–0xFF 范围内的连续区段剥出来单独当字节解，其余字符原样保留。
    /// 解出来看起来对才替换，否则该段原样回填。
    /// </summary>
    private static string FixRuns(string s)
    {
        // sb collects the output, while run holds the current stretch of characters from 0x80 to
        // 0xFF that is still waiting to be decoded.
        var sb = new System.Text.StringBuilder(s.Length);
        var run = new System.Text.StringBuilder();
        void Flush()
        {
            if (run.Length == 0) return;
            // 只剩 1 个字节的段解不出汉字，直接原样回填。
            string? cand = run.Length >= 2 ? Decode(Latin1Bytes(run.ToString())) : null;
            sb.Append(cand != null && LooksRight(cand) ? cand : run.ToString());
            run.Clear();
        }
        foreach (char c in s)
        {
            // Only characters from 128 to 255 extend a run. CJK characters, smart quotes and ASCII
            // each close it through Flush.
            if (c >= 128 && c <= 255) run.Append(c);
            else { Flush(); sb.Append(c); }
        }
        // This flushes a run that reaches the end of the string.
        Flush();
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The two ranges are the CJK Unified Ideographs block and Extension A.
    /// </summary>
    private static bool HasCjk(string s) => s.Any(c => c is >= '一' and <= '鿿' or >= '㐀' and <= '䶿');

    /// <summary>
    /// 这串文字外型"已经是对的"：非空、有汉字、没有 U+FFFD、没有 C1 控制符。
    /// </summary>
    private static bool LooksRight(string? s) =>
        !string.IsNullOrWhiteSpace(s) && HasCjk(s) && !s.Contains('�')
        && !s.Any(c => c >= 128 && c <= 159);

    private static byte[] Latin1Bytes(string s)
    {
        var b = new byte[s.Length];
        // Characters above 255 become '?', so the array keeps exactly one byte per character.
        for (int i = 0; i < s.Length; i++) b[i] = s[i] <= 255 ? (byte)s[i] : (byte)'?';
        return b;
    }
    private static string? Decode(byte[] bytes)
    {
        // A null result makes LooksRight reject the decode, so the caller keeps its input.
        try         { return Gb.GetString(bytes).Trim(); }
        catch       { return null; }
    }

    /// <summary>
    /// 歌手字段里混着"不是歌手"的脏值：占位（old）、「未知歌手」、群星、纯符号…
    /// 统一过滤掉。
    /// </summary>
    private static readonly Regex JunkArtist = new(@"^(old|unknown|未知|未知艺人|佚名|群星|various|various artists|n/a|-)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 歌手字段是否是个能搜索的真歌手：非空且长度 ≥ 2、不是占位、有文字/数字。
    /// 不满足就返回 null。
    /// </summary>
    public static string? UsableArtist(string? artist)
    {
        // Repair(null) returns null, which becomes "" here and then yields null below.
        string s = Repair(artist)?.Trim() ?? "";
        // For example, "群星" matches JunkArtist, "A" is shorter than 2 characters and "--" has no
        // letter or digit, so each of them returns null.
        return string.IsNullOrWhiteSpace(s) || s.Length < 2 || JunkArtist.IsMatch(s) || !s.Any(char.IsLetterOrDigit) ? null : s;
    }

    /// <summary>
    /// 把"标题 - 歌手"形式的字符串拆成标题和歌手。歌手部分含数字、括号或不是可用歌手时不拆，
    /// 原样返回、歌手为 null。
    /// </summary>
    public static (string Title, string? Artist) SplitTitleArtist(string? raw)
    {
        string s = Repair(raw)?.Trim() ?? "";
        if (s.Length == 0) return (s, null);

        // Group 2 holds at most 24 characters and cannot contain a dash, so the split is taken at
        // the last dash. For example, "A-B - Cats" gives the title "A-B" and the artist "Cats".
        // Group 1 is capped at 60 characters.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.{1,60}?)\s*[-–—]\s*([^-–—]{1,24})$");
        if (!m.Success) return (s, null);
        string artist = m.Groups[2].Value.Trim();
        // A tail such as "Part 2" or "(Live)" reads as part of the title, so the whole string is
        // kept and the artist is null.
        if (artist.Any(char.IsDigit) || artist.Contains('(') || artist.Contains('（')) return (s, null);
        if (UsableArtist(artist) == null) return (s, null);
        return (m.Groups[1].Value.Trim(), artist);
    }
}
/// <summary>
/// Inside this namespace the name shadows System.Windows.MessageBox, so unqualified MessageBox.Show
/// calls end up here.
/// </summary>
public static class MessageBox
{
    /// <summary>弹一个只有「好」按钮的提示。</summary>
    public static MessageBoxResult Show(string message) => Show(null, message, "游山·音乐", MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption) => Show(null, message, caption, MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton button) => Show(null, message, caption, button, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image) => Show(null, message, caption, button, image);
    public static MessageBoxResult Show(System.Windows.Window? owner, string message) => Show(owner, message, "游山·音乐", MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(System.Windows.Window? owner, string message, string caption) => Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(System.Windows.Window? owner, string message, string caption, MessageBoxButton button) => Show(owner, message, caption, button, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult) => Show(null, message, caption, button, image);
    public static MessageBoxResult Show(System.Windows.Window? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult) => Show(owner, message, caption, button, image);

    public static MessageBoxResult Show(System.Windows.Window? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        var dlg = new Ui.Dialog(owner, caption, message, Ui.ButtonsOf(button), null);
        dlg.ShowDialog();          // 一律模态。
        // Result is read only after ShowDialog returns, so it holds whatever the dialog set before
        // it closed.
        return dlg.Result;
    }
}
