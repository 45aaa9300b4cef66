using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Elteren.Tests;

/// <summary>
/// LAN sharing (LanServer), device sync (SyncHub), updates (Update) and the single-instance lock, as the program
/// joins them. Every server and device binds 127.0.0.1; SyncHub.ScanAsync (a subnet sweep) is never called.
/// </summary>
[Collection("Library")]
public class LanTests
{
    /// <summary>
    /// One client for all tests; 10 s caps a wait on a server that never answers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>A fresh library holding one scanned 2 s WAV, and its LAN token.</summary>
    private static (string token, Track track, long size) Share()
    {
        var dir = Repo.TempDir();
        Environment.SetEnvironmentVariable("ELTEREN_LIBRARY", Path.Combine(dir, "library.db"));
        // Resets Schema's run-once state so the new library file gets set up.
        typeof(Schema).GetField("_state", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
        var music = Directory.CreateDirectory(Path.Combine(dir, "歌")).FullName;
        const int n = 32000;   // 2 s of 8 kHz 16-bit mono silence
        using (var w = new BinaryWriter(File.Create(Path.Combine(music, "晚风.wav"))))
        {
            // RIFF size is the file length minus 8: 36 header bytes after it plus n data bytes.
            w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            // Byte rate 16000 = 8000 Hz × 2 bytes; 32000 / 16000 = 2 s.
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n); w.Write(new byte[n]);
        }
        Scanner.Scan(music);
        // Whole file size: 44 header bytes + 32000 = 32044.
        return (LanServer.EnsureToken(), Library.Load().Tracks.Single(), 44 + n);
    }

    private static LanServer Serve(string token, out string root)
    {
        // Port 0 lets the system pick a free port, read back from server.Port.
        var server = new LanServer(0, token);
        server.Start();
        root = $"http://127.0.0.1:{server.Port}";
        return server;
    }

