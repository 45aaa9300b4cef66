/*
 * Runs remote-folder stores end to end against server processes on loopback ports, each test using
 * a fresh temporary library named by the ELTEREN_LIBRARY variable. The constructor builds a small
 * tree with two audio files, one in a subfolder, plus a text file, so pulls and scans expect two
 * tracks. Serve picks a free port, starts a server, drains its output and polls until a TCP
 * connect succeeds. Dispose kills every started server and deletes the tree. AddPullScan is the
 * shared parse, list, save, pull, pull-again and scan path used by the SFTP, WebDAV, HTTP and FTP
 * tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Elteren.Tests;

/// <summary>Remote folders against real servers on 127.0.0.1 (rclone, nginx, pyftpdlib), and remote manifests.</summary>
[Collection("Library")]
public sealed class RemoteTests : IDisposable
{
    /// <summary>
    /// Served as each server's root, and also holds the library database, configs and keys.
    /// </summary>
    readonly string _dir = Repo.TempDir();
    readonly string _music;
    /// <summary>
    /// Every process started by Serve, kept so Dispose can stop them even when a test fails midway.
    /// </summary>
    readonly List<Process> _servers = new();

    public RemoteTests()
    {
        Environment.SetEnvironmentVariable("ELTEREN_LIBRARY", Path.Combine(_dir, "library.db"));
        // GetField returns null if the field is not found, so SetValue would then throw in the
        // constructor of every test here.
        typeof(Schema).GetField("_state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, 0);   // Ensure runs once per process: again for this new library
        _music = Path.Combine(_dir, "音乐");   // served from _dir, so the remote root is /音乐
        Directory.CreateDirectory(Path.Combine(_music, "专辑 #A"));   // '#' in names must survive URLs
        File.WriteAllBytes(Path.Combine(_music, "01.mp3"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(_music, "专辑 #A", "02 #2.flac"), new byte[2000]);
        // The scan expects two added tracks, so this text file is not counted as a track.
        File.WriteAllText(Path.Combine(_music, "notes.txt"), "not audio");
    }

    public void Dispose()
    {
        // Kill(true) stops the whole process tree; errors are swallowed so one already exited
        // server does not stop cleanup of the rest.
        foreach (var p in _servers) { try { p.Kill(true); p.WaitForExit(5000); } catch { } p.Dispose(); }
        // Cleared so code run after this test does not point at the deleted library.
        Environment.SetEnvironmentVariable("ELTEREN_LIBRARY", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>Starts a server on a free loopback port ("{port}" in args) and waits until it accepts.</summary>
    int Serve(string file, params string[] args)
    {
        // Binding port 0 lets the OS choose a free port, which is read and then released so the
        // server can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a.Replace("{port}", port.ToString()));
        var p = Process.Start(psi)!;
        _servers.Add(p);
        // Reading both redirected streams with no-op handlers keeps the pipes drained, so a chatty
        // server does not block on a full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Up to 150 tries 100 ms apart, about 15 seconds; a server that has exited fails the
        // assert at once instead of waiting.
        for (int i = 0; i < 150; i++)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return port; }
            catch (SocketException) { Assert.False(p.HasExited, file + " exited"); Thread.Sleep(100); }
        }
        throw new TimeoutException(file);
    }

    /// <summary>
    /// Passing --config makes rclone use a file inside the temp directory.
    /// </summary>
    int Rclone(string proto, params string[] extra) =>
        Serve("rclone", new[] { "serve", proto, _dir, "--addr", "127.0.0.1:{port}", "--config", Path.Combine(_dir, "rclone.conf") }.Concat(extra).ToArray());

    /// <summary>What the remote-folder page does: add (parse, list, save), pull into the mirror, scan into the library.</summary>
    static void AddPullScan(string addr, string user, string secret)
    {
        var s = RemoteStore.Parse(addr, user, secret, out var why)!;
        // Parse returns null with its reason in why, which becomes the failure message.
        Assert.True(s != null, why);
        Assert.Equal(2, s.List().Count);
        RemoteStore.SaveOne(s);
        var src = Scanner.SourceFor(s.MirrorDir);
        // A first pull gives (2, 2) and a repeat gives (0, 2), so only the first number drops once
        // the mirror is current.
        Assert.Equal((2, 2), s.Pull(false, src, default));
        Assert.Equal(1000, new FileInfo(Path.Combine(s.MirrorDir, "01.mp3")).Length);
        Assert.Equal((0, 2), s.Pull(false, src, default));   // incremental: nothing new
        Assert.Equal(s.MirrorDir, RemoteStore.Load().Single().ScannedRoot);
        Assert.Equal(2, Scanner.AddSource(src.Root, new Progress<ScanProgress>()).AddedTracks);
        var source = Library.Sources().Single();
        // A pulled store appears as a "mirror" source under its label, unlike the "local" source
        // of a shared folder.
        Assert.Equal(("mirror", s.Label), (source.Kind, source.Label));
        Assert.Equal(2, Library.FolderSummaries().Where(g => g.RootLabel == s.Label).Sum(g => g.TrackCount));
    }

    [Fact]
    public void SftpWithPassword()
    {
        int port = Rclone("sftp", "--user", "u", "--pass", "pw");
        AddPullScan($"sftp://127.0.0.1:{port}/音乐", "u", "pw");
    }

    [Fact]
    public void SftpWithKey()
    {
        var key = Path.Combine(_dir, "id_ed25519");
        // -N "" gives the key an empty passphrase, so the key file alone is enough to log in.
        Repo.Run("ssh-keygen", new[] { "-t", "ed25519", "-N", "", "-q", "-f", key });
        int port = Rclone("sftp", "--authorized-keys", key + ".pub");
        // For key login the user is in the URL, the user argument is empty, and the secret is
        // "key:" plus the private key path.
        AddPullScan($"sftp://u@127.0.0.1:{port}/音乐", "", "key:" + key);
    }

    [Fact]
    public void WebDavPropfind()
    {
        int port = Rclone("webdav", "--user", "u", "--pass", "pw");
        AddPullScan($"webdav://127.0.0.1:{port}/音乐/", "u", "pw");
    }

    [Fact]
    public void HtmlIndexFallback()
    {
        var conf = Path.Combine(_dir, "nginx.conf");
        // Points every nginx temp path at _dir, e.g. "proxy_temp_path /tmp/elteren-test-1a2b3c4d;
        // ".
        var temp = string.Concat(new[] { "client_body", "proxy", "fastcgi", "uwsgi", "scgi" }.Select(t => $"{t}_temp_path {_dir}; "));
        // Doubled braces yield literal braces; PORT stays a placeholder because the port is only
        // known inside Serve.
        File.WriteAllText(conf + ".in", $"daemon off; master_process off; pid {_dir}/nginx.pid; error_log stderr; events {{}} "
            + $"http {{ access_log off; {temp}server {{ listen 127.0.0.1:PORT; root {_dir}; autoindex on; }} }}");
        // "{{port}}" yields a literal "{port}" for Serve to fill in, which sed then writes over
        // PORT; exec makes nginx the started process, so Dispose kills nginx itself.
        int port = Serve("/bin/sh", "-c", $"sed s/PORT/{{port}}/ {conf}.in > {conf} && exec nginx -e stderr -p {_dir} -c {conf}");
        AddPullScan($"http://127.0.0.1:{port}/音乐/", "", "");
        // An Apache-style listing writes sizes with a decimal point.
        Directory.CreateDirectory(Path.Combine(_dir, "apache"));
        File.WriteAllText(Path.Combine(_dir, "apache", "index.html"), "<a href=\"03.mp3\">03.mp3</a> 05-Jan-2024 10:30  1.5K");
        // nginx serves the folder's index.html, and "1.5K" is read as 1.5 × 1024 = 1536 bytes.
        Assert.Equal(1536, RemoteStore.Parse($"http://127.0.0.1:{port}/apache/", "", "", out _)!.List().Single().Size);
    }

    [Fact]
    public void Ftp()
    {
        int port = Serve("/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "{port}", "-d", _dir, "-u", "u", "-P", "pw");
        AddPullScan($"ftp://127.0.0.1:{port}/音乐/", "u", "pw");
    }

    [Fact]
    public void SharedFolderIsScannedInPlace()
    {
        var url = _music + Path.DirectorySeparatorChar;   // Parse takes \\nas\share or D:\ only, which Linux has not
        // Built directly instead of through Parse, with its Id from IdFor.
        var s = new RemoteStore { Kind = StoreKind.Direct, Url = url, Label = "共享", Id = RemoteStore.IdFor(StoreKind.Direct, url) };
        RemoteStore.SaveOne(s);
        // A direct store gives -1 as its first number and, as the next line checks, makes no
        // mirror directory.
        Assert.Equal((-1, 2), s.Pull(false, new SourceDescriptor(s.ScannedRoot, s.ScannedRoot), default));
        Assert.False(Directory.Exists(s.MirrorDir));
        Assert.Equal(2, Scanner.AddSource(s.ScannedRoot, new Progress<ScanProgress>()).AddedTracks);
        Assert.Equal(("local", "共享"), Library.Sources().Select(x => (x.Kind, x.Label)).Single());
    }

    [Fact]
    public void StoreListIsSavedEncryptedAndLegacyPlainTextLoads()
    {
        Assert.True(RemoteStore.Save(new[] { RemoteStore.Parse("ftp://127.0.0.1/music", "guest", "pw", out _)! }));
        var raw = Library.GetSetting("remoteStores")!;
        Assert.True(Vault.IsEncrypted(raw));
        Assert.DoesNotContain("guest", raw);
        // Neither the user name nor the Secret field name may appear in the stored text.
        Assert.DoesNotContain("Secret", raw);
        Assert.Equal(("guest", "pw", StoreKind.Ftp), RemoteStore.Load().Select(s => (s.User, s.Secret, s.Kind)).Single());

        // A plain JSON array as older settings held it; Kind 3 loads as Ftp.
        Library.SetSetting("remoteStores", "[{\"Id\":\"legacy-1\",\"Label\":\"老库\",\"Url\":\"ftp://10.0.0.9/music\",\"Kind\":3,\"User\":\"u\",\"Secret\":\"p\",\"ScannedRoot\":null}]");
        Assert.Equal(("p", StoreKind.Ftp), RemoteStore.Load().Select(s => (s.Secret, s.Kind)).Single());
        // Loading the plain text also rewrites the setting in encrypted form.
        Assert.True(Vault.IsEncrypted(Library.GetSetting("remoteStores")));
    }

    [Fact]
    public void WrongPasswordIsReported()
    {
        int dav = Rclone("webdav", "--user", "u", "--pass", "pw");
        // A WebDAV rejection surfaces as InvalidOperationException carrying the 401 status; SFTP
        // raises an SSH.NET exception or subclass.
        var e = Assert.Throws<InvalidOperationException>(() => RemoteStore.Parse($"webdav://127.0.0.1:{dav}/", "u", "bad", out _)!.List());
        Assert.Contains("401", e.Message);
        int sftp = Rclone("sftp", "--user", "u", "--pass", "pw");
        Assert.ThrowsAny<Renci.SshNet.Common.SshException>(() => RemoteStore.Parse($"sftp://127.0.0.1:{sftp}/", "u", "bad", out _)!.List());
    }

    [Fact]
    public async Task ManifestImportAndReimportReplaces()
    {
        var file = Path.Combine(_dir, "manifest.json");
        object Track(string n) => new { id = n, title = "歌" + n, album = "盘", duration = 215.4, url = $"http://127.0.0.1:9/media/{n}?t=k" };
        File.WriteAllText(file, JsonSerializer.Serialize(new { name = "客厅", tracks = new[] { Track("a"), Track("b") } }));
        var r = await RemoteSource.ImportAsync(file);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(("客厅", 2), (r.Label, r.Tracks));
        Assert.Equal(("remote", "客厅"), Library.Sources().Select(s => (s.Kind, s.Label)).Single());
        // 215.4 seconds becomes 215400 milliseconds.
        Assert.All(Library.LoadAll(), t => Assert.Equal(215400, t.DurationMs));

        File.WriteAllText(file, JsonSerializer.Serialize(new { name = "客厅", tracks = new[] { Track("c") } }));
        var again = await RemoteSource.ImportAsync(file);
        // Reimporting the same name keeps the SourceId and replaces the two tracks with the single
        // new one.
        Assert.Equal((r.SourceId, 1), (again.SourceId, again.Tracks));
        Assert.Equal("歌c", Library.LoadAll().Single().Title);
    }
}
