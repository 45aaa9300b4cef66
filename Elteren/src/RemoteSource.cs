/*
 * Imports a track list from a JSON manifest into the library as one source. The manifest is
 * fetched over HTTP(S) with an 8 MB cap, or read from a local file. ImportAsync normalises the
 * address, adds the access key as a t= query parameter, reads the text and works out a base for
 * relative track paths. The source id hashes the address with t= removed, and each track id hashes
 * that source id with the track URL with t= removed. ParseTracks keeps entries with a url, capped
 * at 20,000, and the list goes to Library.ReplaceRemoteSource. Read and parse failures come back
 * as a Result with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Elteren;

/// <summary>
/// 把 manifest 读出来、挑掉坏条目、写进库。本地文件和 http(s):// 走同一支——差别只在
/// 相对曲目路径按什么基准解析：远端按清单 URL 所在目录，本地按清单文件所在目录。
/// </summary>
public static class RemoteSource
{
    /// <summary>8 MB</summary>
    private const long MaxManifestBytes = 8L * 1024 * 1024;
    /// <summary>防止坏清单一次写进上万行把库撑住</summary>
    private const int MaxTracks = 20_000;

    /// <summary>
    /// One shared client with a 12-second timeout for every manifest download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <param name="address">http(s):// 远端清单，或本机 manifest.json 路径</param>
    /// <param name="token">访问密钥，拼进 query 的 t=</param>
    public static async Task<Result> ImportAsync(string address, string? token = null)
    {
        // A null or blank address is rejected before any I/O.
        address = (address ?? "").Trim();
        if (address.Length == 0) return new(false, "地址不能为空");

        string json, baseUri;
        try
        {
            if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // 对方「局域网投送」页显示的是网页地址 http://IP:PORT/?t=…，清单在同一处的 manifest.json（t= 留着）
                if (new Uri(address).AbsolutePath == "/") address = new UriBuilder(address) { Path = "manifest.json" }.Uri.AbsoluteUri;
                var url = address;
                // 用户贴的就是带 t= 的绝对网址时别再追加第二个 t=
                if (!string.IsNullOrWhiteSpace(token) && !HasToken(url))
                    url = url + (url.Contains('?') ? '&' : '?') + "t=" + Uri.EscapeDataString(token.Trim());
                json = await GetTextCappedAsync(url);
                // 相对曲目路径按清单 URL 所在目录解析
                baseUri = new Uri(new Uri(url), ".").AbsoluteUri;
            }
            else
            {
                if (!File.Exists(address)) return new(false, "找不到这个文件：" + address);
                var info = new FileInfo(address);
                // The size is checked before reading, so an oversized file is never loaded.
                if (info.Length > MaxManifestBytes) return new(false, "清单太大（超过 8 MB）");
                json = await File.ReadAllTextAsync(address);
                // 相对路径必须相对 manifest 所在目录，而不是相对当前工作目录
                var dir = info.DirectoryName;
                // The trailing backslash makes relative tracks resolve inside the folder. With no
                // folder the base is empty, and Resolve returns paths as given.
                baseUri = !string.IsNullOrEmpty(dir)
                    ? new Uri(dir.TrimEnd('\\') + "\\").AbsoluteUri
                    : "";
            }
        }
        catch (Exception ex) { return new(false, "读不到这份清单（" + ex.Message + "）"); }

        // The stored address and the source id are both built without t=.
        var scrubbed = StripToken(address);
        // The first 12 hex characters of the SHA-1 name the source, so the same address with a
        // different key maps to the same source.
        var sourceId = "remote:" + Sha1(scrubbed)[..12];
        List<Library.RemoteTrack> tracks;
        string label;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The manifest's name is used when present; otherwise the host or file name.
            label = Str(root, "name") ?? LabelOf(address);
            tracks = ParseTracks(root, baseUri, sourceId);
        }
        catch (Exception ex) { return new(false, "清单格式不对（" + ex.Message + "）"); }

        // An empty list leaves the library untouched.
        if (tracks.Count == 0) return new(false, "这份清单里没有曲目");
        var count = Library.ReplaceRemoteSource(sourceId, scrubbed, label, tracks).Count;
        return new(true, null, label, count, sourceId);
    }

    private static async Task<string> GetTextCappedAsync(string url)
    {
        // Completing on headers lets the declared size be checked before the body is read.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // A declared length over the cap fails at once. A missing or wrong header is caught by the
        // running count below.
        if (resp.Content.Headers.ContentLength is > MaxManifestBytes)
            throw new InvalidOperationException("清单太大（超过 8 MB）");
        await using var stream = await resp.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(chunk);
            if (read <= 0) break;
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxManifestBytes)
                throw new InvalidOperationException("清单太大（超过 8 MB）");
        }
        // Decoded as UTF-8 whatever charset the response declares.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>query 里已经有 t=</summary>
    private static bool HasToken(string url)
    {
        int q = url.IndexOf('?');
        if (q < 0) return false;
        // Only a parameter that starts with t= counts, so at=1 does not.
        foreach (var part in url[(q + 1)..].Split('&'))
            if (part.StartsWith("t=", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>manifest / 来源名里去掉 query 里的 t=（只删 token，保留 id= 等有效参数）</summary>
    private static string StripToken(string url)
    {
        int q = url.IndexOf('?');
        if (q < 0) return url;
        // Empty parts are dropped too. Example: a?id=3&t=k becomes a?id=3, and a?t=k becomes a.
        var parts = url[(q + 1)..].Split('&').Where(p => p.Length > 0 && !p.StartsWith("t=", StringComparison.Ordinal)).ToArray();
        return parts.Length > 0 ? url[..q] + "?" + string.Join("&", parts) : url[..q];
    }

    private static List<Library.RemoteTrack> ParseTracks(JsonElement root, string baseUri, string sourceId)
    {
        var list = new List<Library.RemoteTrack>();
        // Without a tracks array the list is empty, which ImportAsync reports as having no tracks.
        if (!root.TryGetProperty("tracks", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in arr.EnumerateArray())
        {
            // Entries after the 20,000th are ignored, not rejected.
            if (list.Count >= MaxTracks) break;
            var raw = Str(item, "url");
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var url = Resolve(baseUri, raw);

            // duration 可以是秒数，也可能是字符串
            int dur = 0;
            if (item.TryGetProperty("duration", out var d))
            {
                // Example: 215.4 or "215.4" gives 215400 ms. Strings are parsed with the invariant
                // culture, so a decimal comma is not read.
                if (d.ValueKind == JsonValueKind.Number && d.TryGetDouble(out var sec)) dur = (int)Math.Round(sec * 1000);
                else if (d.ValueKind == JsonValueKind.String && double.TryParse(d.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s2)) dur = (int)Math.Round(s2 * 1000);
            }
            // Negative values or values over 24 hours are stored as 0.
            if (dur < 0 || dur > 86_400_000) dur = 0;

            // 条目 id 带来源 id：不然两个服务器去掉 token 后相同的 URL 哈希一样，
            // 后入库的会把前一个合并掉
            var itemId = Sha1(sourceId + "|" + StripToken(url));
            var title = Str(item, "title");
            // A missing title falls back to the file name without extension, ignoring any query.
            if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(BaseName(url));
            list.Add(new(itemId, title, Str(item, "artist"), Str(item, "album"), dur, url, CodecOf(url)));
        }
        return list;
    }

    private static string Resolve(string baseUri, string raw)
    {
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return raw;
        // With no base, relative paths are returned as written.
        if (baseUri.Length == 0) return raw;
        // file:// 用 Uri 拼接后取本地路径
        if (baseUri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            // Raw values that make an invalid URI are returned unchanged. '%' and '#' are escaped
            // first, so a file name holding them is not read as an escape or a fragment.
            try { return new Uri(new Uri(baseUri), raw.Replace("%", "%25").Replace("#", "%23")).LocalPath; }
            catch { return raw; }
        }
        // Reached only for web bases. A path starting with '/' is taken from the server's root;
        // any other path joins the base with exactly one slash.
        if (raw.StartsWith('/')) return new Uri(new Uri(baseUri), raw).AbsoluteUri;
        return baseUri.TrimEnd('/') + "/" + raw.TrimStart('/');
    }
    private static string BaseName(string url)
    {
        int q = url.IndexOf('?');
        var path = q >= 0 ? url[..q] : url;
        int slash = path.LastIndexOf('/');
        // Text after the last slash, with any query removed first.
        return slash >= 0 ? path[(slash + 1)..] : path;
    }

    private static string? CodecOf(string url)
    {
        var ext = Path.GetExtension(BaseName(url)).ToLowerInvariant();
        // Example: x.FLAC gives FLAC, x.wma gives WMA, and a name with no extension gives null.
        return ext switch
        {
            ".mp3" => "MP3", ".flac" => "FLAC", ".m4a" or ".aac" => "AAC",
            ".wav" => "WAV", ".ogg" or ".opus" => "OGG",
            "" => null, _ => ext.TrimStart('.').ToUpperInvariant(),
        };
    }

    private static string LabelOf(string address)
    {
        // 不把整串写进来：只取主机名或文件名
        if (Uri.TryCreate(address, UriKind.Absolute, out var u) && !u.IsFile) return u.Host;
        return Path.GetFileNameWithoutExtension(address);
    }

    private static string? Str(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return null;
        // Numbers keep their JSON text, so a numeric artist or title still shows.
        return v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.ToString(), _ => null };
    }

    /// <summary>
    /// Lowercase hex SHA-1 of the UTF-8 bytes: 40 characters.
    /// </summary>
    private static string Sha1(string s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// On failure Ok is false and Error holds the message. On success it carries the label, stored
    /// track count and source id.
    /// </summary>
    public sealed record Result(bool Ok, string? Error = null, string Label = "", int Tracks = 0, string SourceId = "");
}