    private static Task<HttpResponseMessage> Post(string url, string json) =>
        Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task SharesLibraryAndAnotherPlayerImportsItsManifest()
    {
        var (token, t, size) = Share();
        using var server = Serve(token, out var root);
        Assert.Contains("<li data-url=\"/media/" + t.Fingerprint, await Http.GetStringAsync($"{root}/?t={token}"));
        Assert.Contains("<li data-url=", await Http.GetStringAsync($"{root}/index.html?t={token}"));
        using var api = JsonDocument.Parse(await Http.GetStringAsync($"{root}/api/tracks?t={token}"));
        // The API gives seconds; the imported track below holds milliseconds (2000).
        Assert.Equal(2, api.RootElement.GetProperty("tracks")[0].GetProperty("duration").GetInt32());
        Assert.Contains("\"app\":\"elteren\"", await Http.GetStringAsync($"{root}/manifest.json?t={token}"));
        // A missing or wrong token is refused, media included.
        foreach (var url in new[] { $"{root}/manifest.json", $"{root}/manifest.json?t=bad", $"{root}/media/{t.Fingerprint}" })
            Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(url)).StatusCode);

        var media = $"{root}/media/{t.Fingerprint}?t={token}";
        // Range 10-19 is inclusive: 10 bytes.
        using var part = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, media) { Headers = { Range = new RangeHeaderValue(10, 19) } });
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal($"bytes 10-19/{size}", part.Content.Headers.ContentRange!.ToString());
        Assert.Equal(10, (await part.Content.ReadAsByteArrayAsync()).Length);
        // A range starting at the file's length lies past the last byte, so it gets 416.
        using var past = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, media) { Headers = { Range = new RangeHeaderValue(size, null) } });
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, past.StatusCode);

        var r = await RemoteSource.ImportAsync($"{root}/?t={token}");   // the address the 投送 page shows, pasted as-is
        Assert.True(r.Ok, r.Error);
        var remote = Library.Load().Tracks.Single(x => x.Path.StartsWith("http://127.0.0.1"));
        Assert.Equal((t.Title, 2000), (remote.Title, remote.DurationMs));
        Assert.Equal(size, (await Http.GetByteArrayAsync(remote.Path)).Length);
    }

    [Fact]
    public async Task DeviceHelloPingStateAndPublishReachesItsCallback()
    {
        var (token, t, _) = Share();
        using var server = Serve(token, out var root);
        // Stands in for the device: the callback POST from Publish lands here.
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        var cb = $"http://127.0.0.1:{((IPEndPoint)device.LocalEndpoint).Port}/sync";
        var hello = await Post($"{root}/sync/hello?t={token}", $"{{\"id\":\"spk-1\",\"name\":\"厨房音箱\",\"kind\":\"speaker\",\"callback\":\"{cb}\"}}");
        Assert.Contains("\"followable\":true", await hello.Content.ReadAsStringAsync());
        Assert.Contains("\"ok\":true", await Http.GetStringAsync($"{root}/sync/ping?t={token}&id=spk-1"));
        using (var list = JsonDocument.Parse(await Http.GetStringAsync($"{root}/devices?t={token}")))
        {
            var d = list.RootElement.EnumerateArray().Single(e => e.GetProperty("id").GetString() == "spk-1");
            Assert.True(d.GetProperty("online").GetBoolean() && d.GetProperty("registered").GetBoolean());
        }

        while (SyncHub.IsFollowing) await Task.Delay(200);   // a follow push from another test silences Publish for 8 s
        SyncHub.Publish(new SyncHub.SyncState(0, t.Fingerprint, t.Title, null, null, 1000, t.DurationMs, true, "顺序", 0), force: true);
        using var client = await device.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var stream = client.GetStream();
        var buf = new byte[16384];
        var got = "";
        while (!got.EndsWith('}') && await stream.ReadAsync(buf) is > 0 and var n) got += Encoding.UTF8.GetString(buf, 0, n);
        // A 200 reply lets the sender's request complete.
        await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        device.Stop();
        Assert.StartsWith($"POST /sync?t={token} ", got);
        Assert.Contains($"\"fingerprint\":\"{t.Fingerprint}\"", got);
        Assert.Contains($"\"revision\":{SyncHub.Current.Revision}", await Http.GetStringAsync($"{root}/sync/state?t={token}&id=spk-1"));
    }

    [Fact]
    public async Task FollowPushIsTakenOncePerRevisionAndOldOnesAreDropped()
    {
        var (token, _, _) = Share();
        using var server = Serve(token, out var root);
        var seen = new List<long>();
        Action<SyncHub.PeerState> take = p => seen.Add(p.Revision);
        SyncHub.FollowPush += take;
        var rev = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();   // above any revision pushed before
        // the same revision twice, an older one, then one so far back that the sender must have restarted
        foreach (var r in new[] { rev, rev, rev - 1, rev - 600 })
            Assert.Contains("\"following\":true", await (await Post($"{root}/sync?t={token}", $"{{\"revision\":{r},\"fingerprint\":\"fp-peer\"}}")).Content.ReadAsStringAsync());
        SyncHub.FollowPush -= take;
        // The repeat and the one-older push are dropped; the far-back one is taken as coming from
        // a restarted sender.
        Assert.Equal(new[] { rev, rev - 600 }, seen);
        Assert.True(SyncHub.IsFollowing);
    }

    [Fact]
    public void DeviceListSurvivesRestartThroughSetting()
    {
        Share();
        SyncHub.Report("kitchen", "厨房音箱", "speaker", "esp32", "player", "127.0.0.1", null, true);
        // Synced false must come back from the stored setting, not from the in-memory table.
        SyncHub.SetSynced("kitchen", false);
        // a restart: SyncHub's process-wide table is empty and not yet loaded
        typeof(SyncHub).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        ((System.Collections.IDictionary)typeof(SyncHub).GetField("Devices", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        var d = SyncHub.DevicesNow().Single(x => x.Id == "kitchen");
        Assert.Equal(("厨房音箱", "speaker", true, false), (d.Name, d.Kind, d.Registered, d.Synced));
    }

    [Fact]
    public async Task UpdateFromFileAndHttpChannelRefusesBadOrMissingHashAndStagesGoodOne()
    {
        Share();
        var dir = Repo.TempDir();
        Environment.SetEnvironmentVariable("ELTEREN_DATA_DIR", Path.Combine(dir, "data"));
        var zip = Path.Combine(dir, "pkg.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("mark.txt").Open())) w.Write("v-new");
        string Manifest(string sha) => $"{{\"version\":\"99.0.1\",\"package\":{{\"url\":\"pkg.zip\",\"sha256\":\"{sha}\",\"size\":{new FileInfo(zip).Length}}}}}";
        File.WriteAllText(Path.Combine(dir, "update.json"), Manifest(Update.Sha256(zip)));
        // 64 zeros: well-formed, but never the package's hash.
        File.WriteAllText(Path.Combine(dir, "bad.json"), Manifest(new string('0', 64)));
        File.WriteAllText(Path.Combine(dir, "nohash.json"), "{\"version\":\"99.0.1\",\"package\":{\"url\":\"pkg.zip\"}}");

        // HttpListener needs a fixed port, so one is borrowed from a TcpListener and freed just
        // before web.Start.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var web = new HttpListener { Prefixes = { $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/" } };
        probe.Stop();
        web.Start();
        _ = Task.Run(async () =>
        {
            while (web.IsListening)
            {
                // Once web.Stop runs, GetContextAsync throws and IsListening ends the loop.
                try
                {
                    var c = await web.GetContextAsync();
                    // Serves any file in dir by its URL path.
                    await c.Response.OutputStream.WriteAsync(File.ReadAllBytes(Path.Combine(dir, c.Request.Url!.AbsolutePath.TrimStart('/'))));
                    c.Response.Close();
                }
                catch { }
            }
        });
        try
        {
            // A folder channel (with a trailing separator) and an HTTP one; the manifest name is
            // appended to each.
            foreach (var channel in new[] { dir + Path.DirectorySeparatorChar, web.Prefixes.Single() })
            {
                Library.SetSetting("updateChannel", channel + "bad.json");
                var (bad, _) = await Update.FetchAsync();
                Assert.True(bad != null && Update.IsNewer(bad.Version), channel);
                Assert.Contains("校验码", await Update.DownloadPackageAsync(bad!));
                // A refused package leaves nothing pending.
                Assert.False(Update.HasPending());
                Library.SetSetting("updateChannel", channel + "nohash.json");
                Assert.Contains("校验码", await Update.DownloadPackageAsync((await Update.FetchAsync()).info!));
                Assert.False(Update.HasPending());

                Library.SetSetting("updateChannel", channel + "update.json");
                // The progress callback is ignored; the returned text is the assertion message.
                var staged = await Update.DownloadPackageAsync((await Update.FetchAsync()).info!, _ => { });
                Assert.True(Update.HasPending(), staged);
                Assert.Equal("v-new", File.ReadAllText(Path.Combine(Update.PayloadDir, "mark.txt")));
                // Removing the pending marker lets the next channel start with nothing staged.
                File.Delete(Update.PendingFile);
            }
        }
        finally { web.Stop(); Environment.SetEnvironmentVariable("ELTEREN_DATA_DIR", null); }
    }

    [Fact]
    public void SingleInstanceFirstProcessHoldsSecondIsRefused()
    {
        // This test process keeps the lock for the rest of its run.
        Assert.True(SingleInstance.TryAcquire());
        // the second process: a one-file dotnet program that loads this build's Elteren.dll and asks the same
        var child = Path.Combine(Repo.TempDir(), "second.cs");
        // File-based dotnet programs default to native AOT, under which Assembly.LoadFrom does not
        // work.
        File.WriteAllText(child, "#:property PublishAot=false\n" +
            "var t = System.Reflection.Assembly.LoadFrom(args[0]).GetType(\"Elteren.SingleInstance\")!;\n" +
            "System.Console.WriteLine(\"acquired=\" + t.GetMethod(\"TryAcquire\")!.Invoke(null, null));\n");
        // The child gets this build's Elteren.dll path, so both processes ask for the same lock.
        var (code, output) = Repo.Run("dotnet", new[] { "run", child, "--", typeof(SingleInstance).Assembly.Location });
        Assert.True(code == 0, output);
        Assert.Contains("acquired=False", output);
    }
}
