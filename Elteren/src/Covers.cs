using System.IO;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elteren;

/// <summary>
/// 曲目封面：只读本地（local:// 的缓存图、CacheCoverAsync 下好的 *.img、音频文件里嵌的图），绝不联网。
/// 读过的记在内存里，封面或缓存目录变了调 Forget。图一律 Freeze，别的线程（局域网服务）也能用。
/// </summary>
public static class Covers
{
    static readonly ConcurrentDictionary<string, ImageSource?> Memo = new();

    /// <summary>
    /// Because the key includes the cover URL, changing a track's cover makes a fresh entry; a null
    /// result is stored too, so a missing cover is not looked up again until Forget.
    /// </summary>
    public static ImageSource? For(Track t) => Memo.GetOrAdd("t\n" + t.Fingerprint + "\n" + t.CoverUrl, _ => Load(t));

    /// <summary>正在播放那一栏用：这首自己没封面，就借同专辑别的曲目的。</summary>
    public static ImageSource? ForAlbum(Track t)
    {
        var own = For(t);
        if (own != null || string.IsNullOrWhiteSpace(t.Album)) return own;
        // One memo entry per album name serves every track of that album: the first other track,
        // in track-number order, whose own cover resolves.
        return Memo.GetOrAdd("a\n" + t.Album, _ => Library.TracksOf("album", t.Album!)
            .Where(x => x.Fingerprint != t.Fingerprint).Select(For).FirstOrDefault(i => i != null));
    }

    public static void Forget() => Memo.Clear();

    /// <summary>读一张本地图（jpg/jpeg/png/bmp/gif）；读不出来是 null。</summary>
    public static ImageSource? FromPath(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            using var s = File.OpenRead(file);
            return Decode(s);
        }
        catch { return null; }
    }

    static ImageSource? Load(Track t)
    {
        var url = t.CoverUrl ?? "";
        if (url.StartsWith("local://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = url["local://".Length..];
            // A relative local path is taken under the cache directory; if that file cannot be
            // read, the lookup falls through to the embedded picture.
            if (FromPath(Path.IsPathRooted(rest) ? rest : Path.Combine(Library.CacheDir, rest)) is { } local) return local;
        }
        else if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && FromPath(Online.CacheFile(url)) is { } cached) return cached;
        // 文件里嵌的图
        try
        {
            // Last resort: the first picture in the file's tags, read with TagLib.
            if (!File.Exists(t.Path)) return null;
            using var f = TagLib.File.Create(t.Path);
            var pic = f.Tag.Pictures.FirstOrDefault();
            return pic == null ? null : Decode(new MemoryStream(pic.Data.Data));
        }
        catch { return null; }
    }

    static ImageSource Decode(Stream s)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;   // 读完就放开文件，缓存目录还能删
        // Decoding at width 600 bounds the memory each memoized image holds.
        img.DecodePixelWidth = 600;
        img.StreamSource = s;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
