using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Elteren;

/// <summary>
/// 丙站（"gci"）的详情补全：先搜关键字拿第一条，再用三种凭据去同一个 info 查详情。
/// 请求走调用方给的 HttpClient（BaseAddress 是丙站），路径都是相对的：
///   api/search?keyword=…                        → {"data":[{name,singer,album,pay_id,pay_type,mid_str}]}
///   api/info?name=… | pay_id=…&amp;pay_type=… | mid_str=… → {"data":[{name,singer,album,company,time,url}]}（data 也可以是单个对象）
/// ELTEREN_GCI_URL 给了就改走那个地址（本机的替身服务）。
/// </summary>
public static class Metadata
{
    /// <summary>
    /// An empty variable counts as unset. The trailing slash is trimmed, so base and path join with
    /// exactly one slash. Without the variable, the relative path resolves against the HttpClient's
    /// BaseAddress.
    /// </summary>
    static string Gci(string rel) => Environment.GetEnvironmentVariable("ELTEREN_GCI_URL") is { Length: > 0 } b ? b.TrimEnd('/') + "/" + rel : rel;

    public sealed record Hit(string Name, string PayId, string PayType, string Mid);

    /// <summary>查到的一首歌的详情，按凭据查的时候就地填。</summary>
    public sealed class Detail
    {
        public string? Path { get; set; }
        public string? Name { get; set; }
        public string? Artist { get; set; }
        public string? Album { get; set; }
        public string? Label { get; set; }
        public string? Date { get; set; }
    }

    /// <summary>能落库的一袋字段；_Source 记每一项是哪家给的。</summary>
    public sealed class Fields
    {
        public string? Title { get; set; }
        public string? Artist { get; set; }
        public string? Album { get; set; }
        public string? Label { get; set; }
        public DateTime? AddedAt { get; set; }
        public string? Source { get; set; }
        public Dictionary<string, string> _Source { get; set; } = new();
    }

    /// <summary>每次尝试的结果；Last 是最后一条。</summary>
    public static class DetailLog
    {
        public static string Last { get; private set; } = "";
        internal static void Add(string line) { Last = line; Program.Log("[detailfill] " + line); }
    }

    /// <summary>搜到的第一条；一条都没有就抛异常（调用方统一打印）。</summary>
    public static async Task<Hit> GciSearchFirstAsync(HttpClient http, string keyword)
    {
        // Nothing here is caught, so network and parse errors reach the caller just like an empty
        // result. A null keyword is sent as an empty search.
        var first = Items(JsonNode.Parse(await http.GetStringAsync(Gci("api/search?keyword=" + Uri.EscapeDataString(keyword ?? ""))))).FirstOrDefault()
                    ?? throw new InvalidOperationException("丙站没搜到「" + keyword + "」");
        return new Hit(Str(first["name"]), Str(first["pay_id"]), Str(first["pay_type"]), Str(first["mid_str"]));
    }

    /// <summary>三种凭据依次试：名字（先全匹配再部分匹配）/ pay_id+pay_type / mid_str。哪次拿到就填 d 并返回 true。</summary>
    public static async Task<bool> GciFillDetailAsync(HttpClient http, string name, string payId, string payType, string mid, Detail d)
    {
        var tries = new List<(string How, string Query)>();
        if (!string.IsNullOrEmpty(name)) tries.Add(("名字", "name=" + Uri.EscapeDataString(name)));
        if (!string.IsNullOrEmpty(payId)) tries.Add(("pay_id+pay_type", "pay_id=" + Uri.EscapeDataString(payId) + "&pay_type=" + Uri.EscapeDataString(payType ?? "")));
        if (!string.IsNullOrEmpty(mid)) tries.Add(("mid_str", "mid_str=" + Uri.EscapeDataString(mid)));
        // With no credentials the loop does not run and the method returns false.
        if (tries.Count == 0) DetailLog.Add("三种凭据都是空的，没法查");
        foreach (var (how, query) in tries)
        {
            try
            {
                var items = Items(JsonNode.Parse(await http.GetStringAsync(Gci("api/info?" + query))));
                // A name query first wants an exact, case-sensitive match on the trimmed name,
                // then a case-insensitive substring. The other credentials take the first item.
                var hit = how != "名字" ? items.FirstOrDefault()
                    : items.FirstOrDefault(i => Str(i["name"]) == name) ?? items.FirstOrDefault(i => Str(i["name"]).Contains(name, StringComparison.OrdinalIgnoreCase));
                if (hit == null) { DetailLog.Add(how + "：没查到"); continue; }
                // A missing field becomes "" rather than null. DetailFrom later treats blank
                // values as absent.
                d.Name = Str(hit["name"]);
                d.Artist = Str(hit["singer"]);
                d.Album = Str(hit["album"]);
                d.Label = Str(hit["company"]);
                d.Date = Str(hit["time"]);
                d.Path = Str(hit["url"]);
                DetailLog.Add(how + "：拿到「" + d.Name + "」");
                return true;
            }
            catch (Exception ex) { DetailLog.Add(how + "：" + ex.Message); }
        }
        return false;
    }

    public static string NameOf(Detail d) => d.Name ?? "";

    /// <summary>把详情里有值的项装进一袋，记上来源。</summary>
    public static Fields DetailFrom(string source, Detail d)
    {
        var f = new Fields { Source = source };
        // The source is recorded only for a non-blank value, so _Source keys list exactly the
        // filled fields.
        void Put(string key, string? value, Action<string> set) { if (!string.IsNullOrWhiteSpace(value)) { set(value.Trim()); f._Source[key] = source; } }
        Put("title", d.Name, v => f.Title = v);
        Put("artist", d.Artist, v => f.Artist = v);
        Put("album", d.Album, v => f.Album = v);
        Put("label", d.Label, v => f.Label = v);
        // The parse uses the current culture. A null or unparseable date leaves AddedAt unset.
        if (DateTime.TryParse(d.Date, out var at)) { f.AddedAt = at; f._Source["added_at"] = source; }
        return f;
    }

    /// <summary>袋里填了的项：名 → 值。</summary>
    public static IEnumerable<KeyValuePair<string, string?>> FieldsOf(Fields f) =>
        f._Source.Keys.Select(k => KeyValuePair.Create(k, k switch
        {
            "title" => f.Title, "artist" => f.Artist, "album" => f.Album, "label" => f.Label,
            "added_at" => f.AddedAt?.ToString("yyyy-MM-dd"), _ => null,
        }));

    /// <summary>详情落库用的键：库里有这条路径就用那首的指纹，否则用路径本身的 SHA-1。</summary>
    public static string Infer(string path) =>
        Library.Load().Tracks.FirstOrDefault(t => string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase))?.Fingerprint
        ?? Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant();

    /// <summary>
    /// Null array elements are dropped. A missing root or data gives an empty sequence.
    /// </summary>
    static IEnumerable<JsonNode> Items(JsonNode? root) =>
        root?["data"] switch { JsonArray a => a.OfType<JsonNode>(), JsonObject o => new JsonNode[] { o }, _ => Enumerable.Empty<JsonNode>() };

    /// <summary>
    /// Number values come back as their text, so a numeric pay_id still works as a string.
    /// </summary>
    static string Str(JsonNode? n) => n?.ToString().Trim() ?? "";
}
