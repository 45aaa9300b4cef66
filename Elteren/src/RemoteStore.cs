/*
 * Describes a remote music source: a local or UNC folder, an SFTP host, a WebDAV server or an
 * FTP/FTPS server. It reads the source's address, lists its audio files and copies them into a
 * per-store mirror folder under the cache. Parse turns a typed address into a store with a Kind, a
 * normalized Url and an Id built by IdFor. List dispatches on Kind to a walker that returns
 * relative paths with size and modification time, capped at MaxFiles. Pull runs that listing,
 * records the folder to scan in ScannedRoot and, except for the default kind, hands the entries to
 * Mirror, which fetches each one through FetchTo. Load, Save and SaveOne keep all stores as one
 * JSON list in a library setting, protected through Vault when that works.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Renci.SshNet;

namespace Elteren;

/// <summary>
/// 一个文件库供应商：共享文件夹（本机盘/UNC）、SFTP(SSH)、WebDAV、FTP/FTPS。
/// 共性只有一条——能量出一份文件清单。要用时拉到
/// CacheDir\mirrors\&lt;供应商&gt;\&lt;相对路径&gt;，拉过且大小没变的下次不重拉。
/// </summary>
public sealed class RemoteStore
{
    /// <summary>
    /// Stable key built by IdFor from Kind and Url; it names the mirror folder and is what SaveOne
    /// matches on when it replaces a stored entry.
    /// </summary>
    public string Id = "";
    public string Label = "";
    /// <summary>
    /// Normalized address from Parse: dav and webdav addresses become http or https, and direct
    /// paths use backslashes and end with one.
    /// </summary>
    public string Url = "";
    public string User = "";
    public string Secret = "";   // FTP 密码；SFTP(SSH) 的密码或 key:<私钥路径>
    public StoreKind Kind;
    /// <summary>
    /// Upper bound on the entries any listing returns; each walker stops as soon as the list
    /// reaches it, so a larger library is cut off, not rejected.
    /// </summary>
    public const int MaxFiles = 20000;
    const string SettingKey = "remoteStores";
    /// <summary>
    /// Folder the library scan should read, written by Pull: the share itself for the default kind,
    /// otherwise the mirror root from the source descriptor. It is persisted through SaveOne.
    /// </summary>
    public string ScannedRoot = "";
    /// <summary>
    /// Derived from Id, so changing Url or Kind after Parse without rebuilding Id keeps the old
    /// mirror folder.
    /// </summary>
    public string MirrorDir => Path.Combine(Library.CacheDir, "mirrors", Id);

    /// <summary>
    /// Win32 call used to register credentials for a share host before its folders are read.
    /// </summary>
    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2(in NETRESOURCE nr, string password, string username, int flags);

    public static RemoteStore? Parse(string input, string user, string secret, out string error)
    {
        error = "";
        // Surrounding whitespace and double quotes are removed, so a quoted path is accepted.
        string u = (input ?? "").Trim().Trim('"');
        if (u.Length == 0) { error = "地址是空的。"; return null; }
        var s = new RemoteStore { User = (user ?? "").Trim(), Secret = secret ?? "" };
        if (u.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase)) { s.Kind = StoreKind.Sftp; s.Url = u; }
        else if (u.StartsWith("webdav://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("dav://", StringComparison.OrdinalIgnoreCase)) { s.Kind = StoreKind.WebDav; s.Url = "http:" + u[(u.IndexOf(':') + 1)..]; }
        else if (u.StartsWith("davs://", StringComparison.OrdinalIgnoreCase)) { s.Kind = StoreKind.WebDav; s.Url = "https:" + u[5..]; }
        else if (u.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase)) { s.Kind = StoreKind.Ftp; s.Url = u; }
        else if (u.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)) { s.Kind = StoreKind.Ftp; s.Url = u; }
        else if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { s.Kind = StoreKind.WebDav; s.Url = u; }
        else if (u.StartsWith(@"\\") || u.StartsWith("//") || (u.Length > 2 && u[1] == ':' && (u[2] == '\\' || u[2] == '/')))
        {
            // Direct paths get a trailing backslash, so ListDirect can cut the root off each file
            // path with a plain substring.
            s.Kind = StoreKind.Direct; s.Url = u.Replace('/', '\\'); if (!s.Url.EndsWith("\\")) s.Url += "\\";
        }
        else { error = @"这个地址认不出来。可写的形式：\\nas\音乐、D:\音乐、sftp://192.168.1.5/music、webdav://主机/路径、https://主机/dav/音乐、ftp://主机/music。"; return null; }
        // Id comes from the normalized Url, so "D:/music" and "D:\music" map to the same store.
        s.Id = IdFor(s.Kind, s.Url);
        // The label drops the trailing separator, so "\\nas\music\" shows as "\\nas\music".
        s.Label = s.Url.TrimEnd('\\', '/');
        return s;
    }

    public static string IdFor(StoreKind kind, string url)
    {
        var slug = new System.Text.StringBuilder(url.ToLowerInvariant());
        for (int i = 0; i < slug.Length; i++) if (!char.IsAsciiLetterOrDigit(slug[i])) slug[i] = '-';
        var s = slug.ToString().Trim('-');
        while (s.Contains("--")) s = s.Replace("--", "-");
        if (s.Length > 40) s = s[..40];
        // The hash covers the URL in its original case, while the slug is lower-cased.
        string h = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(url)))[..8];
        return $"{kind.ToString().ToLowerInvariant()}-{s}-{h}";
    }
    public static string KindLabel(StoreKind k) => k switch { StoreKind.Direct => "共享文件夹 / 本地盘", StoreKind.Sftp => "SFTP（SSH）", StoreKind.WebDav => "WebDAV", _ => "FTP / FTPS" };

    /// <summary>
    /// Every walker returns paths relative to the store root; any Kind not named here is treated as
    /// FTP.
    /// </summary>
    public List<Entry> List(CancellationToken cancel = default) => Kind switch
    {
        StoreKind.Direct => ListDirect(cancel),
        StoreKind.Sftp => ListSftp(cancel),
        StoreKind.WebDav => ListWebDav(cancel),
        _ => ListFtp(cancel),
    };

    /// <summary>
    /// Only files whose extension appears in Scanner.Exts, compared ignoring case, enter any
    /// listing.
    /// </summary>
    static bool IsAudio(string name)
        => Scanner.Exts.Contains(Path.GetExtension(name).ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);

    List<Entry> ListDirect(CancellationToken cancel)
    {
        // This runs first, so a share that needs other credentials can pass the existence check
        // below.
        ConnectShareHost();
        string root = Url;
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("看不见 " + root + "（没连上、没权限，或路径写错）");
        var list = new List<Entry>();
        // Folders that cannot be read (protected system folders on a drive root) are passed over
        // instead of failing the whole listing; hidden and system files still count.
        foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        {
            cancel.ThrowIfCancellationRequested();
            if (!IsAudio(path)) continue;
            var fi = new FileInfo(path);
            // Rel drops the root and the leading backslash, so "\\nas\music\a\b.mp3" gives
            // "a\b.mp3". The time is stored as milliseconds since the Unix epoch in UTC.
            list.Add(new Entry(path[root.Length..].TrimStart('\\'), fi.Length, (long)(fi.LastWriteTimeUtc - DateTime.UnixEpoch).TotalMilliseconds));
            if (list.Count >= MaxFiles) break;
        }
        return list;
    }

    /// <summary>填了账号时，先用这套账号密码连上那台机器（\\主机），再去读共享文件夹。</summary>
    void ConnectShareHost()
    {
        // Without a user name no connection is made, and the share is read with the current
        // account.
        if (string.IsNullOrEmpty(User)) return;
        // A UNC path gets a "file:" prefix so Uri reads the server name as its authority;
        // "\\nas\music\" yields the host "nas", and the connection goes to "\\nas".
        string host = new Uri(Url.StartsWith(@"\\") ? "file:" + Url : Url).Authority;
        string remote = @"\\" + host;
        // The connection is made to the host rather than the share. The return code is only
        // logged, and the listing goes on either way; if the connection failed, the existence
        // check in ListDirect reports it.
        int rc = WNetAddConnection2(new NETRESOURCE { dwType = 1, lpRemoteName = remote }, Secret, User, 2);
        Program.Log($"[store-wnet] {remote} rc={rc}");
    }

    List<Entry> ListSftp(CancellationToken cancel)
    {
        // User info written into the URL wins over the filled user; SftpUser then fills in an
        // empty one.
        var (host, port, path, user) = SplitSftp(Url, User);
        user = SftpUser(host, user);
        var list = new List<Entry>();
        // A secret of the form "key:<path>" selects public-key login. Environment variables in the
        // path are expanded, and the file is read through a stream so that a read error can be
        // reported together with its path.
        if (!string.IsNullOrEmpty(Secret) && Secret.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
        {
            string keyPath = Environment.ExpandEnvironmentVariables(Secret[4..].Trim());
            PrivateKeyFile? key = null;
            try
            {
                using var fs = File.OpenRead(keyPath);
                key = new PrivateKeyFile(fs);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"读不了这把私钥：{keyPath}（{ex.Message}）。支持 OpenSSH 格式（ssh-keygen 默认生的那种）和 PEM 的 RSA/EC/DSA；"
                    + "PKCS#8 的「BEGIN PRIVATE KEY」先转一下：ssh-keygen -p -m PEM -f <私钥文件>", ex);
            }
            // The key is disposed after the walk, whether the walk finishes or throws.
            using (key)
                RunSftpGuarded(host, port, user, key, path, list, cancel);
        }
        else
            RunSftpGuarded(host, port, user, null, path, list, cancel);
        return list;
    }

    /// <summary>没填账号时照 ~/.ssh/config 里对这台主机写的 User，再没有就用当前登录名。</summary>
    internal static string SftpUser(string host, string filled)
    {
        // A filled name wins; otherwise the ssh config is tried, and then the current login name.
        if (!string.IsNullOrWhiteSpace(filled)) return filled.Trim();
        return SshConfigUser(host, null) ?? Environment.UserName;
    }

    internal static string? SshConfigUser(string host, string? path = null)
    {
        // The default location is .ssh\config under the user profile; any read failure, including
        // a missing file, counts as no configured user.
        string file = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch { return null; }
        return SshConfigUserOf(host, lines);
    }

    /// <summary>
    /// Reads the lines top to bottom and returns the first User value found in an active block.
    /// Lines before any Host line apply to every host. A Host line makes the following lines active
    /// only when its patterns match, and a Match line always deactivates them. Example: "Host nas
    /// *.lan" followed by "User admin" gives "admin" for host "box.lan", while "Host * !nas"
    /// followed by "User x" gives null for "nas".
    /// </summary>
    internal static string? SshConfigUserOf(string host, IEnumerable<string> rawLines)
    {
        bool active = true;
        foreach (var raw in rawLines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The key ends at the first space, tab or '=', so both "User admin" and "User=admin"
            // split into key and value.
            int sep = line.IndexOfAny(new[] { ' ', '\t', '=' });
            string key = sep < 0 ? line : line[..sep];
            string value = sep >= 0 ? line[(sep + 1)..].Trim() : "";
            if (string.Equals(key, "Host", StringComparison.OrdinalIgnoreCase))
                active = HostPatternsMatch(value, host);
            else if (string.Equals(key, "Match", StringComparison.OrdinalIgnoreCase))
                active = false;
            else if (active && string.Equals(key, "User", StringComparison.OrdinalIgnoreCase) && value.Length != 0)
                return (value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").Trim('"');
        }
        return null;
    }

    /// <summary>
    /// Any matching negated pattern rejects the host outright, whatever its position; otherwise at
    /// least one plain pattern must match.
    /// </summary>
    static bool HostPatternsMatch(string patterns, string host)
    {
        bool matched = false;
        foreach (var p in patterns.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (p.StartsWith('!'))
            {
                if (PatternMatch(p[1..], host)) return false;
            }
            else if (PatternMatch(p, host)) matched = true;
        }
        return matched;
    }

    /// <summary>
    /// Turns a glob into an anchored regex: '*' becomes any run of characters, '?' becomes one
    /// character, everything else is literal, and case is ignored. "*.lan" matches "box.lan" but
    /// not "lan".
    /// </summary>
    static bool PatternMatch(string pattern, string host)
        => Regex.IsMatch(host, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Turns a missing-path error into a message that explains NAS share roots; other errors pass
    /// through unchanged.
    /// </summary>
    void RunSftpGuarded(string host, int port, string user, PrivateKeyFile? key, string path, List<Entry> list, CancellationToken cancel)
    {
        try
        {
            RunSftp(host, port, user, key, path, list, cancel);
        }
        catch (Renci.SshNet.Common.SftpPathNotFoundException ex)
        {
            throw new InvalidOperationException($"这台机器上找不到这个路径：{path}（{ex.Message}）。"
                + "群晖等 NAS 的 SFTP 根是「共享文件夹」，不是 /volume1、/volume2 那种真实路径——共享 music 要写成 /music；威联通同理写 /音乐 或 /Public/音乐。", ex);
        }
    }

    /// <summary>按层走一遍目录树，收齐音频文件；走过的目录记下来，不会绕圈。</summary>
    internal static void Collect(string root, Func<string, IEnumerable<SftpItem>> children, List<Entry> list, int max, CancellationToken cancel = default)
    {
        // Walks breadth-first from root. seen holds every queued directory path, compared
        // ordinally, so a directory reached twice is walked only once. The cap is checked for each
        // directory and each file, so the list never grows past max.
        var queue = new Queue<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { root };
        queue.Enqueue(root);
        while (queue.Count > 0 && list.Count < max)
        {
            string dir = queue.Dequeue();
            foreach (var item in children(dir))
            {
                cancel.ThrowIfCancellationRequested();
                // Self and parent entries are skipped so the walk does not climb back up.
                if (item.Name is "." or "..") continue;
                if (item.IsDir)
                {
                    if (seen.Add(item.Full)) queue.Enqueue(item.Full);
                }
                else if (IsAudio(item.Name))
                {
                    // Rel is the full path minus root and any leading slashes, converted to
                    // backslashes: root "/music" and file "/music/a/b.mp3" give "a\b.mp3". An item
                    // whose path is not longer than root falls back to its bare name.
                    string rel = item.Full.Length <= root.Length ? item.Name : item.Full[root.Length..].TrimStart('/');
                    list.Add(new Entry(rel.Replace('/', '\\'), item.Size, (long)(item.Mtime - DateTime.UnixEpoch).TotalMilliseconds));
                    if (list.Count >= max) return;
                }
            }
        }
    }

    void RunSftp(string host, int port, string user, PrivateKeyFile? key, string path, List<Entry> list, CancellationToken cancel)
    {
        // Uses key login when a key was loaded, otherwise password login with Secret.
        using var client = key != null
            ? new SftpClient(host, port, user, new IPrivateKeySource[] { key })
            : new SftpClient(host, port, user, Secret);
        // Listing waits at most 30 s per operation; downloads use OpenSftp's longer timeout, given
        // in minutes.
        client.OperationTimeout = TimeSpan.FromSeconds(30);
        client.Connect();
        try
        {
            // ListDirectory results are mapped to SftpItem, so the generic walk in Collect does
            // the traversal.
            Collect(path, dir => client.ListDirectory(dir).Select(f => new SftpItem(f.Name, f.FullName, f.IsDirectory, f.Length, f.LastWriteTimeUtc)), list, MaxFiles, cancel);
        }
        finally
        {
            // Disconnect runs even when the walk throws or is cancelled; the using statement then
            // disposes the client.
            client.Disconnect();
        }
    }

    static (string Host, int Port, string Path, string User) SplitSftp(string url, string user)
    {
        var uri = new Uri(url);
        string info = Uri.UnescapeDataString(uri.UserInfo);
        return (uri.Host, uri.Port > 0 ? uri.Port : 22, Uri.UnescapeDataString(uri.AbsolutePath), info.Length > 0 ? info : user);
    }

    /// <summary>
    /// Walks breadth-first over PROPFIND Depth 1 answers, sending one request per directory. seen
    /// holds every directory URL in its escaped form, so a directory's own entry in its answer is
    /// not queued again. A server that does not answer PROPFIND with a multistatus body gets a
    /// plain GET instead, and its HTML index is parsed.
    /// </summary>
    List<Entry> ListWebDav(CancellationToken cancel)
    {
        var list = new List<Entry>();
        using var http = NewDavClient();
        // Escaped the same way as the children (through ResolveHref), or a root with non-ASCII
        // characters would come back from PROPFIND as a new folder and be listed twice.
        string root = ResolveHref(Normalize(Url), Normalize(Url))!;
        var seen = new HashSet<string>(StringComparer.Ordinal) { root };
        var queue = new Queue<string>();
        queue.Enqueue(root);
        while (queue.Count > 0 && list.Count < MaxFiles)
        {
            // Cancellation is checked once per directory, before each request.
            cancel.ThrowIfCancellationRequested();
            string dir = queue.Dequeue();
            IEnumerable<(string Href, bool IsDir, long Size, long MtimeMs)> items;
            using (var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), dir)
            {
                Content = new StringContent("<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/></d:prop></d:propfind>", Encoding.UTF8, "application/xml")
            })
            {
                // Depth 1 asks for the folder and its direct children only; deeper levels come
                // from the queue.
                req.Headers.TryAddWithoutValidation("Depth", "1");
                using var resp = http.SendAsync(req, cancel).GetAwaiter().GetResult();
                int code = (int)resp.StatusCode;
                string body = resp.Content.ReadAsStringAsync(cancel).GetAwaiter().GetResult();
                // A 200 or 207 without a multistatus body goes to the HTML fallback like any other
                // answer; only 401 and 403 abort the whole listing.
                if ((code == 200 || code == 207) && body.Contains("multistatus"))
                    items = ParsePropfind(body, dir);
                else if (code == 401 || code == 403)
                    throw new InvalidOperationException($"这台 WebDAV 回了 {code}：{resp.ReasonPhrase}" + "（多半是地址不对、没开 WebDAV，或账号密码不被接受）");
                else
                {
                    // 不认 PROPFIND 的服务器退一步读它的网页目录列表
                    string html;
                    try
                    {
                        html = http.GetStringAsync(dir, cancel).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        // A failed fallback on the root ends the listing with that error; on a
                        // subfolder it only skips that folder.
                        if (dir == root) throw;
                        Program.Log($"[dav] 跳过子目录 {Uri.UnescapeDataString(dir[root.Length..])}：PROPFIND 回 {code}，兜底的目录列表也读不下来（{ex.GetType().Name}）");
                        continue;
                    }
                    items = ParseIndex(html);
                }
            }
            foreach (var (href, isDir, size, mtime) in items)
            {
                // Hrefs may be absolute paths or relative names; both resolve against the current
                // directory, and any that cannot be resolved are dropped.
                string? full = ResolveHref(dir, href);
                if (full == null) continue;
                if (isDir)
                {
                    if (seen.Add(full)) queue.Enqueue(full);
                }
                else if (IsAudio(full))
                {
                    // The entry is stored relative to the normalized store URL, with escapes
                    // removed, through RelFrom.
                    list.Add(new Entry(RelFrom(full, Normalize(Url)), size, mtime));
                    // This break only leaves the current directory's items; the while condition
                    // then ends the walk.
                    if (list.Count >= MaxFiles) break;
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Reads an HTML directory index: each &lt;a href="..."&gt; link becomes an item, and names
    /// ending in '/' count as directories. Size and time come from the text between this link and
    /// the next "&lt;a ", with tags replaced by spaces. For example, a tail holding a yyyy-MM-dd
    /// HH:mm stamp followed by "4.2M" yields a time from FtpStamp and, once the stamp is cut out, a
    /// size of 4.2 × 1048576 = 4404019.
    /// </summary>
    static List<(string Href, bool IsDir, long Size, long MtimeMs)> ParseIndex(string html)
    {
        var result = new List<(string Href, bool IsDir, long Size, long MtimeMs)>();
        foreach (Match m in Regex.Matches(html, "<a\\s+href=\"([^\"]*)\"", RegexOptions.IgnoreCase))
        {
            string href = m.Groups[1].Value;
            // Links with a query string, and in-page anchors, are not treated as entries.
            if (href.Length == 0 || href.Contains('?') || href.StartsWith('#')) continue;
            string name = Uri.UnescapeDataString(href.Trim());
            // Parent and self links are skipped so the walk neither leaves the folder nor repeats
            // it.
            if (name is "." or ".." or "../" || name.TrimEnd('/') is "" or ".") continue;
            int start = m.Index + m.Length;
            int next = html.IndexOf("<a ", start, StringComparison.OrdinalIgnoreCase);
            string tail = Regex.Replace(html[start..(next < 0 ? html.Length : next)], "<[^>]*>", " ");
            long mtime = 0, size = 0;
            var date = Regex.Match(tail, @"\d{1,2}-[A-Za-z]{3}-\d{4}[ T]\d{1,2}:\d{2}(:\d{2})?|\d{4}-\d{2}-\d{2}[ T]\d{1,2}:\d{2}(:\d{2})?");
            if (date.Success)
            {
                mtime = FtpStamp(date.Value);
                // The date is cut out first so its digits are not taken for the size.
                tail = tail.Remove(date.Index, date.Length);
            }
            // The last positive number after the link is taken as the size, with binary K/M/G
            // multipliers. "1,234,567" gives 1234567, "5M" gives 5242880 and "1.5K" gives 1536. A
            // T suffix falls through and keeps the bare value.
            var numbers = Regex.Matches(tail, @"(\d[\d,]*(?:\.\d+)?)\s*([KMGT])?");
            for (int i = numbers.Count - 1; i >= 0; i--)
            {
                var n = numbers[i];
                if (double.TryParse(n.Groups[1].Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0)
                {
                    size = (long)(n.Groups[2].Value.ToUpperInvariant() switch
                    {
                        "K" => value * 1024,
                        "M" => value * 1024 * 1024,
                        "G" => value * 1024 * 1024 * 1024,
                        _ => value,
                    });
                    break;
                }
            }
            // The raw href is returned rather than the unescaped name, so ResolveHref sees the
            // server's own escaping.
            result.Add((href, name.EndsWith('/'), size, mtime));
        }
        return result;
    }

    static string? ResolveHref(string baseUri, string href)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        try
        {
            // The href is resolved against the directory URL as the server escaped it, so a '#' or
            // '?' inside a name stays part of the path. The path is then escaped again segment by
            // segment, so one folder always reads the same however the server escaped it. Only
            // http and https results are kept, so other link schemes are dropped.
            return Uri.TryCreate(new Uri(baseUri), href.Trim(), out var u)
                   && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                ? u.GetLeftPart(UriPartial.Authority) + string.Join('/', u.AbsolutePath.Split('/').Select(s => Uri.EscapeDataString(Uri.UnescapeDataString(s))))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each call builds a new client carrying the store's credentials. With PreAuthenticate, the
    /// credentials are sent up front on later requests once a challenge has been answered. The 40 s
    /// timeout bounds each request sent through the client.
    /// </summary>
    HttpClient NewDavClient()
    {
        var http = new HttpClient(new HttpClientHandler
        {
            Credentials = new NetworkCredential(User, Secret),
            PreAuthenticate = true,
        });
        http.Timeout = TimeSpan.FromSeconds(40);
        return http;
    }

    /// <summary>
    /// Matches elements by local name only, so any namespace prefix works, and visits every
    /// descendant of a response, so properties are found in whichever propstat they sit. An entry
    /// counts as a directory if its resourcetype mentions collection or its href ends in '/'. A
    /// missing length or date stays 0, and responses without an href are dropped.
    /// </summary>
    static IEnumerable<(string Href, bool IsDir, long Size, long MtimeMs)> ParsePropfind(string xml, string baseHref)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var responses = doc.SelectNodes("//*[local-name()='response']");
        if (responses == null) yield break;
        foreach (XmlNode response in responses)
        {
            string href = "";
            long size = 0;
            long mtime = 0;
            bool isDir = false;
            var nodes = response.SelectNodes(".//*");
            if (nodes == null) continue;
            foreach (XmlNode n in nodes)
            {
                string name = n.LocalName;
                if (name == "href")
                    href = (n.InnerText ?? "").Trim();
                else if (name == "getcontentlength")
                    long.TryParse(n.InnerText?.Trim(), out size);
                else if (name == "getlastmodified" && DateTimeOffset.TryParse(n.InnerText?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modified))
                    mtime = (long)(modified.UtcDateTime - DateTime.UnixEpoch).TotalMilliseconds;
                else if (name == "resourcetype" && n.InnerXml.Contains("collection", StringComparison.OrdinalIgnoreCase))
                    isDir = true;
            }
            if (href.Length == 0) continue;
            if (href.EndsWith("/")) isDir = true;
            yield return (href, isDir, size, mtime);
        }
    }

    /// <summary>
    /// Walks from the base URL with an empty relative prefix; the recursion appends into this one
    /// shared list.
    /// </summary>
    List<Entry> ListFtp(CancellationToken cancel)
    {
        var list = new List<Entry>();
        WalkFtp(BaseFtpUrl(Url), "", cancel, list);
        return list;
    }

    static string BaseFtpUrl(string url)
    {
        var uri = new Uri(url);
        string path = uri.AbsolutePath.TrimEnd('/');
        return $"ftp://{uri.Host}{(uri.Port > 0 && uri.Port != 21 ? ":" + uri.Port.ToString() : "")}{path}/";
    }

    /// <summary>
    /// Walks depth-first: each subfolder is walked as soon as it is met, with its name escaped in
    /// the URL while rel keeps it plain. The cap is checked after every item, including after a
    /// nested walk returns, so reaching MaxFiles deep down unwinds every level.
    /// </summary>
    void WalkFtp(string dir, string rel, CancellationToken cancel, List<Entry> list)
    {
        cancel.ThrowIfCancellationRequested();
        foreach (var (name, isDir, size, mtime) in FtpList(dir))
        {
            if (name is "." or "..") continue;
            string childRel = rel.Length == 0 ? name : rel + "/" + name;
            if (isDir)
                WalkFtp(dir + Uri.EscapeDataString(name) + "/", childRel, cancel, list);
            else if (IsAudio(name))
                list.Add(new Entry(childRel.Replace('/', '\\'), size, mtime));
            if (list.Count >= MaxFiles) return;
        }
    }

    /// <summary>
    /// Sends one LIST per directory in passive mode over a fresh connection, reading the answer as
    /// UTF-8 with a 20 s timeout. A line that starts with a digit is parsed as DOS/IIS format, any
    /// other line as Unix format. Lines under 10 characters, or of neither shape, are skipped. The
    /// request is only sent once the caller starts enumerating.
    /// </summary>
    IEnumerable<(string Name, bool IsDir, long Size, long MtimeMs)> FtpList(string dir)
    {
        var req = (FtpWebRequest)WebRequest.Create(dir);
        req.Method = "LIST";
        req.Credentials = new NetworkCredential(User, Secret);
        req.EnableSsl = Url.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase);
        req.UsePassive = true;
        req.KeepAlive = false;
        req.Timeout = 20000;
        using var resp = (FtpWebResponse)req.GetResponse();
        using var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8);
        string text = reader.ReadToEnd();
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.TrimEnd('\r');
            if (line.Length < 10) continue;
            if (line[0] != 'd' && line[0] != '-' && char.IsDigit(line[0]))
            {
                // DOS/IIS 格式：日期 时间 <DIR>|大小 名字
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4) continue;
                // The third field is "<DIR>" for folders and the byte count otherwise; the name is
                // every field after it, rejoined with single spaces.
                bool dosDir = parts[2].Equals("<DIR>", StringComparison.OrdinalIgnoreCase);
                long dosSize = dosDir ? 0 : long.TryParse(parts[2], out var parsed) ? parsed : 0;
                // DOS times carry no zone and are read as local time.
                long dosStamp = DateTimeOffset.TryParse(parts[0] + " " + parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var stamp)
                    ? (long)(stamp.UtcDateTime - DateTime.UnixEpoch).TotalMilliseconds
                    : 0;
                yield return (string.Join(' ', parts[3..]), dosDir, dosSize, dosStamp);
                continue;
            }
            // Unix 格式：权限 链接数 属主 属组 大小 月 日 时间|年 名字；也认 日期 时间 两段的变体
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // The Unix form needs at least 9 fields, with a time or a year in the eighth; the ISO
            // variant needs a dash in the sixth and a colon in the seventh. Example: "drwxr-xr-x 2
            // u g 4096 Mar 12 14:05 Music" is a Unix folder named Music, stamped from "Mar 12
            // 14:05".
            bool unix = f.Length >= 9 && (f[7].Contains(':') || IsYearToken(f[7]));
            bool iso = f.Length >= 8 && f[5].Contains('-') && f[6].Contains(':');
            if (!unix && !iso) continue;
            bool isDir = f[0].StartsWith("d", StringComparison.Ordinal);
            long size = long.TryParse(f[4], out var n) ? n : 0;
            // A year token comes with no time, so none of the exact formats match and FtpStamp's
            // general parse handles it.
            long mtime = FtpStamp(unix ? $"{f[5]} {f[6]} {f[7]}" : f[5] + " " + f[6]);
            yield return (string.Join(' ', unix ? f[8..] : f[7..]), isDir, size, mtime);
        }
    }

    /// <summary>
    /// Four digits from 1970 through 2099 count as a year in the Unix time column.
    /// </summary>
    static bool IsYearToken(string s)
        => s.Length == 4 && int.TryParse(s, out int y) && y >= 1970 && y <= 2099;

    /// <summary>
    /// Tries the exact formats in order with invariant culture, reading the stamp as local time,
    /// then falls back to a general parse. It returns epoch milliseconds, or 0 when nothing parses.
    /// Formats without a year land in the current year, and a result more than 30 minutes ahead of
    /// now moves back one year, so a December entry read in January counts as last year's.
    /// </summary>
    static long FtpStamp(string s)
    {
        s = s.Trim();
        foreach (var format in new[] { "MMM dd yyyy HH:mm", "MMM d yyyy HH:mm", "MMM dd yyyy H:mm", "MMM dd HH:mm", "MMM d HH:mm", "MMM dd H:mm", "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "dd-MMM-yyyy HH:mm", "dd-MMM-yyyy HH:mm:ss", "d-MMM-yyyy HH:mm", "MM-dd-yy HH:mm", "MM-dd-yy h:mm tt" })
        {
            if (DateTimeOffset.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                var utc = parsed.UtcDateTime;
                // 不带年份的是今年；落到将来的就是去年的
                if (!format.Contains("yyyy") && utc > DateTime.UtcNow.AddMinutes(30))
                    utc = utc.AddYears(-1);
                return (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;
            }
        }
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var any))
            return 0;
        return (long)(any.UtcDateTime - DateTime.UnixEpoch).TotalMilliseconds;
    }

    /// <summary>把清单里的文件拉进 MirrorDir；all 为假时，已在且大小一致的跳过。返回实际拉了几个。</summary>
    public int Mirror(List<Entry> entries, bool all, Action<int, int, string>? progress = null, CancellationToken cancel = default)
    {
        // Created first so the containment check and the per-file folders have a base to work
        // from.
        Directory.CreateDirectory(MirrorDir);
        int fetched = 0;
        int done = 0;
        // SFTP stores share one connection for the whole run, with 3-minute operations; other
        // kinds connect per file inside FetchTo.
        using var sftp = Kind == StoreKind.Sftp ? OpenSftp(3) : null;
        foreach (var e in entries)
        {
            cancel.ThrowIfCancellationRequested();
            done++;
            string target = Path.Combine(MirrorDir, e.Rel.Replace('/', '\\'));
            // This check runs before anything is written, so a Rel that resolves outside MirrorDir
            // stops the whole run.
            EnsureUnderMirror(target);
            // Only size decides whether a copy is current; a remote file changed without a change
            // in size is not fetched again unless all is true.
            if (!all && File.Exists(target) && new FileInfo(target).Length == e.Size)
            {
                // Skipped files still advance progress, so done reaches entries.Count by the end.
                progress?.Invoke(done, entries.Count, e.Rel);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A failure here ends Mirror with the file partly written; its size then differs on
            // the next run, so it is fetched again.
            FetchTo(e.Rel, target, cancel, sftp);
            // Zero marks an unknown time, so the file keeps its download time; a failure to set
            // the time is ignored.
            if (e.MtimeMs > 0)
            {
                try { File.SetLastWriteTimeUtc(target, DateTime.UnixEpoch.AddMilliseconds(e.MtimeMs)); }
                catch { }
            }
            fetched++;
            progress?.Invoke(done, entries.Count, e.Rel);
        }
        return fetched;
    }

    /// <summary>
    /// 列远端、拉进镜像目录（直连的只列不拷，原地扫）。返回（拉了几个, 能播几个），直连的拉取数是 -1。
    /// 入库要扫的目录记进 ScannedRoot 并存下来：直连是地址本身，其余是 src.Root（镜像目录）。
    /// </summary>
    public (int, int) Pull(bool all, SourceDescriptor src, CancellationToken cancel, Action<int, int, string>? progress = null)
    {
        // The listing runs before anything is saved, so a failed listing leaves ScannedRoot as it
        // was.
        List<Entry> entries = List(cancel);
        string root = Kind == StoreKind.Direct ? Url : src.Root;
        // Saved only when the root changes. SaveOne reloads every stored store and replaces this
        // one by Id, writing all of its fields.
        if (ScannedRoot != root) { ScannedRoot = root; SaveOne(this); }
        // An empty listing still records the root but skips mirroring.
        if (entries.Count == 0) return (0, 0);
        // The default kind is scanned in place: nothing is copied, and the fetched count is -1.
        if (Kind == default) return (-1, entries.Count);
        return (Mirror(entries, all, progress, cancel), entries.Count);
    }

    /// <summary>
    /// Both paths are made absolute, so ".." segments in target are resolved before the prefix
    /// comparison; a target outside MirrorDir throws.
    /// </summary>
    void EnsureUnderMirror(string target)
    {
        string full = Path.GetFullPath(target);
        string root = Path.GetFullPath(MirrorDir);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("远端路径想跑到缓存目录外面：" + target + "（已拒绝）");
    }

    /// <summary>
    /// Opens and connects a client using the same user and key rules as listing, with a
    /// per-operation timeout in minutes. The caller owns the returned client; if connecting fails,
    /// the key is disposed and the error rethrown.
    /// </summary>
    SftpClient OpenSftp(int timeoutMinutes = 3)
    {
        var (host, port, _, user) = SplitSftp(Url, User);
        user = SftpUser(host, user);
        PrivateKeyFile? key = null;
        try
        {
            if (!string.IsNullOrEmpty(Secret) && Secret.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
                key = new PrivateKeyFile(Environment.ExpandEnvironmentVariables(Secret[4..].Trim()));
            var client = key != null
                ? new SftpClient(host, port, user, new IPrivateKeySource[] { key })
                : new SftpClient(host, port, user, Secret);
            client.OperationTimeout = TimeSpan.FromMinutes(timeoutMinutes);
            client.Connect();
            return client;
        }
        catch
        {
            key?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes one entry to target, replacing any existing file, by whatever route its kind needs;
    /// rel uses backslashes between names.
    /// </summary>
    void FetchTo(string rel, string target, CancellationToken cancel, SftpClient? sftp = null)
    {
        switch (Kind)
        {
            case StoreKind.Direct:
                File.Copy(Path.Combine(Url, rel.Replace('\\', Path.DirectorySeparatorChar)), target, true);
                return;
            case StoreKind.Sftp:
            {
                string remote = SplitSftp(Url, User).Path.TrimEnd('/') + "/" + rel.Replace('\\', '/');
                if (sftp != null)
                {
                    using var fs = File.Create(target);
                    sftp.DownloadFile(remote, fs);
                }
                else
                {
                    // Without a shared connection, a new one is opened and closed for this single
                    // file.
                    using var client = OpenSftp(3);
                    try
                    {
                        using var fs = File.Create(target);
                        client.DownloadFile(remote, fs);
                    }
                    finally
                    {
                        client.Disconnect();
                    }
                }
                break;
            }
            case StoreKind.WebDav:
            {
                using var http = NewDavClient();
                // Each name is escaped, so a '#', '?' or '%' in it cannot cut the URL short.
                string url = Normalize(Url) + string.Join('/', rel.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
                // Headers only: the body is streamed into the file below, so the client's 40 s
                // timeout covers the answer and not the whole download.
                using var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"取 {rel} 回了 {(int)resp.StatusCode}");
                using var fs = File.Create(target);
                resp.Content.CopyToAsync(fs, cancel).GetAwaiter().GetResult();
                break;
            }
            default:
            {
                var req = (FtpWebRequest)WebRequest.Create(BaseFtpUrl(Url) + string.Join('/', rel.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)));
                req.Method = "RETR";
                req.Credentials = new NetworkCredential(User, Secret);
                req.EnableSsl = Url.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase);
                req.UsePassive = true;
                req.KeepAlive = false;
                req.Timeout = 300000;
                using var resp = (FtpWebResponse)req.GetResponse();
                using var stream = resp.GetResponseStream();
                using var fs = File.Create(target);
                stream.CopyTo(fs);
                break;
            }
        }
    }

    /// <summary>
    /// Appends a '/' when missing, so relative names resolve inside the folder instead of replacing
    /// its last segment.
    /// </summary>
    static string Normalize(string url) => url.EndsWith("/") ? url : url + "/";

    static string RelFrom(string full, string root)
    {
        string f = Uri.UnescapeDataString(full).TrimStart('/');
        string r = Uri.UnescapeDataString(root).TrimStart('/');
        if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return f;
        return f[r.Length..].TrimStart('/');
    }

    /// <summary>读回存着的供应商清单；还是明文存的那份读出来后顺手加密重存。</summary>
    public static List<RemoteStore> Load()
    {
        string? raw = Library.GetSetting(SettingKey);
        if (string.IsNullOrWhiteSpace(raw)) return new List<RemoteStore>();
        // Empty or blank output from Vault.UnprotectText is logged as not decryptable under this
        // account and gives an empty list; the stored value is left untouched.
        string? json = Vault.UnprotectText(raw);
        if (string.IsNullOrWhiteSpace(json))
        {
            Program.Log("[store-load] 这份远程文件夹清单在当前账号下解不开");
            return new List<RemoteStore>();
        }
        try
        {
            var stores = JsonSerializer.Deserialize<List<Dto>>(json)!
                .Select(d => new RemoteStore { Id = d.Id, Label = d.Label, Url = d.Url, User = d.User, Secret = d.Secret, Kind = d.Kind, ScannedRoot = d.ScannedRoot ?? "" })
                .ToList();
            // A value that was stored as plain JSON is written back through Save, which encrypts
            // it when it can.
            if (!Vault.IsEncrypted(raw) && stores.Count > 0)
                Save(stores);
            return stores;
        }
        catch (Exception ex)
        {
            // Malformed JSON also yields an empty list rather than an error.
            Program.Log("[store-load] " + ex.Message);
            return new List<RemoteStore>();
        }
    }

    /// <summary>
    /// Reads, changes and writes back the whole list: an existing store with the same Id is
    /// replaced, and this store moves to the end.
    /// </summary>
    public static void SaveOne(RemoteStore s)
    {
        var stores = Load();
        stores.RemoveAll(x => x.Id == s.Id);
        stores.Add(s);
        Save(stores);
    }

    /// <summary>
    /// Returns false when protection failed and the JSON was stored as plain text; Load then tries
    /// to encrypt it again each time it reads that value.
    /// </summary>
    public static bool Save(IEnumerable<RemoteStore> stores)
    {
        string json = JsonSerializer.Serialize(stores.Select(s => new Dto(s.Id, s.Label, s.Url, s.Kind, s.User, s.Secret, s.ScannedRoot)));
        try
        {
            Library.SetSetting(SettingKey, Vault.ProtectText(json));
            return true;
        }
        catch (Exception ex)
        {
            Program.Log("[store-save] 系统加密不可用，这条清单先按明文存：" + ex.Message);
            Library.SetSetting(SettingKey, json);
            return false;
        }
    }

    /// <summary>
    /// One listed file: Rel relative to the store root, Size in bytes, and MtimeMs in milliseconds
    /// since the Unix epoch in UTC, or 0 when unknown.
    /// </summary>
    public sealed record Entry(string Rel, long Size, long MtimeMs);

    /// <summary>
    /// Collect works on these values, so its walk does not depend on the SFTP library's types.
    /// </summary>
    internal readonly record struct SftpItem(string Name, string Full, bool IsDir, long Size, DateTime Mtime);

    /// <summary>
    /// Serialized shape of a store; ScannedRoot is read as empty when the stored JSON has none.
    /// </summary>
    sealed record Dto(string Id, string Label, string Url, StoreKind Kind, string User, string Secret, string ScannedRoot);

    /// <summary>
    /// Laid out in the Win32 field order for WNetAddConnection2; only dwType and lpRemoteName are
    /// set, and the rest stay 0 or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }
}
