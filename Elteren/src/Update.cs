/*
 * Checks an update manifest, read from a local path or fetched over HTTP, and applies either a
 * full program package or a small skin hotfix. For a full package, FetchAsync parses the manifest
 * into Info and IsNewer decides whether to offer it. DownloadPackageAsync then stages, hashes and
 * extracts the zip into the payload folder and writes pending.json, and LaunchAndExit starts a
 * generated PowerShell script that swaps the files after this process ends. The script relaunches
 * the program and treats the stamp written by TouchStartupStamp as proof of life, rolling back if
 * the stamp does not appear. For a hotfix, ApplyHotfixAsync unpacks into the overlay folder and
 * ReloadOverlay merges its theme.xaml into the application resources, tracking the one added
 * dictionary in _overlay.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;

namespace Elteren;

/// <summary>
/// 自动更新。两档：
///
/// 【整包】把新版文件拖进来 → 下一次启动时由旁边的小程序换掉主程序。
///   进程是自己覆盖不了自己的，所以不是当场换、是下次开机才换。
///
/// 【热更】不整包再拖 45MB，只换皮肤/静态资源（theme.xaml、图、示例曲）。
///   XAML 本来就是运行时解释的文本，换了就是当场生效，根本不用重启。
///
/// 介质：搬一整个文件夹进来覆盖（不走安装包，老机器没有卸载的干扰）。
///
/// 渠道：一份清单 JSON，放本地路径或 URL 都行。
///   {
///     "version":     "0.5.1",
///     "notes":       "修了……",
///     "publishedAt": "2026-07-04",
///     "package": { "url": "发布包.zip", "sha256": "…", "size": 873295 },
///     "hotfix":  { "url": "hotfix.zip", "sha256": "…", "forVersion": "0.5.0" }  // 可选
///   }
///   相对路径以「清单文件自己所在的目录」为基准（本地和 URL 一样）。
/// </summary>
public static class Update
{
    /// <summary>
    /// Package fields are null, or 0 for the size, when the manifest has no "package" section, and
    /// the hotfix fields likewise; the URLs are already resolved against the manifest's own
    /// location.
    /// </summary>
    public sealed record Info(
        string Version, string Notes, string PublishedAt,
        string? PackageUrl, string? PackageSha256, long PackageSize,
        string? HotfixUrl, string? HotfixSha256, string? HotfixFor);

    /// <summary>
    /// A single client is shared by the manifest fetch, the package download and the hotfix
    /// download instead of being created per call.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Written into pending.json and baked into the apply script, which uses it both to confirm the
    /// copied exe exists and to relaunch the program.
    /// </summary>
    public const string DefaultExe = "Elteren.exe";

    /// <summary>当前跑着的版本（assembly 版本号，发布时定死）。</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
        }
    }

    /// <summary>程序装在哪（换目标）。测试时用环境变量指向一个临时目录演练。</summary>
    public static string AppDir
    {
        get
        {
            // The override redirects the file swap target, which is also what the generated script
            // copies into.
            var over = Environment.GetEnvironmentVariable("ELTEREN_APP_DIR");
            return string.IsNullOrEmpty(over)
                ? AppContext.BaseDirectory.TrimEnd('\\')   // Path.Combine 不认尾随分隔符，带上就会出「\\」
                : over;
        }
    }

    static string DataDir
    {
        get
        {
            // Everything under WorkDir and OverlayDir moves with this override, including the
            // stamp and pending.json the script polls.
            var over = Environment.GetEnvironmentVariable("ELTEREN_DATA_DIR");
            return string.IsNullOrEmpty(over)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elteren")
                : over;
        }
    }

    /// <summary>工作目录：下载 / 解压 / 备份都放这。放 AppData，不脏化安装目录。</summary>
    public static string WorkDir => Path.Combine(DataDir, "update");
    public static string StagingDir => Path.Combine(WorkDir, "staging");     // 下载中转
    public static string PayloadDir => Path.Combine(WorkDir, "payload");     // 解压好待换入
    public static string RollbackDir => Path.Combine(WorkDir, "rollback");   // 本版替换掉的，用于回滚
    public static string PendingFile => Path.Combine(WorkDir, "pending.json");
    /// <summary>
    /// The apply script deletes this file before relaunching and treats its reappearance within the
    /// wait window as the sign that the new version started.
    /// </summary>
    public static string StampFile => Path.Combine(WorkDir, "started.stamp");
    public static string OverlayDir => Path.Combine(DataDir, "hotfix");      // 热更解压到这，覆盖同名资源

    /// <summary>更新清单地址。</summary>
    public static string? Channel => Library.GetSetting("updateChannel");

    // ---------------------------------------------------------------------
    // 下载后默认不立刻动文件：主程序正开着，Elteren.exe 被锁着，旁边那小程序等不到进程退出，
    // 一换就报「正在使用中」。所以「安装」= 下载、校验、解压到 payload，并写下待办帖子；
    // 真正换文件在主程序退出之后，由 LaunchAndExit 起那个小换文件脚本。
    // ---------------------------------------------------------------------

    /// <summary>启动当下记一笔「这一次是活着起来的」。时间不算数（本机离线，时钟也不可信），只是痕迹。</summary>
    public static void TouchStartupStamp()
    {
        // The content is only a trace; the script checks whether the file exists, never what it
        // says.
        try { Directory.CreateDirectory(WorkDir); File.WriteAllText(StampFile, $"{Version}|{DateTime.Now:O}"); }
        catch (Exception ex) { Program.Log("[update:stamp] " + ex.Message); }
    }

    /// <summary>启动时清陈年工作目录（更新成功后留下的中转、备份）。没有待换包时才清。</summary>
    public static void CleanupOldWork()
    {
        try
        {
            // A pending package's payload must survive until the script consumes it; deleting the
            // folders here would leave pending.json pointing at nothing.
            if (HasPending()) return;
            foreach (var d in new[] { RollbackDir, PayloadDir, StagingDir })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }
        catch (Exception ex) { Program.Log("[update:cleanup] " + ex.Message); }
    }

    public static bool HasPending() => File.Exists(PendingFile);

    /// <summary>
    /// 取清单。不联网（或没配）就返回 null，UI 照常跑，只是说「查不了」。
    /// </summary>
    public static async Task<(Info? info, string? error)> FetchAsync(CancellationToken cancel = default)
    {
        var channel = Channel;
        if (string.IsNullOrWhiteSpace(channel))
            return (null, "还没配更新渠道：在「更新」里填一份 update.json 的地址。");
        try
        {
            string text;
            // The "http" prefix test also catches "https"; any other value is read as a file path.
            if (channel.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                text = await Http.GetStringAsync(channel.Trim(), cancel);
            else
                text = File.ReadAllText(channel.Trim());

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var baseUri = channel.Trim();   // 相对路径的基准：清单文件自己

            // A default JsonElement has ValueKind Undefined, which marks an absent section below;
            // a section that is present but not an object still yields nulls and 0 through the
            // object checks in Str and Num.
            JsonElement pkg = root.TryGetProperty("package", out var p) ? p : default;
            JsonElement hot = root.TryGetProperty("hotfix", out var h) ? h : default;

            var info = new Info(
                Str(root, "version") ?? "", Str(root, "notes") ?? "", Str(root, "publishedAt") ?? "",
                pkg.ValueKind == JsonValueKind.Undefined ? null : Url(Str(pkg, "url"), baseUri),
                pkg.ValueKind == JsonValueKind.Undefined ? null : Str(pkg, "sha256"),
                pkg.ValueKind == JsonValueKind.Undefined ? 0L : Num(pkg, "size"),
                hot.ValueKind == JsonValueKind.Undefined ? null : Url(Str(hot, "url"), baseUri),
                hot.ValueKind == JsonValueKind.Undefined ? null : Str(hot, "sha256"),
                hot.ValueKind == JsonValueKind.Undefined ? null : Str(hot, "forVersion"));

            // A manifest without a version is rejected as a whole, even if it lists packages.
            if (string.IsNullOrWhiteSpace(info.Version))
                return (null, "清单里没有版本号，不知道算哪一版。");

            return (info, "");
        }
        catch (OperationCanceledException) { return (null, "取清单停了。"); }
        catch (Exception ex) { return (null, "取不到更新清单：" + ex.Message); }
    }

    /// <summary>
    /// Returns null for a missing or non-string value, so a "url" written as a number is treated
    /// like no URL at all.
    /// </summary>
    static string? Str(JsonElement el, string name)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// A number that does not fit Int64, such as 1.5, makes GetInt64 throw, and FetchAsync turns
    /// that into its error message.
    /// </summary>
    static long Num(JsonElement el, string name)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0;

    /// <summary>URL 是绝对的就原样用；是相对路径就按清单文件所在目录拼。</summary>
    static string? Url(string? relative, string baseUri)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        if (relative.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return relative;

        if (!baseUri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(baseUri));
            return Path.Combine(dir!, relative);
        }
        // Uri combination replaces the last path segment, so a manifest at .../u/update.json with
        // "pkg.zip" resolves to .../u/pkg.zip.
        return new Uri(new Uri(baseUri), relative).ToString();
    }

    /// <summary>比当前版本新才算升级。让「倒着拷一份旧包进去就不再提示」这种事不发生。</summary>
    public static bool IsNewer(string candidate)
    {
        var c = VersionNums(candidate);
        var m = VersionNums(Version);
        // The shorter version is padded with zeros: "0.5" against "0.5.0" is equal and not newer,
        // while "0.5.1" against "0.5.0" differs at index 2 and is newer.
        for (int i = 0; i < Math.Max(c.Length, m.Length); i++)
        {
            var ci = i < c.Length ? c[i] : 0;
            var mi = i < m.Length ? m[i] : 0;
            if (ci != mi) return ci > mi;
        }
        return false;          // 相同：不算新
    }

    internal static int[] VersionNums(string v)
        => v.Split('.', '-', '+').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();

    /// <summary>下载整包并校验，解压到 payload；不换文件。</summary>
    public static async Task<string> DownloadPackageAsync(Info info, Action<string>? onProgress = null, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(info.PackageUrl)) return "清单里没给整包包。";
        // 没有校验码就核不了包，不拿来换程序
        if (string.IsNullOrWhiteSpace(info.PackageSha256)) return "清单里没给整包的校验码，没有下载，安装目录没动。";
        try
        {
            Directory.CreateDirectory(StagingDir);
            var zip = Path.Combine(StagingDir, "package.zip");

            if (info.PackageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // ResponseHeadersRead lets the body stream through the 128 KB buffer straight to
                // disk instead of being held in memory first.
                using var resp = await Http.GetAsync(info.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancel);
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync(cancel);
                await using var dst = File.Create(zip);
                var buf = new byte[128 * 1024];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buf, cancel)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read), cancel);
                    done += read;
                    // Progress is reported only when the manifest gives a size, using integer
                    // maths: 45 MB done of 90 MB shows 50%, and a body larger than the stated size
                    // shows more than 100%.
                    if (info.PackageSize > 0) onProgress?.Invoke($"正在下载 {done * 100 / info.PackageSize}%（{done / 1024 / 1024}MB）");
                }
            }
            else
            {
                File.Copy(info.PackageUrl, zip, true);
                onProgress?.Invoke("包已就位（本地渠道）。");
            }

            // The stream declarations end with the if-block, so the zip is closed and flushed
            // before it is reopened here for hashing.
            var hash = Sha256(zip);
            if (!string.Equals(hash, info.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatched zip is deleted so it cannot be reused; payload and the install
                // folder stay as they were.
                File.Delete(zip);
                return $"包对不上校验码（下载到的是 {hash[..12]}，清单说 {info.PackageSha256[..12]}），没有动安装目录。";
            }

            Extract(zip);

            // pending.json is written only after extraction succeeds, and HasPending,
            // CleanupOldWork and LaunchAndExit all key off its presence; the script only deletes
            // it and takes its paths and pid from values baked in when ApplyScript runs.
            File.Delete(PendingFile);
            File.WriteAllText(PendingFile, JsonSerializer.Serialize(new
            {
                version = info.Version,
                sha256 = hash,
                payload = PayloadDir,
                app = AppDir,
                exe = DefaultExe,
                waitPid = Environment.ProcessId,
                since = DateTime.Now.ToString("O"),
            }));
            return "下载完并校验通过（" + hash[..12] + "），已暂存，退出时换文件。";
        }
        catch (OperationCanceledException) { return "下载停了，安装目录没动。"; }
        catch (Exception ex) { return "下载没成：" + ex.Message; }
    }

    /// <summary>把 zip 摊开到 payload（先清空，免得上个版本的残留混进来）。</summary>
    public static void Extract(string zip)
    {
        // Clearing first means the payload holds exactly this zip's files, which is also the exact
        // set the script backs up and overwrites.
        if (Directory.Exists(PayloadDir)) Directory.Delete(PayloadDir, true);
        Directory.CreateDirectory(PayloadDir);
        ZipFile.ExtractToDirectory(zip, PayloadDir);
    }

    public static string Sha256(string file)
    {
        using var fs = File.OpenRead(file);
        // Lowercase hex, although both callers compare case-insensitively anyway.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// 拉起「换文件小程序」然后自己退出。必须退，不退 exe 被锁着拷不进去。
    /// 小程序会等本进程没了，把 payload 拷进去，再重新打开。
    /// </summary>
    public static string LaunchAndExit(int aliveWaitSeconds = 25)
    {
        if (!HasPending()) return "没有待换的更新包。";

        Directory.CreateDirectory(WorkDir);
        // The script waits up to 60 seconds for this pid, backs up into rollback only the existing
        // files the payload will overwrite, copies the payload over the app folder, then deletes
        // the stamp and relaunches. It polls for the stamp twice a second, so 25 seconds gives 50
        // checks. On failure it copies the backups back; files the payload newly added stay in
        // place.
        var script = Path.Combine(WorkDir, "apply.ps1");
        var log = Path.Combine(WorkDir, "apply.log");
        // The BOM makes Windows PowerShell read the script as UTF-8, so the non-ASCII log messages
        // survive.
        File.WriteAllText(script, ApplyScript(aliveWaitSeconds), new UTF8Encoding(true));

        // This method only starts the script and does not end the process itself; the caller has
        // to shut the program down, or the script's wait runs out and it exits with code 2 without
        // copying anything.
        var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
        { UseShellExecute = false, CreateNoWindow = true };
        try
        {
            Process.Start(psi);
            Program.Log("[update:apply] 换文件脚本已启动 " + script + "，日志 " + log);
            return "正在换文件，程序马上退出，好了会自己再打开。";
        }
        catch (Exception ex)
        {
            Program.Log("[update:apply] " + ex.Message);
            return "换文件脚本没起来：" + ex.Message + "（安装目录没动，可以手动解压覆盖）";
        }
    }

    /// <summary>PowerShell 单引号字符串里的单引号要写两遍。</summary>
    static string Ps(string s) => s.Replace("'", "''");

    /// <summary>
    /// 换文件小程序的源码，PowerShell。单独生成是为了能独立演练：
    /// 把路径指到临时目录，不碰真装着的程序。
    /// </summary>
    internal static string ApplyScript(int aliveWaitSeconds) => $@"$ErrorActionPreference = 'Continue'
$AppDir = '{Ps(AppDir)}'
$Payload = '{Ps(PayloadDir)}'
$Rollback = '{Ps(RollbackDir)}'
$Work = '{Ps(WorkDir)}'
$Pending = '{Ps(PendingFile)}'
$Stamp = '{Ps(StampFile)}'
$Exe = '{DefaultExe}'
$WaitPid = {Environment.ProcessId}
$AliveWait = {aliveWaitSeconds}
$Log = Join-Path $Work 'apply.log'
function Say($m) {{ ((Get-Date -Format 'HH:mm:ss') + ' ' + $m) | Add-Content -Path $Log -Encoding UTF8 }}
function Launch($dir, $exe) {{
    try {{ Start-Process -FilePath (Join-Path $dir $exe) -WorkingDirectory $dir -ErrorAction Stop | Out-Null }}
    catch {{ Say (""起不来 "" + $exe + ""："" + $_.Exception.Message) }}
}}

Say ""开始换文件：$AppDir""
# 1) 等原进程退干净，否则 exe 被锁着拷不进去
for ($i = 0; $i -lt 120; $i++) {{
    if (-not (Get-Process -Id $WaitPid -ErrorAction SilentlyContinue)) {{ break }}
    Start-Sleep -Milliseconds 500
}}
if (Get-Process -Id $WaitPid -ErrorAction SilentlyContinue) {{ Say ""原进程还在，先不停；这次不换""; exit 2 }}

# 2) 备份要被动到的同名文件（新包没有的文件一律不碰，库和设置都在 %APPDATA%，不在这儿）
if (Test-Path $Rollback) {{ Remove-Item $Rollback -Recurse -Force }}
New-Item -ItemType Directory -Path $Rollback -Force | Out-Null
Get-ChildItem $Payload -Recurse -File | ForEach-Object {{
    $rel = $_.FullName.Substring($Payload.Length).TrimStart('\')
    $target = Join-Path $AppDir $rel
    if (Test-Path $target) {{
        $bak = Join-Path $Rollback $rel
        New-Item -ItemType Directory -Path (Split-Path $bak) -Force | Out-Null
        Copy-Item $target $bak -Force
    }}
}}
Say (""备份了 "" + (Get-ChildItem $Rollback -Recurse -File | Measure-Object).Count + "" 个文件"")

# 3) 换新的
Copy-Item (Join-Path $Payload '*') $AppDir -Recurse -Force
if (-not (Test-Path (Join-Path $AppDir $Exe))) {{ Say (""换完找不到 "" + $Exe + ""，等不到起床就回滚"") }}

# 4) 起来新版本，等它留「起得来」的记号；等不到就回滚
if (Test-Path $Stamp) {{ Remove-Item $Stamp -Force }}
Launch $AppDir $Exe
$ok = $false
for ($i = 0; $i -lt $AliveWait * 2; $i++) {{
    Start-Sleep -Milliseconds 500
    if (Test-Path $Stamp) {{ $ok = $true; break }}
}}
if ($ok) {{
    Remove-Item $Pending -Force -ErrorAction SilentlyContinue
    Say ""新版本起来了，更新完成""
    exit 0
}}
Say ""没等到新版本起床，回滚老文件""
Copy-Item (Join-Path $Rollback '*') $AppDir -Recurse -Force
Launch $AppDir $Exe
Say ""已回滚并重新打开老版本""
exit 1";

    // =====================================================================
    // 热更 —— 换皮肤不用重启
    // =====================================================================

    /// <summary>下载热更包，解压到覆盖层目录，当场套用皮肤。</summary>
    public static async Task<string> ApplyHotfixAsync(Info info, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(info.HotfixUrl)) return "这份清单没有热更包（只有整包更新）。";
        if (string.IsNullOrWhiteSpace(info.HotfixSha256)) return "清单里没给热更包的校验码，没有换。";
        try
        {
            var zip = Path.Combine(StagingDir, "hotfix.zip");
            Directory.CreateDirectory(StagingDir);
            if (info.HotfixUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the package download, the whole hotfix body is read into memory and no
                // progress is reported.
                using var resp = await Http.GetAsync(info.HotfixUrl, cancel);
                resp.EnsureSuccessStatusCode();
                await File.WriteAllBytesAsync(zip, await resp.Content.ReadAsByteArrayAsync(cancel), cancel);
            }
            else File.Copy(info.HotfixUrl, zip, true);

            var hash = Sha256(zip);
            // On a mismatch the zip stays in staging and the overlay folder and loaded skin are
            // left untouched.
            if (!string.Equals(hash, info.HotfixSha256, StringComparison.OrdinalIgnoreCase))
                return $"热更包校验码不对（{hash[..12]} ≠ {info.HotfixSha256[..12]}），没有换。";

            // The old overlay files are removed before extraction, but a dictionary already merged
            // into the application stays active until ReloadOverlay runs.
            if (Directory.Exists(OverlayDir)) Directory.Delete(OverlayDir, true);
            Directory.CreateDirectory(OverlayDir);
            ZipFile.ExtractToDirectory(zip, OverlayDir);
            // Written after extraction, so it overwrites any from.json inside the zip; it records
            // the forVersion that ReloadOverlay checks.
            File.WriteAllText(Path.Combine(OverlayDir, "from.json"),
                JsonSerializer.Serialize(new { version = info.Version, hotfixFor = info.HotfixFor, sha256 = hash }));

            var reload = ReloadOverlay();
            return "热更包已就位（" + hash[..12] + "），当场生效：" + reload;
        }
        catch (Exception ex) { return "热更没成：" + ex.Message + "（程序本体没动）"; }
    }

    /// <summary>
    /// The single dictionary this class has merged in; DropOverlay removes exactly this instance,
    /// so the base theme dictionaries are never touched.
    /// </summary>
    static ResourceDictionary? _overlay;

    /// <summary>
    /// 把覆盖层的 theme.xaml 套到应用上。重载时先摘掉旧的，免得同名 key 重复盖来盖去。
    /// 控件背后的 DynamicResource 会跟着变 = 「换皮肤不用重启」。
    /// </summary>
    public static string ReloadOverlay()
    {
        var dicts = Application.Current.Resources.MergedDictionaries;
        var file = Path.Combine(OverlayDir, "theme.xaml");
        if (!File.Exists(file))
        {
            DropOverlay();
            return "hotfix 里没有 theme.xaml，皮肤没变";
        }

        // 热更包只保证「盖在它自称依赖的那个本体版本之上」，版本不对就不碰，
        // 硬套会因为引用的 key 在新版里已经不存在而把界面捅坏。
        var expect = ReadHotfixFor();
        // A null expectation, from a missing from.json or a missing forVersion, applies the skin
        // unconditionally; otherwise the strings must match exactly, so "0.5" does not match
        // "0.5.0".
        if (expect != null && expect != Version)
        {
            DropOverlay();
            return $"这份热更是给 {expect} 用的，本机是 {Version}，没有套用";
        }

        try
        {
            using var fs = File.OpenRead(file);
            // A root other than a ResourceDictionary returns before DropOverlay, so any previously
            // applied overlay stays in effect.
            if (XamlReader.Load(fs) is not ResourceDictionary rd)
                return "theme.xaml 不是资源字典，没有套用";

            // The new dictionary is added last, and WPF searches merged dictionaries from last to
            // first, so its keys take precedence over same-named keys in earlier ones.
            DropOverlay();
            dicts.Add(rd);
            _overlay = rd;
            return $"已套用热更皮肤（{rd.Count} 项资源盖在当前皮肤上）";
        }
        catch (Exception ex) { Program.Log("[update:overlay] " + ex.Message); return "热更皮肤读不了，继续用原来的：" + ex.Message; }
    }

    static void DropOverlay()
    {
        if (_overlay == null) return;
        Application.Current.Resources.MergedDictionaries.Remove(_overlay);
        _overlay = null;
    }

    static string? ReadHotfixFor()
    {
        try
        {
            var f = Path.Combine(OverlayDir, "from.json");
            if (!File.Exists(f)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            // A JSON null gives null, and a non-string value makes GetString throw, which the
            // catch also turns into null, so either case means no version restriction.
            return doc.RootElement.TryGetProperty("hotfixFor", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>启动时调用：有覆盖层就套上（牌子已经亮过了，静默）。</summary>
    public static string LoadOverlayAtStartup()
    {
        // Checking the file first skips ReloadOverlay and its log line when no hotfix has ever
        // been applied.
        if (!File.Exists(Path.Combine(OverlayDir, "theme.xaml"))) return "没有热更皮肤";
        var msg = ReloadOverlay();
        Program.Log("[update:overlay] " + msg);   // 记一笔，不弹窗——牌子启动时已经亮过一次了
        return msg;
    }

    public static string StatusLine()
    {
        var ch = Channel;
        // Both flags come from files on disk, so the overlay note reflects whether theme.xaml is
        // present, not whether ReloadOverlay accepted it.
        var pend = HasPending() ? "，有一个待换的更新包（下次退出时换上）" : "";
        var ov = File.Exists(Path.Combine(OverlayDir, "theme.xaml")) ? "，已套热更皮肤" : "";
        return $"当前 v{Version}；渠道：{(string.IsNullOrWhiteSpace(ch) ? "没配" : ch)}{pend}{ov}";
    }
}
