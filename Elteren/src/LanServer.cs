/*
 * Serves the local music library over plain HTTP/1.1 written straight onto TCP sockets. Each
 * connection handles one request and is then closed. Start binds the listener and runs an accept
 * loop. Every accepted client is kept in a concurrent dictionary under a sequence id and handled
 * on its own task, which reads the head, checks the `t` token and dispatches on the path. Device
 * heartbeats and registration go to SyncHub, while track lists, audio byte ranges and shrunken
 * covers come from Library and Covers. Dispose cancels the shared token source, which also ends
 * the per-request read timeouts linked to it, stops the listener and closes any clients still
 * open.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace Elteren;

/// <summary>
/// 局域网伴听服务。开着以后，同一个 Wi-Fi 下的浏览器都能访问这台电脑，
/// 直接听它的曲库。
///
/// 纯 TCP 实现，没用 HttpListener：
/// HttpListener 要事先登记前缀 URL，换电脑、换网卡就得重新登记；
/// 而这里监听 0.0.0.0（或只监听本机），换个 IP 照样能连，零配置。
/// 路径里带一串 token，猜不到就访问不了。
/// </summary>
public sealed class LanServer : IDisposable
{
    /// <summary>
    /// Bound to IPAddress.Any when open to the LAN, otherwise to loopback, so only browsers on this
    /// machine can reach it.
    /// </summary>
    readonly TcpListener _listener;
    readonly int _port;
    /// <summary>
    /// Cancelled only by Dispose; the accept loop and every 10-second read timeout link to this
    /// token.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Open connections keyed by the id from _clientSeq; each handler task removes its own entry in
    /// finally, so Dispose only has to close the ones still running.
    /// </summary>
    readonly ConcurrentDictionary<int, TcpClient> _clients = new();

    Task? _loop;
    /// <summary>
    /// Bumped with Interlocked.Increment from the accept loop; the first id handed out is 1.
    /// </summary>
    int _clientSeq;

    /// <summary>手机扫的码、浏览器访问的 URL 都带这一串。免登录但不开放。</summary>
    public string Token { get; }
    public bool OpenToLan { get; }

    /// <summary>
    /// Only builds the listener; nothing is bound until Start. With port 0 the system picks a port,
    /// and Port reports it once the socket is bound.
    /// </summary>
    public LanServer(int port, string token, bool openToLan = false)
    {
        _port = port;
        Token = token;
        OpenToLan = openToLan;
        var address = openToLan ? IPAddress.Any : IPAddress.Loopback;
        _listener = new TcpListener(address, port);
    }

    /// <summary>实际监听的端口。</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// The listener must be started before the loop is queued so AcceptTcpClientAsync has a bound
    /// socket to wait on.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// Cancellation comes first so the accept loop exits on its next failed accept instead of
    /// retrying; each step has its own try so one failure does not skip the rest. Closing a client
    /// makes its pending read or write throw, which the handler task swallows.
    /// </summary>
    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        foreach (var c in _clients.Values) { try { c.Close(); } catch { } }
        _clients.Clear();
    }

    async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Any exception here, whether from cancellation or from Stop, ends the loop; accepting
            // is never retried.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; } // stopped

            var id = Interlocked.Increment(ref _clientSeq);
            _clients[id] = client;
            // Fire-and-forget so the loop goes straight back to accepting; the finally removes the
            // dictionary entry and closes the socket even when HandleAsync throws.
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(client); }
                catch { }
                finally { _clients.TryRemove(id, out _); try { client.Close(); } catch { } }
            });
        }
    }

    async Task HandleAsync(TcpClient client)
    {
        // Disposed on return; all responses say Connection: close, so one request per connection
        // is all this method expects.
        using var stream = client.GetStream();

        // 读请求头。到 \r\n\r\n 为止——后面可能紧跟着 POST 的 body，head 和 extra
        // 分开返回，防止把 body 开头当头部解析坏。
        var read = await ReadHeadAsync(stream);
        // A null head means the read timed out, was cancelled, or the peer closed before sending a
        // byte; no response is written.
        if (read.Head is null) return;
        var head = read.Head;
        var lines = head.Split("\r\n");
        // Request line such as "GET /media/ab12?t=x HTTP/1.1" splits into method, target and
        // version; fewer than two parts is rejected.
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) { await WriteStatus(stream, 400, "bad request"); return; }
        var method = parts[0];
        var target = parts[1];

        // Splits at the first '?': "/media/ab12?t=x&id=p1" gives path "/media/ab12" and query {t:
        // x, id: p1}; the path itself is not percent-decoded.
        var q = target.IndexOf('?');
        var path = q >= 0 ? target[..q] : target;
        var query = q >= 0 ? ParseQuery(target[(q + 1)..]) : new();

        var agent = HeaderOf(lines, "User-Agent");
        var remote = RemoteAddress(client);

        // The method is checked before the token, so an unsupported method gets 405 even without a
        // valid token.
        if (method is not "GET" and not "HEAD" and not "POST")
        {
            await WriteStatus(stream, 405, "method not allowed");
            return;
        }

        // A missing or different `t` stops every route here, including /sync/api and /devices; the
        // comparison is exact and case-sensitive.
        if (!query.TryGetValue("t", out var t) || t != Token)
        {
            await WriteStatus(stream, 403, "forbidden");
            return;
        }

        // 每台设备带一个 id，用来区分同一个 Wi-Fi 下的好几台手机。
        // 打开主页也算一次心跳，设备状态统一记在 SyncHub 里。
        var clientId = SyncHub.SafeId(query.GetValueOrDefault("id"), AutoId(remote, agent));
        // The AutoId fallback is computed on every request, even when the query carries an id.
        // Only the page routes count as a heartbeat here; other routes leave device state alone
        // unless they report it themselves.
        if (path == "/" || path == "/index.html") SyncHub.Touch(clientId, remote, agent);

        // ------------------------------------------------------------------
        // 这个设备是谁：它自己说的名字、种类、平台、角色。

        // POST /sync/hello — 它主动报到
        if (method == "POST" && path == "/sync/hello")
        {
            // read.Extra carries the body bytes that arrived in the same reads as the head;
            // without them the JSON would lose its first bytes.
            var body = await ReadBodyAsync(stream, head, read.Extra);
            var reply = HandleHello(body, remote, agent);
            await WriteText(stream, "application/json; charset=utf-8", reply);
            return;
        }

        // /sync/ping — 浏览器的心跳。kind 可选。
        if (path == "/sync/ping")
        {
            // Answered for any allowed method, not only GET; kind stays null when absent and is
            // passed through as such.
            query.TryGetValue("kind", out var kind);
            SyncHub.Touch(clientId, remote, agent, kind);
            await WriteText(stream, "application/json; charset=utf-8", "{\"ok\":true}");
            return;
        }

        if (path == "/sync/state")
        {
            // The device is looked up by the same clientId the page embedded, so each browser gets
            // the state meant for it.
            await WriteText(stream, "application/json; charset=utf-8",
                SyncHub.StateJson(null, SyncHub.Find(clientId)));
            return;
        }

        // POST /sync — 电脑要求它对齐。
        if (method == "POST" && path == "/sync")
        {
            var body = await ReadBodyAsync(stream, head, read.Extra);
            // The raw body goes to SyncHub as is; the reply is the same fixed JSON whatever the
            // body held.
            SyncHub.ReceiveFollow(body);
            await WriteText(stream, "application/json; charset=utf-8",
                "{\"ok\":true,\"following\":true}");
            return;
        }

        // GET /sync/api — 给机器读的契约文档
        if (path == "/sync/api")
        {
            // Port is read from the bound socket here, so the document shows the real port even
            // when 0 was requested.
            await WriteText(stream, "text/plain; charset=utf-8", SyncHub.ApiDoc(Port, Token));
            return;
        }

        // GET /devices — 已知的所有设备及其在线状态
        if (path == "/devices")
        {
            // One timestamp in Unix milliseconds for the whole list, so every device is judged
            // live against the same instant.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await WriteText(stream, "application/json; charset=utf-8",
                JsonSerializer.Serialize(SyncHub.DevicesNow().Select(d => new
                {
                    id = d.Id, name = d.Name, kind = d.Kind, platform = d.Platform, role = d.Role,
                    address = d.Address, seenAt = d.SeenAt, online = SyncHub.IsLive(d, now),
                    registered = d.Registered, synced = d.Synced, callback = d.Callback,
                })));
            return;
        }

        // ------------------------------------------------------------------

        if (path == "/" || path == "/index.html")
        {
            // The page is rebuilt per request with this clientId inside it, so its pings and state
            // polls identify the same device.
            await WriteText(stream, "text/html; charset=utf-8", BuildPage(clientId));
            return;
        }

        if (path == "/api/tracks")
        {
            var data = Library.Load();
            // Duration and position are whole seconds by integer division: 215999 ms becomes 215.
            // Cover and audio URLs are relative and already carry the token.
            var tracks = data.Tracks.Select(t => new
            {
                id = t.Fingerprint,
                title = t.Title,
                artist = t.Artist,
                album = t.Album,
                duration = t.DurationMs / 1000,
                position = t.PositionMs / 1000,
                cover = $"/cover/{t.Fingerprint}?t={Token}",
                audio = $"/media/{t.Fingerprint}?t={Token}",
            });
            await WriteText(stream, "application/json; charset=utf-8",
                JsonSerializer.Serialize(new { count = data.Tracks.Count, tracks }));
            return;
        }

        // 跨设备对齐：靠指纹认出"这就是同一首歌"
        if (path == "/manifest.json")
        {
            await WriteText(stream, "application/json; charset=utf-8", BuildManifest());
            return;
        }

        // Whatever follows the prefix is taken as the fingerprint; "/media/" alone gives an empty
        // one, which matches no track and gets 404.
        if (path.StartsWith("/media/", StringComparison.Ordinal))
        {
            await ServeMediaAsync(stream, path["/media/".Length..], lines, method == "HEAD");
            return;
        }

        if (path.StartsWith("/cover/", StringComparison.Ordinal))
        {
            await ServeCoverAsync(stream, path["/cover/".Length..]);
            return;
        }

        // Anything unmatched, including a POST to an unknown path, ends here.
        await WriteStatus(stream, 404, "not found");
    }

    /// <summary>设备主动报到：它自己的名字、种类、平台、角色。</summary>
    string HandleHello(string body, string remote, string agent)
    {
        try
        {
            // A blank body becomes "{}", so it reaches the "id required" reply rather than a parse
            // error; malformed JSON throws into the catch below.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var el = doc.RootElement;
            // "id" wins and "deviceId" is an alias; a number or other non-string value counts as
            // missing.
            var id = StrOf(el, "id") ?? StrOf(el, "deviceId");
            if (string.IsNullOrWhiteSpace(id))
                return JsonSerializer.Serialize(new { ok = false, message = "id 必填" });
            // An empty fallback is passed so that a rejected id comes back blank and is caught by
            // the next check.
            id = SyncHub.SafeId(id, "");
            if (string.IsNullOrWhiteSpace(id))
                return JsonSerializer.Serialize(new { ok = false, message = "id 只能用字母数字和 . _ -，且不超过 64 字" });

            var cb = StrOf(el, "callback");
            // 回调地址不是本地的就不登记
            if (cb is { Length: > 0 } && !SyncHub.IsLocalCallback(cb)) cb = null;
            // The address falls back to the socket's remote address when the body gives none;
            // registered marks this as a self-reported device, unlike page heartbeats.
            SyncHub.Report(
                id,
                name: StrOf(el, "name"),
                kind: StrOf(el, "kind"),
                platform: StrOf(el, "platform"),
                role: StrOf(el, "role"),
                address: StrOf(el, "address") ?? remote,
                callback: cb, registered: true, agent);
            return JsonSerializer.Serialize(new
            {
                ok = true,
                heartbeatSec = 10,       // 叫多勤
                offlineSec = SyncHub.LiveSeconds, // 多久不叫就算不在
                followable = cb is { Length: > 0 },
            });
        }
        catch (Exception ex)
        {
            // 静默回 ok=false 不好调试：把发来的 body（token 打码）落盘一份
            Program.Log($"[sync:hello] {ex.Message} body={body.Length} raw={RedactToken(Visualize(body))}");
            // Logged before replying; the reply passes the exception message back so the device
            // can see why it failed.
            return JsonSerializer.Serialize(new { ok = false, message = ex.Message });
        }
    }

    /// <summary>把 query 里的 token 参数值打码。</summary>
    internal static string RedactToken(string s)
        => System.Text.RegularExpressions.Regex.Replace(s, "([?&]t=)[0-9A-Za-z._~%-]+", m => m.Groups[1].Value + "**");

    /// <summary>把换行、引号、反斜杠转义成可见字符，调试用。</summary>
    static string Visualize(string raw) =>
        raw.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\"", "\\\"");

    /// <summary>
    /// Null when the key is absent or the value is not a JSON string: {"id":5} gives null for "id".
    /// </summary>
    static string? StrOf(JsonElement el, string key) =>
        el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Skips the request line and returns the trimmed value of the first header whose name matches
    /// without regard to case, so "user-agent:  Foo " gives "Foo". A line without a colon, or one
    /// starting with it, is skipped; no match gives "".
    /// </summary>
    static string HeaderOf(string[] lines, string name)
    {
        foreach (var line in lines.Skip(1))
        {
            var i = line.IndexOf(':');
            if (i > 0 && line[..i].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(i + 1)..].Trim();
        }
        return "";
    }

    /// <summary>
    /// "" when the socket is already gone or its endpoint is not IP.
    /// </summary>
    static string RemoteAddress(TcpClient client)
    {
        try { if (client.Client.RemoteEndPoint is IPEndPoint ep) return ep.Address.ToString(); }
        catch { }
        return "";
    }

    /// <summary>没传 id 的浏览器退而用地址+UA 的哈希。
    /// 用 SHA1 散列，不依赖运行时的 GetHashCode。</summary>
    static string AutoId(string remote, string agent)
    {
        var raw = remote + "|" + agent;
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        return "web-" + hash[..12];
    }

    /// <summary>读请求体。优先用头里的 Content-Length；没有再走 chunked。extra 是读头时多拿来的那一点 body 开端。</summary>
    async Task<string> ReadBodyAsync(NetworkStream stream, string head, byte[] extra)
    {
        // Stays 0 when the header is absent or its value does not parse.
        var length = 0;
        foreach (var line in head.Split("\r\n"))
        {
            // Only the first Content-Length line counts, and only when it is written with no space
            // before the colon.
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(line["Content-Length:".Length..].Trim(), out length);
                break;
            }
        }

        // Chunked decoding is tried only when no usable length was found and some
        // Transfer-Encoding header exists, whatever its value.
        if (length <= 0 && head.Contains("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase))
        {
            return await ReadChunkedAsync(stream, extra);
        }

        // No length, or one above 200000 bytes, returns "" without reading the body.
        if (length <= 0 || length > 200_000) return "";

        var buf = new byte[length];
        // Bytes already in extra are used first: length 120 with 80 extra bytes copies 80 and
        // reads the other 40 from the socket; extra beyond length is ignored.
        var filled = Math.Min(length, extra.Length);
        if (filled > 0) Buffer.BlockCopy(extra, 0, buf, 0, filled);

        // One 10-second limit for the whole body, also cut short by Dispose through the linked
        // token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            while (filled < length)
            {
                var n = await stream.ReadAsync(buf.AsMemory(filled, length - filled), cts.Token);
                // The peer closing early ends the loop and the partial body is decoded.
                if (n <= 0) break;
                filled += n;
            }
        }
        catch { /* 拿到多少用多少 */ }

        return Encoding.UTF8.GetString(buf, 0, filled);
    }

    /// <summary>chunked body：按 chunk 读到 0 长度为止，结果拼回一整块 UTF-8，供 JSON 解析。</summary>
    async Task<string> ReadChunkedAsync(NetworkStream stream, byte[] extra)
    {
        using var ms = new MemoryStream();
        // Byte queue shared by both local functions, seeded with the body bytes read along with
        // the head.
        var pending = new List<byte>(extra);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        var line = new StringBuilder();

        // Appends whatever one read returns; end of stream throws, which lands in the outer catch
        // and returns what was collected.
        async Task FillAsync()
        {
            var buf = new byte[4096];
            var n = await stream.ReadAsync(buf, cts.Token);
            for (var k = 0; k < n; k++) pending.Add(buf[k]);   // TcpClient 不带框，自己囤着
            if (n <= 0) throw new IOException("连接断了");
        }

        // Collects bytes up to the next '\n', refilling as needed, and drops a trailing '\r'.
        async Task<string> ReadLineAsync()
        {
            line.Clear();
            while (true)
            {
                if (pending.Count == 0) await FillAsync();
                var idx = pending.IndexOf((byte)'\n');
                if (idx >= 0)
                {
                    line.Append(Encoding.UTF8.GetString(pending.Take(idx).ToArray()));
                    pending.RemoveRange(0, idx + 1);
                    break;
                }
                line.Append(Encoding.UTF8.GetString(pending.ToArray()));
                pending.Clear();
            }
            return line.ToString().TrimEnd('\r');
        }

        try
        {
            while (ms.Length < 200_000)
            {
                var hex = await ReadLineAsync();
                // Chunk extensions after ';' are dropped: "1a;x=y" becomes "1a", which parses as
                // 26.
                var semi = hex.IndexOf(';');
                if (semi >= 0) hex = hex[..semi];
                // A size line that is not hex throws FormatException, ending the read with what
                // has been gathered.
                var len = Convert.ToInt32(hex.Trim(), 16);
                // The zero-size chunk ends the body; any trailer lines after it are not read.
                if (len <= 0) break;

                var remaining = len;
                while (remaining > 0)
                {
                    if (pending.Count == 0) await FillAsync();
                    var take = Math.Min(remaining, pending.Count);
                    for (var k = 0; k < take; k++) ms.WriteByte(pending[k]);
                    pending.RemoveRange(0, take);
                    remaining -= take;
                }

                // Consumes the CRLF that follows each chunk's data so the next size line starts
                // clean.
                await ReadLineAsync(); // 每块后面跟的 \r\n
            }
        }
        catch { /* 拿到多少用多少 */ }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>读到请求头结束（\r\n\r\n）为止，最多 64 KB。
    /// 多读下来的那一口可能带着请求体的开头，得一起返回，
    /// 不然 POST body 的头几个字节会丢，JSON 就被截断了。</summary>
    async Task<HeadRead> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        // CR LF CR LF, the blank line that ends the head.
        var marker = new byte[] { 13, 10, 13, 10 };

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(buffer, cts.Token);
                if (n <= 0) break;
                ms.Write(buffer, 0, n);
                // GetBuffer avoids a copy but may be longer than the data, so ms.Length bounds the
                // search. The whole buffer is searched each time, so a marker split across two
                // reads is still found.
                var data = ms.GetBuffer();
                var at = IndexOf(data, (int)ms.Length, marker);
                if (at >= 0)
                {
                    var head = Encoding.UTF8.GetString(data, 0, at);
                    // Bytes after the marker become Extra: with the marker at 300 and 350 bytes
                    // read, Extra holds the 46 bytes from 304 on.
                    var extra = ms.ToArray()[(at + 4)..];
                    return new HeadRead(head, extra);
                }
                // More than 64 KB without a blank line stops reading.
                if (ms.Length > 65536) break;
            }
        }
        catch (OperationCanceledException) { return new HeadRead(null, Array.Empty<byte>()); }

        // On end of stream or the size limit, whatever arrived is returned as the head with no
        // Extra; a timeout already returned null above.
        return new HeadRead(ms.Length > 0 ? Encoding.UTF8.GetString(ms.ToArray()) : null, Array.Empty<byte>());
    }

    /// <summary>请求头，以及读头时多拿来的那一截 body。</summary>
    sealed record HeadRead(string? Head, byte[] Extra);

    /// <summary>
    /// Plain left-to-right scan returning the first match's start, or -1; length limits it to the
    /// valid part of data.
    /// </summary>
    static int IndexOf(byte[] data, int length, byte[] needle)
    {
        for (var i = 0; i + needle.Length <= length; i++)
        {
            var ok = true;
            for (var n = 0; n < needle.Length; n++)
                if (data[i + n] != needle[n]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }

    /// <summary>
    /// Keys are compared ordinally and a repeated key keeps its last value ("t=a&amp;t=b" gives
    /// t=b). Pairs with no '=' or an empty name are skipped, "t=" gives an empty value, and '+' is
    /// not turned into a space.
    /// </summary>
    static Dictionary<string, string> ParseQuery(string raw)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            if (i <= 0) continue;
            dict[Uri.UnescapeDataString(pair[..i])] = Uri.UnescapeDataString(pair[(i + 1)..]);
        }
        return dict;
    }

    async Task ServeMediaAsync(NetworkStream stream, string fingerprint, string[] head, bool headOnly)
    {
        // The fingerprint must match exactly; a listed track whose file has gone also gets 404.
        var track = Library.Load().Tracks.FirstOrDefault(t => t.Fingerprint == fingerprint);
        if (track is null || !File.Exists(track.Path))
        {
            await WriteStatus(stream, 404, "no such track");
            return;
        }

        var info = new FileInfo(track.Path);
        // Defaults to the whole file, e.g. 0 to 999 for 1000 bytes.
        long start = 0, end = info.Length - 1;
        var ranged = false;

        // bytes=0-（整段）/ bytes=100-499（指定区间）/ bytes=-500（最后 N 字节）
        // 多段或看不懂的 Range 一律忽略，按整文件回
        var multi = false;
        // Every head line is checked; if several Range headers parse, the last one sets the range.
        foreach (var line in head)
        {
            if (!line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) continue;
            var raw = line[6..].Trim();
            if (raw.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) raw = raw[6..];
            if (raw.Contains(',')) { multi = true; break; }
            var dash = raw.IndexOf('-');
            if (dash < 0) { multi = true; break; }
            var left = raw[..dash].Trim();
            var right = raw[(dash + 1)..].Trim();
            // Suffix form: bytes=-300 on a 1000-byte file gives 700 to 999; a suffix larger than
            // the file starts at 0.
            if (left.Length == 0)
            {
                // 后缀形式：Range: bytes=-N 只要最后 N 字节
                if (!long.TryParse(right, out var suffix) || suffix <= 0) { multi = true; break; }
                start = Math.Max(0, info.Length - suffix);
                end = info.Length - 1;
                ranged = true;
            }
            else
            {
                // bytes=100-499 gives 100 to 499 (400 bytes); bytes=900- keeps end 999; an end of
                // 5000 is clamped to 999.
                if (!long.TryParse(left, out var s)) { multi = true; break; }
                start = Math.Max(0, s);
                ranged = true;
                if (right.Length > 0)
                {
                    if (!long.TryParse(right, out var e)) { multi = true; break; }
                    end = Math.Min(info.Length - 1, e);
                }
            }
        }
        // Any unparsable or multi-part range falls back to the whole file with 200.
        if (multi) { start = 0; end = info.Length - 1; ranged = false; }

        // bytes=1200- on a 1000-byte file leaves start above end and gets 416; a zero-length file
        // gives start 0 and end -1 and also answers 416.
        if (start > end)
        {
            await WriteStatus(stream, 416, "range not satisfiable");
            return;
        }

        var length = end - start + 1;
        var builder = new StringBuilder();
        // 206 and Content-Range only when a single range was accepted; otherwise 200 with the full
        // length.
        builder.Append(ranged ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
        builder.Append($"Content-Type: {MimeOf(track.Path)}\r\n");
        builder.Append("Accept-Ranges: bytes\r\n");
        builder.Append($"Content-Length: {length}\r\n");
        if (ranged) builder.Append($"Content-Range: bytes {start}-{end}/{info.Length}\r\n");
        builder.Append("Connection: close\r\n\r\n");
        var headBytes = Encoding.ASCII.GetBytes(builder.ToString());
        await stream.WriteAsync(headBytes);

        // HEAD gets the same headers, Content-Length included, but no body.
        if (headOnly) return;

        await using var file = new FileStream(track.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        file.Seek(start, SeekOrigin.Begin);

        var buf = new byte[64 * 1024];
        var remaining = length;
        while (remaining > 0)
        {
            // Copies in 64 KB pieces; the cast is within range because the value never exceeds the
            // buffer length.
            var toRead = (int)Math.Min(buf.Length, remaining);
            var n = await file.ReadAsync(buf.AsMemory(0, toRead));
            // A file that turns out shorter than expected stops the copy early.
            if (n <= 0) break;
            await stream.WriteAsync(buf.AsMemory(0, n));
            remaining -= n;
        }
    }

    async Task ServeCoverAsync(NetworkStream stream, string fingerprint)
    {
        var track = Library.Load().Tracks.FirstOrDefault(t => t.Fingerprint == fingerprint);
        // 手机上的图要小一点，别动不动就几 MB
        var source = track is null ? null : Covers.For(track) as BitmapSource;
        if (source is null) { await WriteStatus(stream, 404, "no cover"); return; }

        const int target = 88;
        // Fits the longer side into 88 px and never enlarges: 600x400 scales by 88/600 to about
        // 88x59. Max(1, …) keeps a zero-sized image from dividing by zero.
        var scale = Math.Min(1.0, (double)target / Math.Max(1, Math.Max(source.PixelWidth, source.PixelHeight)));
        BitmapSource image = scale < 1
            ? new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale))
            : source;

        // The whole JPEG is encoded in memory first so its Content-Length is known before sending.
        var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var memory = new MemoryStream();
        encoder.Save(memory);

        await WriteBytes(stream, "image/jpeg", memory.ToArray());
    }

    string BuildManifest()
    {
        var data = Library.Load();
        // Duration here is fractional seconds (215999 ms gives 215.999), unlike the whole seconds
        // in /api/tracks.
        var items = data.Tracks.Select(t => new
        {
            id = t.Fingerprint,
            title = t.Title,
            artist = t.Artist,
            album = t.Album,
            duration = t.DurationMs / 1000.0,
            url = $"/media/{t.Fingerprint}?t={Token}",
        });
        return JsonSerializer.Serialize(new
        {
            app = "elteren",
            version = 1,
            name = "游山·音乐",
            token = Token,
            tracks = items,
        });
    }

    /// <summary>没有打包的前端，一个页面就是全部的手机端。</summary>
    string BuildPage(string clientId)
    {
        // The library is loaded once per page; the list order is the order Library returns.
        var data = Library.Load();
        var html = new StringBuilder();
        html.Append("<!doctype html><meta charset=utf-8><meta name=viewport content=\"width=device-width,initial-scale=1\">");
        html.Append("<title>游山·音乐</title>");
        html.Append("<style>");
        html.Append("body{margin:0;background:#F6F3EC;color:#22302E;font:15px/1.6 -apple-system,'Noto Serif SC',serif}");
        html.Append("header{padding:28px 20px 10px}h1{margin:0;font-size:20px;font-weight:400;letter-spacing:.04em}");
        html.Append("p.sub{margin:6px 0 0;font-size:12px;color:#6A7370}");
        html.Append("ol{list-style:none;margin:0;padding:0 20px 40px}li{display:flex;gap:12px;align-items:center;padding:10px 0;border-bottom:1px solid rgba(34,48,46,.08)}");
        html.Append("li img{width:44px;height:44px;object-fit:cover;border-radius:4px;background:#E7E5DF}");
        html.Append("li .t{flex:1;min-width:0}li .n{white-space:nowrap;overflow:hidden;text-overflow:ellipsis}");
        html.Append("li .a{font-size:12px;color:#6A7370;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}");
        html.Append("label.follow{display:flex;gap:8px;align-items:center;margin:10px 0 0;font-size:13px;color:#4A5551}");
        html.Append("audio{width:100%;margin:14px 0 4px}");
        html.Append("</style>");
        html.Append("<header><h1>游山·音乐</h1><p class=sub>");
        html.Append(data.Tracks.Count).Append(" 首 · 同一个 Wi-Fi 下即可播放</p>");
        html.Append("<label class=follow><input type=checkbox id=follow>跟随本机播放（多台同播）</label>");
        html.Append("<audio controls preload=none></audio></header><ol>");
        foreach (var t in data.Tracks)
        {
            var fp = t.Fingerprint;
            // Each list item carries its own media URL with the token; title and artist are
            // HTML-escaped.
            html.Append("<li data-url=\"/media/").Append(fp).Append("?t=").Append(Token).Append("\">");
            html.Append("<img loading=lazy src=\"/cover/").Append(fp).Append("?t=").Append(Token).Append("\" alt=\"\">");
            html.Append("<div class=t><div class=n>").Append(Escape(t.Title)).Append("</div>");
            html.Append("<div class=a>").Append(Escape(t.Artist ?? "—")).Append("</div></div></li>");
        }
        html.Append("</ol><script>");
        html.Append("const a=document.querySelector('audio');");
        // Clicking an item swaps the single audio element's source and starts it.
        html.Append("document.querySelectorAll('li').forEach(li=>li.onclick=()=>{a.src=li.dataset.url;a.play();});");
        // 身份 + 心跳
        html.Append("const T='").Append(Token).Append("',ID='").Append(clientId).Append("';");
        // 客户端报自己是哪个种类的设备：手机用 UA 区分，平板/桌面用触屏点数区分。
        html.Append("function kd(){const u=navigator.userAgent.toLowerCase(),t=(navigator.maxTouchPoints||0)>1;");
        // iPad is tested before the generic rules; Android counts as a phone only with "mobile" in
        // the UA, and a Mac or PC with more than one touch point reports as a tablet.
        html.Append("if(/ipad/.test(u))return'tablet';if(/iphone|ipod/.test(u))return'phone';");
        html.Append("if(/android/.test(u))return /mobile/.test(u)?'phone':'tablet';");
        html.Append("if(/macintosh/.test(u))return t?'tablet':'desktop';");
        html.Append("if(/windows|linux|cros|mac/.test(u))return t?'tablet':'desktop';return'unknown';}");
        // 心跳走专门的 /sync/ping，不请求主页
        html.Append("const P='/sync/ping?t='+T+'&id='+ID+'&kind='+kd();");
        // One ping right away and another every 10 seconds, so a device shows up before its first
        // interval passes.
        html.Append("setInterval(()=>{try{fetch(P,{cache:'no-store'})}catch(e){}},10000);");
        html.Append("try{fetch(P,{cache:'no-store'})}catch(e){}");
        // 勾选后跟随电脑播放
        html.Append("const f=document.getElementById('follow');let fp='';");
        // Polls every 3 seconds and once when the box is ticked, but does nothing while it is
        // unticked.
        html.Append("async function sync(){if(!f.checked)return;");
        html.Append("try{const s=await(await fetch('/sync/state?t='+T+'&id='+ID,{cache:'no-store'})).json();");
        // Pausing and clearing fp means the next track the host reports is seen as new and loaded.
        html.Append("if(s.synced===false){a.pause();fp='';return;}");
        html.Append("if(!s.fingerprint){a.pause();fp='';return;}");
        // A new fingerprint loads that track and seeks to the reported position before matching
        // play or pause.
        html.Append("if(s.fingerprint!==fp){fp=s.fingerprint;a.dataset.fp=s.fingerprint;");
        html.Append("a.src='/media/'+s.fingerprint+'?t='+T;a.currentTime=Math.max(0,s.positionMs/1000);");
        html.Append("if(s.playing)await a.play().catch(()=>{});else a.pause();return;}");
        html.Append("if(!s.playing){a.pause();return;}");
        html.Append("if(a.paused)await a.play().catch(()=>{});");
        // Expected position is positionMs plus time since s.at: 60000 reported 2 s ago gives
        // 62000. It re-seeks only when more than 4000 ms off, so small drift does not cause
        // constant jumps.
        html.Append("const want=s.positionMs+(Date.now()-s.at);");
        html.Append("if(Math.abs(a.currentTime*1000-want)>4000)a.currentTime=Math.max(0,want/1000);}catch(e){}}");
        html.Append("f.onchange=()=>{if(f.checked)sync();};");
        html.Append("setInterval(sync,3000);");
        html.Append("</script>");
        return html.ToString();
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities added after it are not escaped a second time.
    /// </summary>
    static string Escape(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Chosen by lower-cased extension; anything unlisted is sent as application/octet-stream.
    /// </summary>
    static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".flac" => "audio/flac",
        ".m4a" or ".aac" => "audio/mp4",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        _ => "application/octet-stream",
    };

    static async Task WriteStatus(NetworkStream stream, int code, string text)
    {
        // Only the codes this class sends have reason phrases; any other code is labelled "Error".
        var reason = code switch { 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 416 => "Range Not Satisfiable", _ => "Error" };
        var body = Encoding.UTF8.GetBytes(text);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {code} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(body);
    }

    static async Task WriteText(NetworkStream stream, string type, string text) =>
        await WriteBytes(stream, type, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Every 200 written here carries no-store and Connection: close; media responses build their
    /// own head and carry no Cache-Control.
    /// </summary>
    static async Task WriteBytes(NetworkStream stream, string type, byte[] body)
    {
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(body);
    }

    /// <summary>
    /// Reads the stored token without creating one.
    /// </summary>
    public static string? TokenOrNull() => Library.GetSetting("lanToken");

    public static string EnsureToken()
    {
        var token = Library.GetSetting("lanToken");
        if (!string.IsNullOrEmpty(token)) return token;
        // 16 random bytes become 32 lowercase hex characters, stored so later calls and restarts
        // reuse the same token.
        token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Library.SetSetting("lanToken", token);
        return token;
    }
}
