/*
 * Talks to an account center over HTTP: it signs in by password or by SMS code, keeps the returned
 * token in a file under the user's application-data folder, and uploads or downloads one JSON
 * snapshot of the local library at /v1/data. Every request carries the X-App-Id header, and the
 * data calls also send the stored token as a Bearer header; a 401 on those deletes the stored
 * file, so the user has to sign in again. The last revision reported by the server is kept in the
 * Library setting "cloudRevision" and is sent back as base_revision on the next push. Apply merges
 * a pulled snapshot into the local library without removing anything, and BuildSnapshot produces
 * the shape that Apply reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Elteren;

/// <summary>
/// 悠闪自己的同步服务（/v1/data）。
/// </summary>
public static class Cloud
{
    public const string DefaultBaseUrl = "https://id.account-center.example";
    // ELTEREN_CLOUD_URL 指到别的账号中心（本机的替身服务）；不给就是正式地址
    public static string BaseUrl => Environment.GetEnvironmentVariable("ELTEREN_CLOUD_URL") is { Length: > 0 } url ? url.TrimEnd('/') : DefaultBaseUrl;
    public const string AppId = "elteren";

    /// <summary>
    /// One client is shared by all calls; a request taking longer than 12 seconds throws, and the
    /// caller's catch turns it into a "cannot reach" result.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Written only by SaveAuth; deleted by Logout, which push and pull also call on a 401.
    /// </summary>
    static string AuthPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elteren", "account.bin");

    /// <summary>有就返回 (token, 昵称)，没有或者解不出来就是 null。</summary>
    public static (string Token, string? user)? LoadAuth()
    {
        // Any exception from reading, unprotecting or parsing the file is treated as "not signed
        // in" rather than thrown.
        try
        {
            if (!File.Exists(AuthPath)) return null;
            var json = Vault.Unprotect(File.ReadAllBytes(AuthPath));
            if (json is null) return null;
            using var doc = JsonDocument.Parse(json);
            var token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
            // A record whose token is empty or whitespace counts as no login, so HasToken is false
            // for it; the nickname may still be null.
            if (string.IsNullOrWhiteSpace(token)) return null;
            var nick = doc.RootElement.TryGetProperty("nick", out var n) ? n.GetString() : null;
            return (token!, nick);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads and parses the file on each access; nothing is cached.
    /// </summary>
    public static bool HasToken => LoadAuth() is not null;

    static void SaveAuth(string token, string? nick)
    {
        try
        {
            // Failures are only logged, so a login method still returns Ok even when the token
            // could not be written; the next LoadAuth then returns null.
            Directory.CreateDirectory(Path.GetDirectoryName(AuthPath)!);
            var json = JsonSerializer.Serialize(new { token, nick });
            File.WriteAllBytes(AuthPath, Vault.Protect(Encoding.UTF8.GetBytes(json)));
        }
        catch (Exception ex) { Program.Log("[cloud] 保存登录态失败：" + ex.Message); }
    }

    public static void Logout()
    {
        // Errors while deleting are swallowed, so the file can remain if it could not be removed.
        try { if (File.Exists(AuthPath)) File.Delete(AuthPath); } catch { }
    }

    /// <summary>
    /// Error holds a message ready to show to the user; Nick is set only by the two login methods.
    /// </summary>
    public sealed record Result(bool Ok, string? Error = null, string? Nick = null);

    public static async Task<Result> LoginAsync(string account, string password)
    {
        account = account.Trim();
        if (account.Length == 0) return new(false, "先填手机号或账号");
        if (password.Length == 0) return new(false, "先填密码");

        // 统一账号里有的是手机号，有的就是单独一个账号
        var body = new JsonObject();
        // Exactly 11 digits is sent as "phone", and anything else (a name such as "alice", or a
        // 10-digit number) is sent as "username".
        if (account.Length == 11 && account.All(char.IsDigit)) body["phone"] = account;
        else body["username"] = account;
        body["password"] = password;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/auth/password/login");
            req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("X-App-Id", AppId);
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            // The body is parsed before the status check, so a reply that isn't JSON (an HTML
            // error page or an empty body) throws and is reported as a connection failure instead
            // of going through Friendly.
            var json = JsonNode.Parse(text);

            if (!res.IsSuccessStatusCode)
            {
                // Prefers the server's "detail", then "message", then the raw body as the text
                // Friendly falls back to.
                var detail = json?["detail"]?.ToString() ?? json?["message"]?.ToString() ?? text;
                return new(false, Friendly((int)res.StatusCode, detail));
            }

            // Accepts either "token" or "access_token"; the nickname falls back from nickname to
            // username to phone and may end up null.
            var token = json?["token"]?.ToString() ?? json?["access_token"]?.ToString();
            if (string.IsNullOrWhiteSpace(token)) return new(false, "账号中心没返回 token");
            var user = json?["user"];
            var nick = user?["nickname"]?.ToString() ?? user?["username"]?.ToString() ?? user?["phone"]?.ToString();
            SaveAuth(token, nick);
            return new(true, Nick: nick);
        }
        catch (Exception ex)
        {
            return new(false, "连不上账号中心：" + ex.Message);
        }
    }

    /// <summary>
    /// 发登录验证码。成功返回时验证码已经发出去了。
    /// </summary>
    public static async Task<Result> SendCodeAsync(string phone)
    {
        // Non-digits are stripped first, so input like "123 4567-8901" counts as 11 digits.
        phone = new string(phone.Where(char.IsDigit).ToArray());
        if (phone.Length != 11) return new(false, "手机号得是 11 位");

        try
        {
            var body = new JsonObject { ["phone"] = phone }.ToJsonString();
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/auth/sms/send");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("X-App-Id", AppId);
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            // Unlike the login methods, the body is parsed only on failure, so a successful reply
            // does not have to be JSON.
            if (!res.IsSuccessStatusCode)
            {
                var json = JsonNode.Parse(text);
                var detail = json?["detail"]?.ToString() ?? json?["message"]?.ToString() ?? text;
                return new(false, Friendly((int)res.StatusCode, detail));
            }
            return new(true);
        }
        catch (Exception ex)
        {
            return new(false, "连不上账号中心：" + ex.Message);
        }
    }

    /// <summary>用验证码完成登录。</summary>
    public static async Task<Result> LoginByCodeAsync(string phone, string code)
    {
        phone = new string(phone.Where(char.IsDigit).ToArray());
        code = new string(code.Where(char.IsDigit).ToArray());
        if (phone.Length != 11) return new(false, "手机号得是 11 位");
        // After stripping non-digits, only codes of 4 to 8 digits are sent.
        if (code.Length is < 4 or > 8) return new(false, "验证码不对");

        try
        {
            var body = new JsonObject { ["phone"] = phone, ["code"] = code }.ToJsonString();
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/auth/sms/login");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("X-App-Id", AppId);
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            var json = JsonNode.Parse(text);

            if (!res.IsSuccessStatusCode)
            {
                var detail = json?["detail"]?.ToString() ?? json?["message"]?.ToString() ?? text;
                return new(false, Friendly((int)res.StatusCode, detail));
            }

            var token = json?["token"]?.ToString() ?? json?["access_token"]?.ToString();
            if (string.IsNullOrWhiteSpace(token)) return new(false, "账号中心没返回 token");
            var user = json?["user"];
            var nick = user?["nickname"]?.ToString() ?? user?["username"]?.ToString() ?? user?["phone"]?.ToString();
            SaveAuth(token, nick);
            return new(true, Nick: nick);
        }
        catch (Exception ex)
        {
            return new(false, "连不上账号中心：" + ex.Message);
        }
    }

    /// <summary>
    /// 401 and 403 get the account-or-password message, 404 and any 5xx get fixed messages, and
    /// every other status shows the server text or, when that is empty, a generic message with the
    /// code, e.g. 429 with an empty body. Push and pull handle 401 before reaching this and pass
    /// the raw body as detail.
    /// </summary>
    static string Friendly(int status, string detail) => status switch
    {
        401 or 403 => "账号或密码不对",
        404 => "账号中心没有这个接口（可能还没部署新版）",
        _ when status >= 500 => "账号中心出错了（" + status + "）",
        _ => detail.Length > 0 ? detail : "登录失败（" + status + "）",
    };

    public static async Task<Result> PushAsync()
    {
        var auth = LoadAuth();
        // Without a stored login it returns before any network call.
        if (auth is null) return new(false, "还没登录");
        try
        {
            var payloadJson = BuildSnapshot();
            var body = new JsonObject { ["payload"] = JsonNode.Parse(payloadJson) };
            var rev = Library.GetSetting("cloudRevision");
            // A missing or non-numeric "cloudRevision" sends 0; a stored "7" sends base_revision
            // 7.
            body["base_revision"] = !string.IsNullOrEmpty(rev) && int.TryParse(rev, out var r) ? r : 0;

            using var req = new HttpRequestMessage(HttpMethod.Put, BaseUrl + "/v1/data");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("X-App-Id", AppId);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + auth.Value.Token);
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            if (res.StatusCode == HttpStatusCode.Unauthorized) { Logout(); return new(false, "登录已过期，重新登一次"); }
            if (res.StatusCode == HttpStatusCode.Conflict)
            {
                // Reads conflict.revision from the 409 body so the message can name the server's
                // revision; a 409 body that isn't JSON throws and becomes a connection failure.
                var conflict = JsonNode.Parse(text)?["conflict"]?["revision"]?.ToString();
                return new(false, conflict is null
                    ? "云端有更新的数据，先「从云端恢复」看一眼再决定"
                    : "云端有更新的数据（版本 " + conflict + "），先「从云端恢复」看一眼再决定");
            }
            if (!res.IsSuccessStatusCode) return new(false, Friendly((int)res.StatusCode, text));
            // If the reply has no "revision", the base revision just sent is stored again, so a
            // stored 7 stays 7.
            var newRev = JsonNode.Parse(text)?["revision"]?.ToString() ?? body["base_revision"]!.ToString();
            Library.SetSetting("cloudRevision", newRev);
            return new(true);
        }
        catch (Exception ex)
        {
            return new(false, "连不上账号中心：" + ex.Message);
        }
    }

    public sealed record Snapshot(string Json, int Revision);

    /// <summary>
    /// Returns the payload as a JSON string for Apply and changes nothing locally except
    /// cloudRevision; the string is null on any failure, and also on success when the reply has no
    /// "payload".
    /// </summary>
    public static async Task<(Result, string? snapshotJson)> PullAsync()
    {
        var auth = LoadAuth();
        if (auth is null) return (new Result(false, "还没登录"), null);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/v1/data");
            req.Headers.TryAddWithoutValidation("X-App-Id", AppId);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + auth.Value.Token);
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            if (res.StatusCode == HttpStatusCode.Unauthorized) { Logout(); return (new Result(false, "登录已过期，重新登一次"), null); }
            if (!res.IsSuccessStatusCode) return (new Result(false, Friendly((int)res.StatusCode, text)), null);
            var json = JsonNode.Parse(text);
            var payload = json?["payload"];
            var rev = json?["revision"]?.ToString();
            // The revision is stored as soon as it is pulled, before anything is applied, so the
            // next push uses it as its base.
            if (rev is not null) Library.SetSetting("cloudRevision", rev);
            return (new Result(true), payload?.ToJsonString());
        }
        catch (Exception ex)
        {
            return (new Result(false, "连不上账号中心：" + ex.Message), null);
        }
    }

    /// <summary>
    /// For callers that only need the summary text.
    /// </summary>
    public static string Apply(string snapshotJson) => Apply(snapshotJson, out _);

    /// <summary>并入云端有而本地没有的歌单、曲目、来源；音量按时间戳取较新的一份。applied 是并进来的条数（音量算一条）。</summary>
    public static string Apply(string snapshotJson, out int applied)
    {
        applied = 0;
        // A body of literal null gives the "can't read" message, but text that isn't valid JSON
        // throws out of Apply because there is no catch here.
        var root = JsonNode.Parse(snapshotJson);
        if (root is null) return "这份快照看不懂";
        var addedLists = 0;
        var addedTracks = 0;
        var addedSources = 0;

        var playlists = Library.Playlists();
        foreach (var p in root["playlists"]?.AsArray() ?? new JsonArray())
        {
            var name = p?["name"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(name)) continue;
            // Names are compared case-insensitively, so a cloud "Jazz" merges into a local "jazz"
            // instead of creating a new list.
            var existing = playlists.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            long id;
            if (existing is { } found) id = found.Id;
            else { id = Library.CreatePlaylist(name); addedLists++; }
            // Track paths already in the playlist are compared case-insensitively and skipped;
            // nothing already local is removed.
            var have = new HashSet<string>(Library.PlaylistItems(id), StringComparer.OrdinalIgnoreCase);
            foreach (var t in p?["tracks"]?.AsArray() ?? new JsonArray())
            {
                var fp = t?.ToString();
                if (string.IsNullOrWhiteSpace(fp) || have.Contains(fp)) continue;
                Library.AddToPlaylist(id, fp);
                addedTracks++;
            }
        }

        foreach (var s in root["sources"]?.AsArray() ?? new JsonArray())
        {
            var dir = s?["root"]?.ToString();
            if (string.IsNullOrWhiteSpace(dir)) continue;
            // A source is skipped if its root is already registered (case-insensitive), if the
            // folder doesn't exist on this machine, or if Library.IsMirrorRoot reports it;
            // otherwise it is scanned as "local" with a no-op progress callback.
            if (Library.Load().Sources.Any(x => string.Equals(x.Root, dir, StringComparison.OrdinalIgnoreCase))) continue;
            if (!Directory.Exists(dir) || Library.IsMirrorRoot(dir)) continue;
            Scanner.Scan(dir, _ => { }, "local", null);
            addedSources++;
        }

        // 昵称:本地没设过的才补上;已经设过的不动
        var cloudNick = root["settings"]?["nickname"]?.ToString();
        // The cloud nickname fills in only an empty local one; a whitespace-only cloud value is
        // ignored.
        if (!string.IsNullOrWhiteSpace(cloudNick) && string.IsNullOrEmpty(Library.GetSetting("nickname")))
            Library.SetSetting("nickname", cloudNick.Trim());

        // 音量:按时间戳,后设置的那台赢
        var cloudVol = root["settings"]?["volume"]?.ToString();
        // A missing or unparseable timestamp counts as 0.
        var cloudVolAt = long.TryParse(root["settings"]?["volumeAt"]?.ToString(), out var ca) ? ca : 0;
        var localVolAt = long.TryParse(Library.GetSetting("volumeAt"), out var la) ? la : 0;
        var restoredVol = false;
        // The cloud volume wins only if it parses as an invariant-culture float in [0, 1] and its
        // timestamp is strictly newer: cloud 0.4 at 1700 against local at 1600 stores "0.4" and
        // 1700, while equal timestamps keep the local value.
        if (float.TryParse(cloudVol, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var cv)
            && cv >= 0 && cv <= 1 && cloudVolAt > localVolAt)
        {
            // The cloud string is stored as it came, not reformatted.
            Library.SetSetting("volume", cloudVol!);
            Library.SetSetting("volumeAt", cloudVolAt.ToString());
            restoredVol = true;
        }

        // The volume counts as one item alongside the added lists, tracks and sources.
        applied = addedLists + addedTracks + addedSources + (restoredVol ? 1 : 0);
        return $"歌单 +{addedLists}，曲目 +{addedTracks}，来源 +{addedSources}"
               + (restoredVol ? "，音量已按云端恢复" : "");
    }

    /// <summary>
    /// Builds the version-1 snapshot that PushAsync uploads, with savedAt in Unix milliseconds;
    /// settings that aren't set are written as their defaults ("album", "title", empty strings,
    /// "0"). Apply reads back only the playlists, each source's root, and nickname, volume and
    /// volumeAt; the other fields are uploaded but not merged by Apply.
    /// </summary>
    internal static string BuildSnapshot()
    {
        var lists = new JsonArray();
        foreach (var p in Library.Playlists())
        {
            var items = new JsonArray();
            foreach (var fp in Library.PlaylistItems(p.Id)) items.Add(fp);
            lists.Add(new JsonObject { ["name"] = p.Name, ["tracks"] = items });
        }
        var sources = new JsonArray();
        // Mirror sources are left out; Apply likewise skips any root that Library.IsMirrorRoot
        // reports.
        foreach (var s in Library.Load().Sources.Where(x => x.Kind != "mirror"))
            sources.Add(new JsonObject { ["kind"] = s.Kind, ["root"] = s.Root, ["label"] = s.Label });
        var settings = new JsonObject
        {
            ["organize"] = Library.GetSetting("organizeLayout") ?? "album",
            ["naming"] = Library.GetSetting("organizeNaming") ?? "title",
            ["libraryDir"] = Library.GetSetting("libraryDir") ?? "",
            ["cacheDir"] = Library.GetSetting("cacheDir") ?? "",
            ["nickname"] = Library.GetSetting("nickname") ?? "",
            ["volume"] = Library.GetSetting("volume") ?? "",
            ["volumeAt"] = Library.GetSetting("volumeAt") ?? "0",
        };
        var root = new JsonObject
        {
            ["version"] = 1,
            ["savedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["playlists"] = lists,
            ["sources"] = sources,
            ["settings"] = settings,
        };
        return root.ToJsonString();
    }
}
