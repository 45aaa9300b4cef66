/*
 * Keeps a registry of LAN devices keyed by trimmed id, fills it from explicit hellos (Report) and
 * from any incoming request (Touch), and saves it as JSON under the "syncDevices" setting. Publish
 * stamps the local playback state with a rising revision and time and stores it as Current. Push
 * then posts StateJson in the background to each live, checked device with a LAN callback.
 * ScanAsync probes the /24 subnets of local interfaces, classifies the hosts that answer, and
 * re-probes known callbacks. ReceiveFollow handles the reverse direction: it accepts state pushed
 * by another host, raises FollowPush, and keeps Publish silent for 8 seconds. Most entry points
 * call EnsureLoaded first, so the saved list is merged in before the registry is read or changed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Elteren;

/// <summary>
/// 多台设备同播的账本（静态）。投送接口对局域网开放，手机、ESP32 这些设备照着 ApiDoc 报到 / 心跳 /
/// 取播放状态 / 各自拉取媒体，就和两台游山一样跟着本机一起播。
/// </summary>
public static class SyncHub
{
    /// <summary>心跳超过这么久没收到，这台设备在同播面板里就显示成离线。</summary>
    public const int LiveSeconds = 30;

    /// <summary>
    /// Keyed by the trimmed id with ordinal comparison, so ids that differ only in case are
    /// separate devices. A concurrent map is used because request handlers and Push's background
    /// task both call Touch.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SyncDevice> Devices =
        new(StringComparer.Ordinal);

    /// <summary>推送与探测共用的客户端：不跟随跳转，5 秒超时。</summary>
    private static HttpClient CreateHttp()
    {
        // With redirects off, a 3xx reply is returned as-is, so a callback is never followed to
        // another host. Push treats a 3xx as not successful, while the scan probe still counts it
        // as alive because it is under 500.
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        h.Timeout = TimeSpan.FromSeconds(5);
        return h;
    }

    /// <summary>
    /// One client is shared by every push, probe and classification request, and its 5-second
    /// timeout bounds each of them.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// Gate serializes the one-time load and Save's prune-and-snapshot step; ordinary dictionary
    /// writes in Report, Touch and SetSynced do not take it.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// SeenAt is Unix milliseconds in UTC. Registered records that the device announced itself.
    /// Synced is the user's checkbox and defaults to true, so a newly seen device joins at once.
    /// </summary>
    public sealed record SyncDevice(string Id, string Name, string Kind, string Platform,
                                    string Role, string Address, string? Callback,
                                    long SeenAt, bool Registered, bool Synced = true);

    /// <summary>当前这台的状态。Fingerprint / At 是同步关键；自身版本单独递增。</summary>
    public sealed record SyncState(long Revision, string? Fingerprint, string? Title,
                                   string? Artist, string? Album, long PositionMs,
                                   long DurationMs, bool Playing, string Mode, long At);

    /// <summary>扫描结果的一行。声称能接入的不一定真能接——最终仍以请求是否 2xx 为准。</summary>
    public sealed record Found(string Ip, int Port, string Status, bool Ready, string Note);

    /// <summary>
    /// Starts at revision 0 with no fingerprint, so StateJson reports null media and cover until
    /// the first Publish.
    /// </summary>
    private static SyncState _last = new(0, null, null, null, null, 0, 0, false, "顺序", 0);
    /// <summary>
    /// Only Publish advances this, through Interlocked.Increment, so the first published state gets
    /// revision 1.
    /// </summary>
    private static long _revision;

    /// <summary>
    /// Records are immutable, so a volatile read of the reference is enough to get a consistent
    /// snapshot of whatever Publish last stored.
    /// </summary>
    public static SyncState Current => Volatile.Read(ref _last);

    /// <summary>设备主动报到。registered=true 表示它自己在声明这个 id，不是嗅探算出来的。</summary>
    public static void Report(string id, string name, string kind, string platform,
                              string role, string address, string? callback, bool registered,
                              string? userAgent = null)
    {
        // A blank id stores nothing.
        if (string.IsNullOrWhiteSpace(id)) return;
        // Loads the saved list first, so the merge below sees the stored Registered and Synced
        // flags.
        EnsureLoaded();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Missing fields fall back: the name to the id, the kind to a guess from the platform and
        // user agent (the platform twice when there is no UA), the role to "player", and a blank
        // callback to null. Registered sticks once it is true: a later report with
        // registered=false keeps it.
        var d = new SyncDevice(
            Id: id.Trim(),
            Name: string.IsNullOrWhiteSpace(name) ? id.Trim() : name.Trim(),
            Kind: string.IsNullOrWhiteSpace(kind) ? GuessKind(platform, userAgent ?? platform) : kind,
            Platform: platform ?? "",
            Role: string.IsNullOrWhiteSpace(role) ? "player" : role,
            Address: address ?? "",
            Callback: string.IsNullOrWhiteSpace(callback) ? null : callback,
            SeenAt: now,
            Registered: registered || (Devices.TryGetValue(id.Trim(), out var prev) && prev.Registered));
        // Every other field is replaced, but the old Synced checkbox is carried over, so only an
        // id never seen before starts checked.
        Devices[d.Id] = Devices.TryGetValue(d.Id, out var old) ? d with { Synced = old.Synced } : d;
        // Each report writes the whole list to settings, even when only SeenAt moved.
        Save();
    }

    /// <summary>收到请求就顺手登个底：调试器和脚本不会先报到，但请求本身已经证明它在线。</summary>
    public static void Touch(string id, string address, string? ua = null, string? kind = null)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        EnsureLoaded();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var key = id.Trim();
        // Without an explicit kind, the user agent is used for both arguments of GuessKind. For
        // example, an "Android … Mobile" UA gives "phone".
        var k = string.IsNullOrWhiteSpace(kind) ? GuessKind(ua, ua) : kind;
        var changed = false;
        if (Devices.TryGetValue(key, out var d))
        {
            // 已声明登记过身份时，心跳只刷新在线时间与地址，别让浏览器 UA 顶掉它声明的类型
            var keepKind = d.Registered || d.Kind == k ? d.Kind : k;
            // Only SeenAt, Kind and a non-blank Address change; name, callback, role and Synced
            // are kept. For example, a registered "speaker" pinged from a browser with an iPhone
            // UA stays "speaker".
            Devices[key] = d with
            {
                SeenAt = now,
                Kind = keepKind,
                Address = string.IsNullOrWhiteSpace(address) ? d.Address : address,
            };
            // A plain heartbeat that only moves SeenAt does not save, so the stored seenAt can lag
            // behind memory; only a kind change or a new entry is written.
            if (keepKind != d.Kind) changed = true;
        }
        else
        {
            // Unknown senders are added unregistered, as players with no callback and a name taken
            // from the UA. Synced defaults to true, so they count toward GroupAllowsAnonymous.
            Devices[key] = new SyncDevice(key, GuessName(ua), k, ua ?? "", "player",
                                          address ?? "", null, now, false);
            changed = true;
        }
        if (changed) Save();
    }

    /// <summary>回调地址只允许本机 / 局域网。公网不认，免得这一口被拿去盲扫别人。</summary>
    public static bool IsLocalCallback(string? url)
    {
        // Only absolute http or https URLs are considered; anything that fails to parse is
        // rejected.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        var host = u.Host;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(host, out var ip)) return false;   // 不允许再塞主机名绕一圈
        if (IPAddress.IsLoopback(ip)) return true;
        // The check runs on the literal address. IPv4 addresses are 4 bytes, and IPv6 addresses
        // are 16 bytes, handled below.
        var b = ip.GetAddressBytes();
        if (b.Length == 4)
        {
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);                    // 链路本地（常见 ESP32 默认）
        }
        return (b[0] & 0xFE) == 0xFC                                // fc00::/7 唯一本地
            || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);             // fe80::/10 链路本地
    }

    /// <summary>
    /// Gives a display name to devices that never said hello. The checks are first-match, so their
    /// order decides the result.
    /// </summary>
    private static string GuessName(string? ua)
    {
        var s = ua ?? "";
        // For example, "(Linux; Android 13; Model X)" matches the regex and yields "Model X", the
        // text after the version up to the next ';' or ')'.
        return s.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ? "iPhone"
             : s.Contains("iPad", StringComparison.OrdinalIgnoreCase) ? "iPad"
             : Regex.Match(s, @"Android\s[\d.]+;\s([^;)]+)") is { Success: true } m ? m.Groups[1].Value.Trim()
             : s.Contains("Windows", StringComparison.OrdinalIgnoreCase) ? "Windows 浏览器"
             : s.Contains("Mac OS X", StringComparison.OrdinalIgnoreCase) ? "Mac 浏览器"
             : "未登记设备";
    }

    /// <summary>
    /// An id that is not present changes nothing and does not save.
    /// </summary>
    public static void Forget(string id)
    {
        EnsureLoaded();
        if (Devices.TryRemove(id.Trim(), out _)) Save();
    }

    /// <summary>
    /// Returns a snapshot list: live devices first, then the most recently seen.
    /// </summary>
    public static List<SyncDevice> DevicesNow()
    {
        EnsureLoaded();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return Devices.Values
                      .OrderByDescending(d => IsLive(d, now))
                      .ThenByDescending(d => d.SeenAt)
                      .ToList();
    }

    /// <summary>
    /// The limit is inclusive: a device seen exactly 30000 ms ago is live, and one seen 30001 ms
    /// ago is offline.
    /// </summary>
    public static bool IsLive(SyncDevice d, long nowMs) => nowMs - d.SeenAt <= LiveSeconds * 1000L;
    public static bool IsLive(SyncDevice d) => IsLive(d, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>platform 与 UA 合在一起猜一次。平板要排在手机前面判断。</summary>
    public static string GuessKind(string? platform, string? ua)
    {
        // Joins both strings in lowercase so one substring test covers either source. For example,
        // "Android 14 … Mobile" gives phone, and "Android 14" without "mobile" gives tablet.
        var s = ((platform ?? "") + " " + (ua ?? "")).ToLowerInvariant();
        if (s.Contains("android") && !s.Contains("mobile")) return "tablet";   // 无 mobile = 安卓平板
        // "tablet" anywhere wins before the phone rule runs.
        if (s.Contains("ipad") || s.Contains("tablet")) return "tablet";
        if (s.Contains("android") || s.Contains("iphone") || s.Contains("ipod")
            || s.Contains("mobile")) return "phone";
        // "darwin" counts as desktop, but an iPhone string containing "Darwin" has already
        // returned "phone" from the rule above.
        if (s.Contains("windows") || s.Contains("macintosh") || (s.Contains("linux") && !s.Contains("linux armv"))
            || s.Contains("darwin")) return "desktop";
        // The desktop rule leaves "linux armv" (a board) to this check.
        if (s.Contains("esp32") || s.Contains("embedded") || s.Contains("linux armv")
            || s.Contains("elteren")) return "embedded";
        // Anything unmatched, including an empty platform and UA, becomes "unknown".
        return "unknown";
    }

    /// <summary>
    /// Any code not listed, including "unknown", gets the generic label.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "phone" => "手机",
        "tablet" => "平板",
        "desktop" => "电脑",
        "speaker" => "音箱",
        "embedded" => "嵌入式设备",
        "controller" => "控制器",
        _ => "其他设备",
    };

    /// <summary>发布本机播放状态。正在跟随别人时不广播；没有实质变化（位置差不到 5 秒）且不强制时不发。</summary>
    public static void Publish(SyncState next, bool force = false)
    {
        // While following, the incoming state is not stored either, so Current keeps the last
        // local state.
        if (IsFollowing) return;
        var prev = _last;
        // Duration and At are not compared. A position change alone under 5000 ms is dropped. For
        // example, moving from 70000 to 74000 is skipped, while 75000 publishes. A seek back of 3
        // s with nothing else changed is also skipped.
        if (!force && next.Fingerprint == prev.Fingerprint && next.Playing == prev.Playing
            && next.Mode == prev.Mode && next.Title == prev.Title && next.Artist == prev.Artist
            && next.Album == prev.Album && Math.Abs(next.PositionMs - prev.PositionMs) < 5000)
            return;
        // Revision and At are overwritten, so whatever the caller put in them is ignored; At is
        // the moment of publishing.
        var state = next with
        {
            Revision = Interlocked.Increment(ref _revision),
            At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        _last = state;
        // Returns at once; delivery happens on a background task.
        Push(state);
    }

    /// <summary>把状态推给勾着、在线、回调在局域网的设备。对方离线或回得慢时静默放弃，绝不能拖住本机。</summary>
    private static void Push(SyncState state)
    {
        EnsureLoaded();
        // The target list is fixed now, so a device that is checked or comes online later waits
        // for the next Publish.
        var targets = Devices.Values
                             .Where(x => x.Callback is { Length: > 0 } && IsLive(x)
                                         && IsLocalCallback(x.Callback) && x.Synced)
                             .ToList();
        if (targets.Count == 0) return;
        // The task is not awaited, so Publish never waits on a device. At most four posts run at
        // once, each bounded by the 5-second client timeout.
        _ = Task.Run(async () =>
        {
            // Serialized once and shared by every post. Because no device is passed, synced
            // reflects the group rule.
            var json = StateJson(state);
            await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = 4 },
                async (d, cancel) =>
                {
                    try
                    {
                        using var content = new StringContent(json, Encoding.UTF8, "application/json");
                        // Appends the local token as t= unless the callback already carries one; a
                        // null token leaves the URL unchanged.
                        var url = WithToken(d.Callback!, LanServer.TokenOrNull());
                        using var resp = await Http.PostAsync(url, content, cancel).ConfigureAwait(false);
                        // A 2xx reply counts as a heartbeat and keeps the device's kind. Failures
                        // are only logged and do not mark the device offline.
                        if (resp.IsSuccessStatusCode) Touch(d.Id, d.Address, null, d.Kind);
                    }
                    catch (Exception e) { Program.Log("[sync:push] " + d.Id + " " + e.Message); }
                }).ConfigureAwait(false);
        });
    }

    /// <summary>给地址补上 t=令牌（已经带了就不动），放在 # 片段之前。</summary>
    internal static string WithToken(string url, string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || HasTokenParam(url)) return url;
        var hash = url.IndexOf('#');
        var head = hash < 0 ? url : url[..hash];
        var tail = hash < 0 ? "" : url[hash..];
        return head + (head.Contains('?') ? "&t=" : "?t=") + Uri.EscapeDataString(token) + tail;
    }

    private static bool HasTokenParam(string url)
    {
        // Only the query before '#' is examined. A key t or T, with or without a value, counts, so
        // "?a=1&T" is treated as already having a token.
        var hash = url.IndexOf('#');
        var head = hash < 0 ? url : url[..hash];
        var q = head.IndexOf('?');
        if (q < 0) return false;
        return head[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                              .Any(p => p.Split('=', 2)[0].Equals("t", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>/sync/state 与推送共用的 JSON。带了设备就按它自己的勾选回 synced，否则按整组判断。</summary>
    public static string StateJson(SyncState? overrideState = null, SyncDevice? forDevice = null)
    {
        // Loaded first so that synced reflects the saved checkboxes.
        EnsureLoaded();
        // Push passes its own state here, so the JSON matches the frame that triggered it even if
        // _last has moved on.
        var s = overrideState ?? _last;
        // media and cover are relative paths that a device joins to the base URL it called; the
        // fingerprint is inserted without escaping.
        return JsonSerializer.Serialize(new
        {
            revision = s.Revision, fingerprint = s.Fingerprint, title = s.Title, artist = s.Artist,
            album = s.Album, positionMs = s.PositionMs, durationMs = s.DurationMs, playing = s.Playing,
            mode = s.Mode, at = s.At, liveSeconds = LiveSeconds,
            synced = forDevice?.Synced ?? GroupAllowsAnonymous(),
            media = s.Fingerprint == null ? null : "/media/" + s.Fingerprint,
            cover = s.Fingerprint == null ? null : "/cover/" + s.Fingerprint,
        });
    }

    /// <summary>
    /// Does no loading or trimming; this is an exact ordinal lookup in the in-memory registry.
    /// </summary>
    public static SyncDevice? Find(string id) => Devices.TryGetValue(id, out var d) ? d : null;

    /// <summary>没带 id 的请求：名单为空，或者还勾着任何一台，就算在同播。</summary>
    private static bool GroupAllowsAnonymous() => Devices.Count == 0 || Devices.Values.Any(d => d.Synced);

    /// <summary>勾选 / 取消勾选同播名单里的一台；只有勾着的设备才会收到推送。</summary>
    public static void SetSynced(string id, bool on)
    {
        EnsureLoaded();
        // An unknown id is ignored without saving; setting the same value again still saves.
        if (!Devices.TryGetValue(id.Trim(), out var d)) return;
        Devices[id.Trim()] = d with { Synced = on };
        Save();
    }

    /// <summary>
    /// 扫描当前局域网段的游山端口，逐台确认是不是同播端；再把每一台已经知道有回调地址的设备也探一遍，
    /// 还有应答的就刷新它的在线时间。
    /// </summary>
    public static async Task<List<Found>> ScanAsync(int port, string token)
    {
        // A bag is used because up to 128 probes add results concurrently.
        var found = new ConcurrentBag<Found>();
        // SubnetHosts yields at most 2 × 254 addresses, with up to 128 connects in flight.
        await Parallel.ForEachAsync(SubnetHosts(), new ParallelOptions { MaxDegreeOfParallelism = 128 },
            async (ip, _) =>
            {
                try
                {
                    using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                             ProtocolType.Tcp);
                    // Each connect gets 260 ms. A timeout throws OperationCanceledException and
                    // the host is skipped, so a slow host can be missed.
                    using var t = new CancellationTokenSource(260);
                    await s.ConnectAsync(new IPEndPoint(ip, port), t.Token).ConfigureAwait(false);
                    // The TCP connect is only a gate; classification opens its own HTTP
                    // connections.
                    s.Close();
                    found.Add(await ClassifyAsync(ip.ToString(), port, token).ConfigureAwait(false));
                }
                catch (SocketException) { }          // 没开端口就是没开端口
                catch (OperationCanceledException) { }
                catch (Exception e) { Program.Log($"[sync:scan] {ip} {e.Message}"); }
            }).ConfigureAwait(false);
        // Copies the list before awaiting. Probes run one after another, each up to 5 s, and cover
        // every device with a callback, whether checked or not.
        foreach (var d in Devices.Values.Where(x => x.Callback is { Length: > 0 }).ToList())
        {
            try
            {
                // A device that is already live is touched even on a 5xx reply; an offline one
                // needs a status under 500 to come back.
                using var r = await Http.GetAsync(d.Callback!, HttpCompletionOption.ResponseHeadersRead)
                                        .ConfigureAwait(false);
                // 登录态下 403 也算「还亮着」；别让一次扫描把刚报到就开了登录墙的设备标成离线
                if (IsLive(d) || (int)r.StatusCode < 500) Touch(d.Id, d.Address);
            }
            catch (Exception e) { Program.Log($"[sync:probe] {d.Id} {e.Message}"); }
        }

        // Ready hosts come first, then the rest in numeric IP order.
        return found.OrderByDescending(f => f.Ready).ThenBy(f => f.Ip, new IpOrder()).ToList();
    }

    /// <summary>扫描时的IP桶排序比较器。</summary>
    private sealed class IpOrder : IComparer<string>
    {
        public int Compare(string? a, string? b)
            => string.CompareOrdinal(Pad(a), Pad(b));

        private static string Pad(string? ip)
            => string.Join("", (ip ?? "").Split('.').Select(x => x.PadLeft(3, '0')));
    }

    private static async Task<Found> ClassifyAsync(string ip, int port, string token)
    {
        try
        {
            // The first request carries no token. The code expects a matching host to answer 403
            // with "forbidden" in the body; any other reply means the port belongs to some other
            // service.
            using var probe = await Http.GetAsync($"http://{ip}:{port}/sync/state",
                                                  HttpCompletionOption.ResponseHeadersRead)
                                        .ConfigureAwait(false);
            var probeCode = (int)probe.StatusCode;
            var probeBody = await probe.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (probeCode != 403 || !probeBody.Contains("forbidden", StringComparison.OrdinalIgnoreCase))
                return new Found(ip, port, "接口不对", false, $"端口开着，但 /sync/state 回了 {probeCode}，不是同播端");

            // The second request adds this host's token. A 2xx body containing a "revision" field
            // means the tokens match.
            using var resp = await Http.GetAsync($"http://{ip}:{port}/sync/state?t={Uri.EscapeDataString(token)}")
                                       .ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (resp.IsSuccessStatusCode && body.Contains("\"revision\"", StringComparison.Ordinal))
                return new Found(ip, port, "可接入", true, "实现了同播接口，点「加入同播」就跟着本机一起播");

            // A 403 even with the token means the peer holds a different token; any other code is
            // labelled as the wrong interface.
            return resp.StatusCode == HttpStatusCode.Forbidden
                ? new Found(ip, port, "令牌不同", false, "这台也是游山，但它的投送令牌和本机不一样，接不进来")
                : new Found(ip, port, "接口不对", false, $"端口开着，但 /sync/state 回了 {(int)resp.StatusCode}，不是同播端");
        }
        catch (Exception e) { return new Found(ip, port, "没应答", false, "端口开着但没回话：" + e.Message); }
    }

    /// <summary>本机所在的局域网段（/24），排除回环与隧道。最多取两个网段，避免多网卡时扫得过久。</summary>
    private static List<IPAddress> SubnetHosts()
    {
        // Holds local addresses and hosts already listed, so this machine's own address is not
        // scanned and two interfaces sharing a /24 do not list hosts twice.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<IPAddress>();
        // Counts subnet passes, not distinct subnets: a second address in an already scanned /24
        // uses up a pass but adds no hosts.
        var nets = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            var kind = nic.NetworkInterfaceType;
            if (kind == NetworkInterfaceType.Loopback || kind == NetworkInterfaceType.Tunnel) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                // IPv4 only. IsLocalNet leaves out 169.254, so link-local networks are not scanned
                // even though callbacks there are accepted.
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var b = unicast.Address.GetAddressBytes();
                if (!IsLocalNet(b) || b[0] == 127) continue;
                seen.Add(unicast.Address.ToString());
                if (nets < 2)
                {
                    nets++;
                    for (var x = 1; x <= 254; x++)
                    {
                        var s = $"{b[0]}.{b[1]}.{b[2]}.{x}";
                        if (seen.Add(s)) list.Add(IPAddress.Parse(s));
                    }
                }
            }
        }

        return list;
    }

    /// <summary>只扫真正的局域网段，别把公共 IP 段也拉下来扫一遍。</summary>
    private static bool IsLocalNet(byte[] b) =>
        b[0] == 10
        || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
        || (b[0] == 192 && b[1] == 168);

    // ——— 跟随母机（被动）————————————————————————————————————————————

    /// <summary>收到母机推来的一帧播放状态时触发（通常来自投送线程）。由外层接到播放器上。</summary>
    public static event Action<PeerState>? FollowPush;

    /// <summary>本机正处在跟随别人的状态：别再广播自己（防止两台互相追着转）。
    /// 一段安静时间里不推就自动退出。</summary>
    public static bool IsFollowing => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        < Volatile.Read(ref _followUntil);

    /// <summary>
    /// The highest revision accepted from a pushing host; ReceiveFollow uses it to drop repeats.
    /// </summary>
    private static long _pushRevision;
    /// <summary>
    /// Unix-millisecond deadline until which IsFollowing is true.
    /// </summary>
    private static long _followUntil;

    /// <summary>把扫描到的另一台游山登记成同播设备，回调地址指向它的 /sync。</summary>
    public static void Adopt(string ip, int port)
    {
        Report("peer-" + ip.Replace('.', '-'), "游山 · " + ip, "desktop", "elteren", "player",
               ip, $"http://{ip}:{port}/sync", registered: false);
    }

    /// <summary>接收母机推送。revision 不递增时丢弃，防止重放旧帧把本机拽回。</summary>
    public static void ReceiveFollow(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A missing or non-integer revision becomes 0, which can never be greater than last,
            // so such frames are always dropped.
            var rev = r.TryGetProperty("revision", out var v) && v.TryGetInt64(out var n) ? n : 0;
            var last = Interlocked.Read(ref _pushRevision);
            // revision 倒退得太多说明母机重新计数了，从头接收，否则会一直被当成旧帧丢掉
            if (rev <= last && last - rev > 500) last = 0;
            // For example, with last at 1000, revision 3 is 997 behind, so last resets to 0 and
            // the frame is accepted; revision 700 is only 300 behind and is dropped.
            if (rev <= last) return;
            Interlocked.Exchange(ref _pushRevision, rev);
            // Each accepted frame extends following by 8 s, so once the other host goes quiet for
            // that long this one publishes again.
            _followUntil = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 8000;
            // Handlers run on the receiving thread, and any exception they throw is caught below.
            // A missing position becomes 0, and playing is true only for JSON true.
            FollowPush?.Invoke(new PeerState(
                rev,
                r.TryGetProperty("fingerprint", out var fp) ? fp.GetString() : null,
                r.TryGetProperty("positionMs", out var pm) && pm.TryGetInt64(out var p) ? p : 0,
                r.TryGetProperty("playing", out var pl) && pl.ValueKind == JsonValueKind.True));
        }
        catch (Exception e) { Program.Log("[sync:follow] " + e.Message); }
    }

    public sealed record PeerState(long Revision, string? Fingerprint, long PositionMs, bool Playing);

    /// <summary>设备接口文档。设备不必按平台写死任何东西，
    /// 只要照着文档报到、等同播、播自己的音频，就和两台游山一样参与这组同播。</summary>
    public static string ApiDoc(int port, string token)
    {
        // The placeholders are replaced after the text is built; the base keeps a literal "<本机IP>"
        // for the reader to fill in.
        var b = $"http://<本机IP>:{port}";
        return (
            "多台同播 · 设备接口（局域网投送同一个端口，全部请求都要带 ?t=<令牌>）\r\n" +
            "\r\n" +
            "1. 注册自己（开机一次即可）\r\n" +
            "   POST @BASE@/sync/hello?t=<令牌>\r\n" +
            "   Content-Type: application/json\r\n" +
            "   {\"id\":\"kitchen-speaker\",\"name\":\"厨房音箱\",\"kind\":\"speaker\",\"platform\":\"esp32\",\"role\":\"player\",\"callback\":\"http://<设备IP>:80/sync\"}\r\n" +
            "     id        必填，稳定唯一，重复上报会合并成同一台\r\n" +
            "     name      显示在设备列表里的名字\r\n" +
            "     kind      phone / tablet / desktop / speaker / embedded / controller，不给就按 platform 猜\r\n" +
            "     platform  系统或固件名\r\n" +
            "     role      player（默认，跟着播）或 controller（也出现在列表里）\r\n" +
            "     callback  可选。给了的话，本机每次播放变化都会把下面第 2 条的 JSON POST 过来\r\n" +
            "\r\n" +
            "2. 取同步状态（不接 callback 的设备按 5~15 秒轮询这个）\r\n" +
            "   GET @BASE@/sync/state?t=<令牌>&id=<你的id>\r\n" +
            "     id 要带：认得出是谁，才能只把取消勾选的那一台停下来。\r\n" +
            "           没带 id 就只整机判断：同播组里一台都没勾才回 synced=false，还勾着任何一台就回 true。\r\n" +
            "   返回：{\"revision\":12,\"fingerprint\":\"…\",\"title\":\"…\",\"artist\":\"…\",\"album\":\"…\",\r\n" +
            "          \"positionMs\":74000,\"durationMs\":200000,\"playing\":true,\"mode\":\"顺序\",\r\n" +
            "          \"at\":1760000000000,\"media\":\"/media/<指纹>\",\"cover\":\"/cover/<指纹>\",\"liveSeconds\":30,\"synced\":true}\r\n" +
            "   对齐办法：记下 at，本地播放位置 ≈ positionMs + (本地时钟 - at)；revision 变了就重新对齐一次。\r\n" +
            "   synced=false 表示本机在「多台同播」里没勾这台，设备这时应该自己停下。\r\n" +
            "\r\n" +
            "3. 心跳（建议 5~15 秒一次；超过 @LIVE@ 秒没心跳，列表里就标成离线）\r\n" +
            "   GET @BASE@/sync/ping?t=<令牌>&id=<你的id>\r\n" +
            "\r\n" +
            "4. 取音频与封面\r\n" +
            "   GET @BASE@/media/<fingerprint>?t=<令牌>   支持 Range，可以拖进度\r\n" +
            "   GET @BASE@/cover/<fingerprint>?t=<令牌>   88px JPEG 小图\r\n" +
            "   GET @BASE@/api/tracks?t=<令牌>            整个曲库清单（要自己排队列时用）\r\n" +
            "\r\n" +
            "5. 看有哪些设备（本机页面用，设备也能自己查）\r\n" +
            "   GET @BASE@/devices?t=<令牌>\r\n" +
            "\r\n" +
            "只要实现 1、2、3 三条，任何设备都会出现在「多台同播」里并跟着本机播。\r\n" +
            "本机令牌：@TOKEN@")
            .Replace("@BASE@", b)
            .Replace("@LIVE@", LiveSeconds.ToString())
            .Replace("@TOKEN@", token);
    }

    // ——— 持久化（简易读写 settings 表）————————————————————————————

    private static bool _loaded;

    /// <summary>
    /// The setting is read once under Gate. If GetSetting throws, _loaded stays false and a later
    /// call tries again. Once the read succeeds, a parse error is logged and never retried.
    /// </summary>
    private static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded) return;
            string raw;
            try { raw = Library.GetSetting("syncDevices"); }
            catch (Exception e) { Program.Log("[sync:load] " + e.Message); return; }
            _loaded = true;                                  // 只试一次，别每次请求都查库
            try
            {
                // An empty setting still counts as loaded and leaves the registry as it is.
                if (string.IsNullOrWhiteSpace(raw)) return;
                using var doc = JsonDocument.Parse(raw);
                // A root that is not an array makes EnumerateArray throw, which lands in the catch
                // below.
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var id = el.TryGetProperty("id", out var v) ? v.GetString() : null;
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // registered is true only when stored as true, and synced only when not stored
                    // as false. A missing seenAt becomes 0, so the entry shows offline and the
                    // next Save removes it as older than 180 days.
                    Devices[id] = new SyncDevice(
                        id, Str(el, "name") ?? id, Str(el, "kind") ?? "unknown",
                        Str(el, "platform") ?? "", Str(el, "role") ?? "player",
                        Str(el, "address") ?? "", Str(el, "callback"),
                        el.TryGetProperty("seenAt", out var sa) && sa.TryGetInt64(out var n) ? n : 0,
                        el.TryGetProperty("registered", out var rg) && rg.ValueKind == JsonValueKind.True,
                        !el.TryGetProperty("synced", out var sn) || sn.ValueKind != JsonValueKind.False);
                }
            }
            catch (Exception e) { Program.Log("[sync:load] " + e.Message); }
        }
    }

    /// <summary>
    /// Non-string values count as missing.
    /// </summary>
    private static string? Str(JsonElement el, string key)
        => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>外部填的 id 只收 ASCII 字母数字、. - _ 且长度 ≤64；
    /// 其余一律用兜底（连接方的 IP），不洗，免得两台客户端对不上。</summary>
    public static string SafeId(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // For example, "kitchen-speaker" is returned as-is, while "厨房" or a 65-character id gives
        // the fallback. Nothing is trimmed, because whitespace fails the character test.
        return raw.Length <= 64 && raw.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? raw
            : fallback;
    }

    /// <summary>
    /// Runs after each change, and this is the only place old entries are pruned.
    /// </summary>
    private static void Save()
    {
        try
        {
            string json;
            lock (Gate)
            {
                // 清掉 180 天都没出现过的记录
                var cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 180L * 24 * 3600 * 1000;
                // The cutoff is 180 days, which is 15,552,000,000 ms before now.
                foreach (var stale in Devices.Values.Where(d => d.SeenAt < cutoff).Select(d => d.Id).ToList())
                    Devices.TryRemove(stale, out _);
                // Pruning and the snapshot happen under Gate, so they cannot interleave with
                // loading; the settings write itself runs outside the lock.
                json = JsonSerializer.Serialize(Devices.Values.Select(d => new
                {
                    id = d.Id, name = d.Name, kind = d.Kind, platform = d.Platform, role = d.Role,
                    address = d.Address, callback = d.Callback,
                    seenAt = d.SeenAt, registered = d.Registered, synced = d.Synced
                }).ToList());
            }
            // A failure is only logged, and the in-memory registry is left as it is.
            Library.SetSetting("syncDevices", json);
        }
        catch (Exception e) { Program.Log("[sync:save] " + e.Message); }
    }
}
