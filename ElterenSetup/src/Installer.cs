/*
 * Installs and uninstalls a self-contained app for the current user from one exe. Main picks a
 * mode from the arguments, and any exception there becomes exit code 1. Install unpacks the
 * embedded zip into a folder and creates shortcuts. It then writes install.json with the shortcut
 * paths and adds an uninstall entry under HKCU. Uninstall works only on a folder holding
 * install.json, and it reads the recorded shortcuts before deleting the folder. The registry key
 * name lives in the static RegKey, which Main may change before either path runs.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace Elteren.Setup;

/// <summary>
/// 「游山·音乐」的安装程序——装到用户自己目录里。
///
/// 它本身不带程序文件：构建的时候把 dotnet publish 的产出压成
/// payload.zip，嵌进本程序集的资源段；双击安装时才解开。这样只发一个 exe。
///
/// 图形界面走 WinForms，命令行模式（--quiet ...）就装在同一个程序体里。
///
/// 命令行：
///   (不带参数)        打开安装界面
///   --quiet ...       解压 + 写快捷方式 + 写卸载记录；没有弹窗，看退出码
///   --uninstall       打开卸载界面
///   --uninstall --quiet 不弹窗删掉
///    --target 目录      装到哪里（给定就不问）
///    --app-exe 名字     装完要关联到的程序文件名（默认 Elteren.exe）
///   --no-shortcut     只解压，不建快捷方式
///   --no-registry     不写卸载记录
///   --reg-name 名字    卸载记录叫什么键名（Software\Microsoft\Windows\CurrentVersion\Uninstall\<名字>，
///                      默认 ElterenMusic）
///   --shortcut-dir 目录 建快捷方式到这个目录下而不是桌面+开始菜单
/// </summary>
internal static class Installer
{
    // 卸载记录在注册表里的默认位置（「设置 → 应用」里列出的那一项）
    private const string DefaultRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElterenMusic";
    private const string AppName = "游山·音乐";

    /// <summary>
    /// Set once in Main from --reg-name, before Install, Uninstall and WriteRegistry read it, so
    /// all three use the same key.
    /// </summary>
    private static string RegKey { get; set; } = DefaultRegKey;

    [STAThread]
    private static int Main(string[] args)
    {
        // Exit codes across the program: 0 done, 1 error or partial uninstall, 2 cancelled by the
        // user, 3 quiet install into a foreign non-empty folder, 4 no install record, 5 folder
        // without install.json.
        var quiet = args.Contains("--quiet");
        var regName = Value(args, "--reg-name");
        if (!string.IsNullOrEmpty(regName))
            RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + regName;
        try
        {
            return args.Contains("--uninstall") ? Uninstall(quiet, args) : Install(quiet, args);
        }
        catch (Exception e)
        {
            if (quiet) { Console.Error.WriteLine("[setup] 失败：" + e.Message); return 1; }
            MessageBox.Show(e.Message, "装不上", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    private static int Install(bool quiet, string[] args)
    {
        // The payload is read before any dialog, so an exe without the resource fails at once
        // instead of after the user has picked a folder.
        var payload = ReadPayload();
        var appExe = Value(args, "--app-exe") ?? "Elteren.exe";
        var target = Value(args, "--target") ?? DefaultTarget();

        if (!quiet)
        {
            using var picker = new FolderBrowserDialog
            {
                Description = "把「游山·音乐」装到哪个目录（建议留在下面这个默认位置，程序以后自己换更新文件才不用提权）",
                SelectedPath = target,
                ShowNewFolderButton = true,
            };
            if (picker.ShowDialog() != DialogResult.OK) return 2;  // 取消 = 什么都没开始，返回 2
            target = picker.SelectedPath;
        }
        // For example, "C:\Apps\Yu\" becomes "C:\Apps\Yu". That is the same form Uninstall and
        // RemoveShortcuts later compare against.
        target = Path.GetFullPath(target).TrimEnd('\\');

        Directory.CreateDirectory(target);
        // 目录里已经有东西、又没有 install.json：不是本程序装的，先问一声
        var marker = Path.Combine(target, "install.json");
        // A folder from an earlier install already has install.json, so reinstalling over it
        // passes without asking. Extract then overwrites files that have the same names.
        if (!File.Exists(marker) && Directory.GetFileSystemEntries(target).Length > 0)
        {
            if (quiet)
            {
                Console.Error.WriteLine($"[setup] 目标目录里已经有 {Directory.GetFileSystemEntries(target).Length} 项别的东西，且不是本程序装的：{target}");
                return 3;
            }
            if (MessageBox.Show($"{target}\n\n这个目录里已经有 {Directory.GetFileSystemEntries(target).Length} 项东西，而且看不出是本程序装的。\n继续会往里面加文件（不会删你原有的东西）。要继续吗？",
                    "目录不是空的", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 2;
        }

        Extract(payload, target);
        var version = typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var noShortcut = args.Contains("--no-shortcut");
        var shortcuts = new List<string>();
        if (!noShortcut)
            foreach (var path in ShortcutPaths(args)) shortcuts.Add(Shortcut(path, target, appExe));

        // The marker is written after extraction and shortcuts, so it records what was really
        // created. Uninstall requires it and deletes only the shortcuts named here.
        File.WriteAllText(marker, JsonSerializer.Serialize(new
        {
            app = AppName,
            version,
            installedAt = DateTime.Now.ToString("O"),
            appExe,
            target,
            shortcuts,  // 卸载才清得掉
        }, new JsonSerializerOptions { WriteIndented = true }));

        var noRegistry = args.Contains("--no-registry");
        if (!noRegistry) WriteRegistry(target, appExe, version);

        var shortcutMsg = noShortcut ? "没建" : $"{shortcuts.Count} 个";
        var regMsg = noRegistry ? "没写（--no-registry）" : "已写进「设置 → 应用」里的 游山·音乐";
        var done =
            $"装好了：{target}\n版本 v{version}\n快捷方式 {shortcutMsg}\n卸载记录 {regMsg}";

        if (quiet) { Console.WriteLine("[setup] " + done.Replace("\n", " | ")); return 0; }
        if (MessageBox.Show(done + "\n\n要不要现在打开？", "装好了",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            Launch(target, appExe);
        return 0;
    }

    private static int Uninstall(bool quiet, string[] args)
    {
        // --target takes precedence; otherwise the folder comes from InstallLocation in the
        // uninstall key that WriteRegistry filled.
        var target = Value(args, "--target") ?? Registry.CurrentUser
            .OpenSubKey(RegKey)?.GetValue("InstallLocation") as string;
        if (string.IsNullOrWhiteSpace(target))
        {
            if (!quiet) MessageBox.Show("本机没有这台程序装过的记录（可能装在别处，或者被直接删过）。",
                "没什么可卸载", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 4;
        }

        if (!quiet)
        {
            using var picker = new FolderBrowserDialog
            {
                Description = "确认要删掉的目录（这里面只有程序文件；你的曲库和设置在 %APPDATA%\\Elteren，不会动）",
                SelectedPath = target,
            };
            if (picker.ShowDialog() != DialogResult.OK) return 2;
            target = picker.SelectedPath;
        }
        var marker = Path.Combine(target, "install.json");
        if (!File.Exists(marker))
        {
            if (!quiet) MessageBox.Show("这个目录里没有 install.json，不敢删——不是本程序装的。", "先停手",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 5;
        }

        // The shortcut list must be read before the folder, and install.json with it, is deleted.
        var mine = RecordedShortcuts(marker);
        // A failed delete (a file still in use) is reported after the shortcuts are removed;
        // install.json is written back and the registry entry stays, so the uninstall can be run
        // again.
        var markerText = File.ReadAllText(marker);
        string? failed = null;
        try { Directory.Delete(target, recursive: true); }
        catch (Exception e)
        {
            failed = e.Message;
            Console.Error.WriteLine("[setup] 目录没删干净：" + e.Message);
            try { File.WriteAllText(marker, markerText); } catch { }
        }
        // Shortcuts are removed even when the folder delete failed. Their targets are checked by
        // path only, so a leftover folder doesn't change the result.
        var swept = RemoveShortcuts(mine, target);
        if (failed != null)
        {
            if (!quiet) MessageBox.Show($"{target} 没删干净：{failed}\n多半是程序还开着。关掉它再卸载一次。", "没卸干净",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        if (quiet) { Console.WriteLine($"[setup] 已卸载：{target} | 快捷方式删掉 {swept.removed} 个" + (swept.skipped.Count > 0 ? $"，没敢动 {swept.skipped.Count} 个：" + string.Join(" / ", swept.skipped) : "")); }
        else
            MessageBox.Show($"已删掉 {target}\n快捷方式删掉 {swept.removed} 个" +
                (swept.skipped.Count > 0 ? "\n这些不是本程序建的，没动：\n" + string.Join("\n", swept.skipped) : "") +
                "\n曲库和设置还在 %APPDATA%\\Elteren，想留就留，想清就自己删。",
                "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The registry entry is removed last, once the folder is gone. A missing key, as after
        // --no-registry, is not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, throwOnMissingSubKey: false); } catch { }
        return 0;
    }

    /// <summary>install.json 里记下的：这一台建过哪些快捷方式。读不出来返回空集（不动任何快捷方式）。</summary>
    private static List<string> RecordedShortcuts(string markerFile)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(markerFile));
            // Null entries become "" and are dropped. A non-string entry makes GetString throw,
            // and that, like a parse error, yields an empty list, so no shortcut is touched.
            return doc.RootElement.TryGetProperty("shortcuts", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : new();
        }
        catch (Exception e) { Console.Error.WriteLine("[setup] install.json 读不出来：" + e.Message); return new(); }
    }

    /// <summary>
    /// 只删「这一次安装本来建的、指向刚删掉的这个目录的」快捷方式。
    /// 记录里的快捷方式已经不存在的：跳过。
    /// </summary>
    private static (int removed, List<string> skipped) RemoveShortcuts(List<string> mine, string target)
    {
        var skipped = new List<string>();
        var removed = 0;
        // This note goes into skipped so the final message explains why nothing was removed.
        if (mine.Count == 0) skipped.Add("这次安装没记录建过快捷方式，桌面/开始菜单的东西都不动");
        var root = Path.GetFullPath(target).TrimEnd('\\');
        foreach (var lnk in mine)
        {
            // A recorded shortcut that no longer exists is neither counted nor reported.
            if (!File.Exists(lnk)) continue;
            var to = ShortcutTarget(lnk);
            if (to == null) { skipped.Add(Path.GetFileName(lnk) + "：读不出指向，没删"); continue; }
            // A shortcut is deleted only if its target path lies inside the install folder,
            // compared case-insensitively; the separator keeps a sibling such as C:\x\app2 out.
            if (!to.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { skipped.Add(Path.GetFileName(lnk) + " 指向 " + to + "，不是这次装的目录，没删"); continue; }
            // Example: with root C:\x\app, a target of C:\x\app\Elteren.exe passes the check above
            // and is deleted, while C:\x\app2\Elteren.exe is reported and kept.
            try { File.Delete(lnk); removed++; }
            catch (Exception e) { skipped.Add(Path.GetFileName(lnk) + " 没删掉：" + e.Message); }
        }
        return (removed, skipped);
    }

    /// <summary>
    /// 读出 .lnk 实际指向的目标（不解析，直接让 WScript.Shell 读）。
    /// 读不出来（.lnk 坏了/被占用）返回 null，交给调用方决定怎么算。
    /// </summary>
    private static string? ShortcutTarget(string lnk)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return null;
            // Late-bound COM call: CreateShortcut on an existing .lnk path loads it, and
            // TargetPath returns the path it points to.
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic s = shell.CreateShortcut(lnk);
            return (string)s.TargetPath;
        }
        catch { return null; }
    }

    /// <summary>
    /// This is a lazy iterator. The --shortcut-dir folder is created only when Install starts
    /// enumerating, and never under --no-shortcut.
    /// </summary>
    static IEnumerable<string> ShortcutPaths(string[] args)
    {
        var dir = Value(args, "--shortcut-dir");
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
            yield return Path.Combine(dir, "游山·音乐.lnk");
        }
        else
        {
            // Without --shortcut-dir there are two shortcuts, one on the desktop and one in the
            // per-user Start Menu under roaming AppData.
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "游山·音乐.lnk");
#pragma warning disable CA1416
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Windows\Start Menu\Programs\游山·音乐.lnk");
#pragma warning restore CA1416
        }
    }

    private static Stream ReadPayload()
    {
        var asm = typeof(Installer).Assembly;
        // Embedded resource names carry a namespace prefix, so the match is by suffix,
        // case-insensitive; the first match wins.
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("这个安装程序里没有载荷包。请用 tools/release.mjs 生成（它会先把 publish 目录压成 payload.zip 再构建）。");
        return asm.GetManifestResourceStream(name)!;
    }

    /// <summary>默认装到哪：放在用户自己的地盘上，程序以后自己换更新文件才不用提权。</summary>
    private static string DefaultTarget() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "游山音乐");

    private static void Extract(Stream payload, string target)
    {
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            // 抢在 Path.Combine 之前把 / 换掉：载荷条目永远是 / 分隔（zip 规范，publish 的产出就是）
            var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimStart('/', '\\');
            // Directory entries end in a separator and are skipped; their folders are created from
            // each file's parent below.
            if (rel.Length == 0 || rel.EndsWith(Path.DirectorySeparatorChar.ToString())) continue;
            var dest = Path.GetFullPath(Path.Combine(target, rel));
            // An entry such as "../x.dll" resolves outside target and stops the install with an
            // exception. Files extracted before it stay on disk.
            if (!dest.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("载荷里有个跑出去的路径：" + entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

#pragma warning disable CA1416   // Windows only；WScript.Shell 是这台机器固有的
    private static string Shortcut(string path, string target, string appExe)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("这台机器上建不了快捷方式（没有 WScript.Shell）");
        dynamic shell = Activator.CreateInstance(t)!;
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = Path.Combine(target, appExe);
        link.WorkingDirectory = target;
        // ",0" selects the first icon resource inside the app exe.
        link.IconLocation = Path.Combine(target, appExe) + ",0";
        link.Description = AppName;
        link.Save();
        return path;  // 回填卸载记录：卸载删的只认记录，不凭空猜
    }
#pragma warning restore CA1416

    private static void WriteRegistry(string target, string appExe, string version)
    {
#pragma warning disable CA1416
        // HKCU, so writing the entry needs no elevation.
        using var k = Registry.CurrentUser.CreateSubKey(RegKey);
        k.SetValue("DisplayName", AppName);
        k.SetValue("DisplayVersion", version);
        k.SetValue("Publisher", "garnevio");
        k.SetValue("InstallLocation", target);
        k.SetValue("DisplayIcon", Path.Combine(target, appExe));
        // Quoted because the setup exe's path may contain spaces. A custom --reg-name is passed on,
        // so the uninstall started from the app list looks under this same key.
        var regName = RegKey == DefaultRegKey ? "" : $" --reg-name \"{RegKey.Substring(RegKey.LastIndexOf('\\') + 1)}\"";
        // Both uninstall commands point at the setup exe at the path it is running from now.
        k.SetValue("UninstallString", $"\"{Application.ExecutablePath}\" --uninstall{regName}");
        k.SetValue("QuietUninstallString", $"\"{Application.ExecutablePath}\" --uninstall --quiet{regName}");
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // NoRepair hides the repair option in the app list; the size is reported as 0.
        k.SetValue("EstimatedSize", 0, RegistryValueKind.DWord);
#pragma warning restore CA1416
    }

    private static void Launch(string target, string appExe)
    {
        try { Process.Start(new ProcessStartInfo(Path.Combine(target, appExe)) { UseShellExecute = true }); }
        catch (Exception e) { Console.Error.WriteLine("[setup] 没能自己打开：" + e.Message); }
    }

    private static string? Value(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        // Only the first occurrence counts; a flag given as the last argument, with no value after
        // it, yields null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
