/*
 * Two console self-tests start a LanServer on loopback and drive it over HTTP from a background
 * task, printing status codes and sampled results rather than asserting. RunPeerTest also shows a
 * hidden MainWindow, posts playback states to /sync and reads the window back through PeerProbe to
 * see whether it followed, moved on a newer post and ignored an older one. RunServeProbe runs
 * without a window and covers the page, API, media, cover, device registration (including
 * hand-written chunked requests over raw TCP), sync state and device listing. Both end by
 * disposing the server and calling Shutdown through the dispatcher.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace Elteren;

public partial class App : System.Windows.Application
{
    /// **【跟随同步手验】向本机 /sync 推送播放状态，看主窗口是否应声跟进**。
    private void RunPeerTest()
    {
        var token = LanServer.EnsureToken();
        // With port 0 the listening port is only known once the server has started, which is why
        // root is built from server.Port after Start.
        var server = new LanServer(port: 0, token);
        // The window is real so it can react to sync pushes, but it is not activated or shown in
        // the taskbar, and it is placed far off-screen so it stays out of sight.
        var win = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false };
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        win.Left = -20000; win.Top = -20000;
        // The window is shown before the server starts, so it already exists when the first /sync
        // post arrives.
        win.Show();
        server.Start();
        var root = $"http://127.0.0.1:{server.Port}";

        // Fire-and-forget: RunPeerTest returns at once so the dispatcher keeps running, and the
        // task itself ends the application in finally.
        _ = Task.Run(async () =>
        {
            try
            {
                var tracks = Library.Load().Tracks;
                if (tracks.Count == 0) { Console.WriteLine("[peer] 曲库空的，先用 --scan 灌一个副本"); return; }
                // A track longer than 30 s is preferred so that the 15 s position posted below
                // falls inside it; otherwise the first track is used.
                var pick = tracks.FirstOrDefault(t => t.DurationMs > 30000) ?? tracks[0];

                // The later posts edit this serialized text with string Replace, which relies on
                // the compact default output containing exactly "revision":424242 and
                // "positionMs":15000 with no spaces.
                var json = JsonSerializer.Serialize(new
                {
                    revision = 424242, fingerprint = pick.Fingerprint, title = pick.Title, artist = pick.Artist, album = pick.Album,
                    positionMs = 15000, durationMs = pick.DurationMs, playing = true, queueMode = "顺序",
                    updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                // The same body is posted first without and then with the token, so the two status
                // codes printed below can be compared.
                var denied = await http.PostAsync(root + "/sync", new StringContent(json, Encoding.UTF8, "application/json"));
                var ok = await http.PostAsync(root + "/sync?t=" + Uri.EscapeDataString(token), new StringContent(json, Encoding.UTF8, "application/json"));
                var body = await ok.Content.ReadAsStringAsync();
                // The window applies the pushed state asynchronously, so the probe waits 1.5 s
                // before reading it.
                await Task.Delay(1500);
                // PeerProbe reads window state, so it has to run on the UI thread. Its pos is
                // in seconds.
                var seen = win.Dispatcher.Invoke(() => win.PeerProbe());

                // GET /sync/state 不带令牌应被拒绝。
                using var bare = await http.GetAsync(root + "/sync/state");
                var bareBody = await bare.Content.ReadAsStringAsync();
                Console.WriteLine($"[peer-gate] 不带令牌问 {(int)bare.StatusCode} 正文含forbidden={bareBody.Contains("forbidden")}");

                Console.WriteLine($"[peer] 不带令牌={(int)denied.StatusCode} 带令牌={(int)ok.StatusCode} 回包={body} " +
                                  $"跟随中={SyncHub.IsFollowing}");
                // The expected range is 14 to 20 s: 15 s was posted with playing=true and about
                // 1.5 s has passed, so a reading of roughly 16.5 counts as a match.
                Console.WriteLine($"[peer] 落到这首歌={seen.fp == pick.Fingerprint} 位置对上={seen.pos >= 14 && !(seen.pos > 20)} " +
                                  $"细节=[{seen.label}] 期望={Trunc(pick.Title, 20)} @15s");

                // ---------- 重启续跟 / 陈旧报文不覆盖 ----------
                var revived = await http.PostAsync(root + "/sync?t=" + Uri.EscapeDataString(token),
                    new StringContent(json.Replace("\"revision\":424242", "\"revision\":3").Replace("\"positionMs\":15000", "\"positionMs\":40000"), Encoding.UTF8, "application/json"));
                await Task.Delay(1200);
                var revivedSeen = win.Dispatcher.Invoke(() => win.PeerProbe());
                Console.WriteLine($"[peer] 重启续跟={(int)revived.StatusCode} 挪到新位置={revivedSeen.pos >= 39 && !(revivedSeen.pos > 46)} " +
                                  $"细节=[{revivedSeen.label}]");

                // Revision 2 at 9 s follows revision 3; the check expects the position to stay at
                // or beyond 39 s, i.e. this older post must not pull the window back.
                var stale = await http.PostAsync(root + "/sync?t=" + Uri.EscapeDataString(token),
                    new StringContent(json.Replace("\"revision\":424242", "\"revision\":2").Replace("\"positionMs\":15000", "\"positionMs\":9000"), Encoding.UTF8, "application/json"));
                await Task.Delay(900);
                var notDragged = win.Dispatcher.Invoke(() => win.PeerProbe());
                var stopped = SyncHub.IsFollowing;
                Console.WriteLine($"[peer] 旧包={(int)stale.StatusCode} 没被拽回={notDragged.pos >= 39} " +
                                  $"本机不再往外广播={stopped}");
                // Returning inside try still runs finally, so the server is disposed and the app
                // shuts down on success too.
                return;
            }
            catch (Exception ex) { Console.Error.WriteLine("[peertest] 炸了：" + ex.Message); }
            finally
            {
                // Errors from Dispose are swallowed so that Shutdown below always runs.
                try { server.Dispose(); } catch { }
                // Shutdown must run on the UI thread, so it is marshalled through the
                // application's dispatcher.
                Dispatcher.Invoke(Shutdown);
            }
        });
    }

    /// 独立探针：只起 LanServer，把页面/API/媒体流/封面/同步接口的状态码和取样打到控制台，不启动 UI 流程。
    private void RunServeProbe(string[] args)
    {
        var token = LanServer.EnsureToken();
        var server = new LanServer(port: 0, token);
        server.Start();
        var root = $"http://127.0.0.1:{server.Port}";
        // The printed URL carries the token, so it can be opened by hand while the probe runs.
        Console.WriteLine("serve  = " + root + "/?t=" + token);
        Console.WriteLine("db     = " + Library.DbPath);
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                var page = await http.GetAsync(root + "/?t=" + token);
                var body = await page.Content.ReadAsStringAsync();
                Console.WriteLine($"[page] {(int)page.StatusCode} bytes={body.Length} list={body.Contains("<li data-url=")}");
                var api = await http.GetStringAsync(root + "/api/tracks?t=" + token);
                // Math.Min keeps the slice valid when the response is shorter than 90 characters.
                Console.WriteLine($"[api] bytes={api.Length} head={api[..Math.Min(90, api.Length)]}");
                var manifest = await http.GetStringAsync(root + "/manifest.json?t=" + token);
                Console.WriteLine($"[manifest] bytes={manifest.Length} app={manifest.Contains("\"app\":\"elteren\"")}");
                // First() throws on an empty library; the catch below prints it and finally still
                // shuts down.
                var first = Library.Load().Tracks.First();
                var media = await http.GetAsync($"{root}/media/{first.Fingerprint}?t={token}");
                Console.WriteLine($"[media] {(int)media.StatusCode} type={media.Content.Headers.ContentType} len={media.Content.Headers.ContentLength}");
                // Requests bytes 0–1023 (the first 1024 bytes) so the printed status, length and
                // Content-Range show whether partial content is served.
                using var rangeReq = new HttpRequestMessage(HttpMethod.Get, $"{root}/media/{first.Fingerprint}?t={token}") { Headers = { Range = new System.Net.Http.Headers.RangeHeaderValue(0, 1023) } };
                var ranged = await http.SendAsync(rangeReq);
                Console.WriteLine($"[range] {(int)ranged.StatusCode} len={ranged.Content.Headers.ContentLength} cr={ranged.Content.Headers.ContentRange}");
                var bad = await http.GetAsync(root + "/api/tracks?t=bad");
                Console.WriteLine($"[token] bad={(int)bad.StatusCode}");
                var cover = await http.GetAsync($"{root}/cover/{first.Fingerprint}?t={token}");
                Console.WriteLine($"[cover] {(int)cover.StatusCode} type={cover.Content.Headers.ContentType} len={cover.Content.Headers.ContentLength}");

                // A local state at 74 s is published first so that /sync/state and hello replies
                // have a current track to report.
                SyncHub.Publish(new SyncHub.SyncState(0, first.Fingerprint, first.Title, first.Artist, first.Album, 74000, first.DurationMs, true, "顺序", 0), force: false);
                var hello = new StringContent("{\"id\":\"kitchen-speaker\",\"name\":\"厨房音箱\",\"kind\":\"speaker\",\"platform\":\"esp32\"}", Encoding.UTF8, "application/json");
                var helloResp = await http.PostAsync(root + "/sync/hello?t=" + token, hello);
                var helloBody = await helloResp.Content.ReadAsStringAsync();
                Console.WriteLine($"[hello] {(int)helloResp.StatusCode} body={helloBody}");
                // A hello that carries a callback URL; the printed result shows whether the reply
                // still marks it followable.
                var evil = new StringContent("{\"id\":\"evil\",\"name\":\"坏人\",\"callback\":\"http://8.8.8.8/push\"}", Encoding.UTF8, "application/json");
                var evilResp = await http.PostAsync(root + "/sync/hello?t=" + token, evil);
                var evilBody = await evilResp.Content.ReadAsStringAsync();
                Console.WriteLine($"[callback-guard] {(int)evilResp.StatusCode} accepted={evilBody.Contains("\"followable\":true")}");

                var chunkedHello = "{\"id\":\"esp32-01\",\"name\":\"客厅小音箱\",\"kind\":\"speaker\",\"platform\":\"esp-idf\"}";
                // The chunk size is a UTF-8 byte count, not a character count: each of the five
                // CJK characters in the name takes 3 bytes, so string Length would undercount.
                var chunkedLen = Encoding.UTF8.GetByteCount(chunkedHello);
                // Chunked framing: hex size, CRLF, data, CRLF, then a zero-size chunk and a blank
                // line to end the body; a 100-byte payload gives the size line "64".
                var chunkedBody = $"{chunkedLen:x}\r\n{chunkedHello}\r\n0\r\n\r\n";
                // The request is written by hand with Transfer-Encoding: chunked and no
                // Content-Length, to exercise the server's chunked body parsing directly.
                var head = $"POST /sync/hello?t={token} HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n";
                using (var raw = new TcpClient("127.0.0.1", server.Port))
                {
                    using var stream = raw.GetStream();
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(head + chunkedBody));
                    var buf = new byte[512];
                    // A single read of up to 512 bytes; only the status line, the text before the
                    // first CRLF, is kept.
                    var got = await stream.ReadAsync(buf);
                    string resp = Encoding.ASCII.GetString(buf, 0, got).Split("\r\n")[0];
                    var devices = await http.GetStringAsync(root + "/devices?t=" + token);
                    Console.WriteLine("[chunked] resp=" + resp + $" listed={devices.Contains("esp32-01")}");
                }
                var chunkedHello2 = "{\"id\":\"esp32-02\",\"name\":\"卧室小音箱\",\"kind\":\"speaker\",\"platform\":\"esp-idf\"}";
                using (var raw = new TcpClient("127.0.0.1", server.Port))
                {
                    using var stream = raw.GetStream();
                    // Headers and body are sent as separate writes 120 ms apart, so the server
                    // must wait for a body that arrives after the headers.
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(head));
                    await Task.Delay(120);
                    await stream.WriteAsync(Encoding.UTF8.GetBytes($"{Encoding.UTF8.GetByteCount(chunkedHello2):x}\r\n{chunkedHello2}\r\n0\r\n\r\n"));
                    var buf = new byte[512];
                    var got = await stream.ReadAsync(buf);
                    string resp = Encoding.ASCII.GetString(buf, 0, got).Split("\r\n")[0];
                    var devices = await http.GetStringAsync(root + "/devices?t=" + token);
                    Console.WriteLine("[chunked-split] resp=" + resp + $" listed={devices.Contains("esp32-02")} nameOk={devices.Contains("\u5367\u5ba4") || devices.Contains("\\u5367\\u5ba4", StringComparison.OrdinalIgnoreCase)}");
                }
                var chunkedHello3 = "{\"id\":\"esp32-03\",\"name\":\"书房小音箱\",\"kind\":\"speaker\",\"platform\":\"esp-idf\"}";
                using (var raw = new TcpClient("127.0.0.1", server.Port))
                {
                    using var stream = raw.GetStream();
                    // The size line carries a chunk extension ";ext=1", which the parser must skip
                    // while still reading the hex size.
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(head + $"{Encoding.UTF8.GetByteCount(chunkedHello3):x};ext=1\r\n{chunkedHello3}\r\n0\r\n\r\n"));
                    var buf = new byte[512];
                    var got = await stream.ReadAsync(buf);
                    string resp = Encoding.ASCII.GetString(buf, 0, got).Split("\r\n")[0];
                    var devices = await http.GetStringAsync(root + "/devices?t=" + token);
                    Console.WriteLine("[chunked-ext] resp=" + resp + $" listed={devices.Contains("esp32-03")}");
                }
                var syncState = await http.GetStringAsync(root + "/sync/state?t=" + token);
                Console.WriteLine("[state] " + syncState[..Math.Min(220, syncState.Length)]);

                // **本地跟随**：别的设备往 /sync 推来新状态，本机应该跟过去，本机自己的发布不应再覆盖。
                string? followed = null;
                // The handler records the fingerprint of any state the hub tells the app to
                // follow, so the push below can be checked.
                SyncHub.FollowPush += s => followed = s.Fingerprint;
                // The reference is kept so that an unchanged Current after the forced local
                // publish can be detected with ReferenceEquals.
                var ownBefore = SyncHub.Current;
                using (var push = new StringContent("{\"revision\":777001,\"fingerprint\":\"fp-peer\",\"positionMs\":9000,\"playing\":true}", Encoding.UTF8, "application/json"))
                {
                    var pushResp = await http.PostAsync(root + "/sync?t=" + token, push);
                    var pushBody = await pushResp.Content.ReadAsStringAsync();
                    // A forced local publish right after the peer push; the check expects it not
                    // to replace Current while the hub is following.
                    SyncHub.Publish(new SyncHub.SyncState(0, "fp-own", "本机歌", "本机", null, 0, 0, true, "顺序", 0), force: true);
                    var pushLine = $"[peer-push] {(int)pushResp.StatusCode} body={pushBody} fp={followed} " +
                                   $"following={SyncHub.IsFollowing} ownPublishSuppressed={ReferenceEquals(SyncHub.Current, ownBefore)} ";
                    var denied = await http.PostAsync(root + "/sync", new StringContent("{}"));
                    Console.WriteLine(pushLine + $"noToken={denied.StatusCode}");
                }

                // A device is registered straight through the hub and marked unsynced, so its
                // /sync/state reply can be compared with that of an id with no such flag.
                SyncHub.Report("mute-01", "静音音箱", "speaker", "esp32", "player", "127.0.0.1", null, true);
                SyncHub.SetSynced("mute-01", false);
                var deviceState = await http.GetStringAsync(root + "/sync/state?t=" + token + "&id=mute-01");
                var other = await http.GetStringAsync(root + "/sync/state?t=" + token + "&id=watch-01");
                Console.WriteLine($"[synced-gate] mutedFalse={deviceState.Contains("\"synced\":false")} " +
                                  $"otherTrue={other.Contains("\"synced\":true")}");
                // Removing the device keeps it out of the device listing printed below.
                SyncHub.Forget("mute-01");

                // **网页也能发现 / 登记**：手机浏览器打开链接即被归进 phone 设备，/sync/ping 过的设备也要出现在列表里。
                using (var phone = new HttpRequestMessage(HttpMethod.Get, root + "/?t=" + token))
                {
                    // A mobile browser User-Agent, so the page visit is expected to be listed as a
                    // phone device.
                    phone.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 Mobile/15E148");
                    var v = await http.SendAsync(phone);
                    Console.WriteLine($"[phone-page] {(int)v.StatusCode} bytes={(await v.Content.ReadAsStringAsync()).Length}");
                    // The ping registers watch-01, which the listing below is expected to include.
                    await http.GetStringAsync(root + "/sync/ping?t=" + token + "&id=watch-01");
                    using var dev = JsonDocument.Parse(await http.GetStringAsync(root + "/devices?t=" + token));
                    // Each device is reduced to
                    // "id:kind/registered-or-discovered/online-or-offline" so the checks below can
                    // match on prefixes and substrings.
                    var deviceLines = dev.RootElement.EnumerateArray().Select(e => $"{e.GetProperty("id").GetString()}:{e.GetProperty("kind").GetString()}/{(e.GetProperty("registered").GetBoolean() ? "注册" : "发现")}/{(e.GetProperty("online").GetBoolean() ? "在线" : "离线")}").ToList();
                    Console.WriteLine($"[devices] n={deviceLines.Count} {string.Join(" ", deviceLines)}");
                    Console.WriteLine($"[devices] speaker={deviceLines.Any(x => x.StartsWith("kitchen-speaker:speaker"))} " +
                                      $"phone={deviceLines.Any(x => x.Contains(":phone"))} ping={deviceLines.Any(x => x.StartsWith("watch-01"))}");

                    var syncApi = await http.GetStringAsync(root + "/sync/api?t=" + token);
                    Console.WriteLine($"[api-doc] bytes={syncApi.Length} hello={syncApi.Contains("/sync/hello")} " +
                                      $"state={syncApi.Contains("/sync/state")} ping={syncApi.Contains("/sync/ping")}");
                    var bareState = await http.GetAsync(root + "/sync/state");
                    var badState = await http.GetAsync(root + "/devices?t=bad");
                    // The missing-token case prints a numeric code while the bad-token case prints
                    // the status name.
                    Console.WriteLine($"[sync-auth] no-token={(int)bareState.StatusCode} bad={badState.StatusCode}");
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally { try { server.Dispose(); } catch { } await Task.Delay(120); Dispatcher.Invoke(Shutdown); }
        });
    }
}
