/*
 * Looks up an artist's photo. EnsureAsync first reads the cache file that FileOf derives from the
 * key through Online.CacheFile. Only on a miss does it ask Online for an image URL, have it cached
 * for the artist, and read the file again; any failed step gives null.
 */
using System.IO;
using System.Windows.Media;

namespace Elteren;

/// <summary>歌手照片：缓存目录里的 *.img；没有就在线找一张（先甲站后网易云）下下来再读。</summary>
public static class ArtistPhotos
{
    /// <summary>某个歌手（或自检键）的照片缓存文件。</summary>
    public static string FileOf(string key) => Online.CacheFile("artist\n" + key);

    /// <summary>只读缓存，不联网。</summary>
    public static ImageSource? TryLoad(string artist) => Covers.FromPath(FileOf(artist));

    /// <summary>缓存里有就用；没有就查地址、下到缓存再读。并发数由调用方限。</summary>
    public static async Task<ImageSource?> EnsureAsync(string artist, CancellationToken ct)
    {
        if (TryLoad(artist) is { } have) return have;
        var url = await Online.FetchArtistImageAsync(artist, ct).ConfigureAwait(false);
        return url != null && await Online.CacheArtistImageAsync(url, artist, ct).ConfigureAwait(false) ? TryLoad(artist) : null;
    }
}
