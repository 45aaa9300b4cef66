/*
 * Three console self-checks, each printing lines with a bracket tag. RunSchemaMig builds a
 * throwaway old-shape library at the ELTEREN_LIBRARY path and runs Schema.Ensure. It then reopens
 * the file read-only on a fresh connection to count what the migration kept, and runs Ensure a
 * second time. RunRemoteAdd needs an existing library copy, shows an off-screen MainWindow, and
 * awaits its remote-add sequence once the dispatcher is idle, then shuts the app down.
 * RunSftpCheck parses an SFTP address, lists its entries, mirrors up to two of them twice to test
 * incremental pulls, and deletes the mirror directory in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Elteren;

public partial class App : Application
{
    /// <summary>
    /// 验旧库迁移：造一份仿老库 → 跑一次 Ensure → 用新连接查结果 → 再跑一遍看无需改动
    /// </summary>
    private static void RunSchemaMig()
    {
        // 在 ELTEREN_LIBRARY 指的临时库里造一份“仿老库”，别碰真用户库：location 主键只有 (path)，
        // 还有一条 mirrors 目录下的旧镜像来源行、路径一半 '/' 一半 '\'
        var p = Environment.GetEnvironmentVariable("ELTEREN_LIBRARY");
        // The next lines delete whatever file this names, along with its -wal and -shm companions,
        // so a blank value stops the run.
        if (string.IsNullOrWhiteSpace(p))
        {
            Console.WriteLine("[mig] 拒绝运行：必须用 ELTEREN_LIBRARY 指一个临时库文件");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Delete errors are swallowed so that a missing or locked file does not abort the run.
        try { File.Delete(p); } catch { }
        foreach (var s in new[] { "-wal", "-shm" }) try { File.Delete(p + s); } catch { }

        // A local source rooted under the cache's mirrors folder, with a trailing backslash,
        // mimics a mirror stored as kind local. The check below expects no such local row after
        // migration.
        var mirrorPathBefore = Path.Combine(Library.CacheDir, "mirrors", "mig-probe") + "\\";
        // Disposing the connection at the end of this block closes it before Ensure runs, so
        // Ensure sees only what is on disk.
        using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = p, Mode = SqliteOpenMode.ReadWriteCreate }.ToString()))
        {
            void Run(string sql) { using var s = conn.CreateCommand(); s.CommandText = sql; s.ExecuteNonQuery(); }
            conn.Open();
            // This is the old layout: location is keyed by path alone, and schema_version is 3.
            Run("""
                CREATE TABLE asset(fingerprint TEXT PRIMARY KEY, kind TEXT NOT NULL, title TEXT NOT NULL,
                    norm_title TEXT NOT NULL, size INTEGER NOT NULL, mtime_ms INTEGER NOT NULL,
                    added_at INTEGER NOT NULL, updated_at INTEGER NOT NULL, duration_ms INTEGER);
                CREATE TABLE source(id TEXT PRIMARY KEY, kind TEXT NOT NULL, root TEXT NOT NULL,
                    label TEXT NOT NULL, added_at INTEGER NOT NULL);
                CREATE TABLE location(path TEXT PRIMARY KEY, fingerprint TEXT NOT NULL,
                    source_id TEXT NOT NULL, missing INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
                INSERT INTO meta(key, value) VALUES('schema_version', '3');
                """);
            Run($"INSERT INTO source(id, kind, root, label, added_at) VALUES('local:A', 'local', 'A', 'A', 1),('local:B', 'local', 'B', 'B', 2),('local:M', 'local', '{mirrorPathBefore}', '镜像', 3);");
            Run("INSERT INTO asset(fingerprint, kind, title, norm_title, size, mtime_ms, added_at, updated_at, duration_ms) VALUES('fp1', 'audio', '一首', '一首', 5, 0, 1, 1, 0),('fp2', 'audio', '两首', '两首', 5, 0, 1, 1, 0);");
            // 两种坏味道叠在一起：① 两个来源各一条同相对路径 ② 同来源分隔符混着来的一对
            Run(@"INSERT INTO location(path, fingerprint, source_id, missing) VALUES('专辑A\same.mp3', 'fp1', 'local:A', 0),('专辑A/same.mp3', 'fp2', 'local:B', 0),('x\1.mp3', 'fp1', 'local:A', 0),('x/1.mp3', 'fp1', 'local:A', 1);");
            // Before migration this should print only "path".
            Console.WriteLine("[mig] 老形状 pk=[" + string.Join("+", Schema.PrimaryKeyColumns(conn, "location")) + "] location=4 来源=3");
        }

        var log = Schema.Ensure();
        Console.WriteLine("[mig] 迁移说：" + log);

        // —— 用**全新连接**看持久化结果 ——
        using var check = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = p, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private }.ToString());
        // A null scalar becomes 0, so a count query always yields an int.
        int Ask(string sql) { using var s = check.CreateCommand(); s.CommandText = sql; return Convert.ToInt32(s.ExecuteScalar() ?? 0); }
        check.Open();
        var after = string.Join("+", Schema.PrimaryKeyColumns(check, "location"));
        // Both rows normalise to the same string and can only coexist if the new key includes
        // source_id.
        var bothToTheSame = Ask("SELECT count(*) FROM location WHERE replace(path, '\\', '/') = '专辑A/same.mp3'");   // 两个来源：两条都该在
        // LIKE 'x/%' runs after the backslash replacement, so both original spellings match it.
        var leftover = Ask("SELECT count(*) FROM location WHERE source_id = 'local:A' AND replace(path, '\\', '/') LIKE 'x/%'"); // 同来源 `x\1` `x/1`：只剩一条
        var mirrorSources = Ask("SELECT count(*) FROM source WHERE kind = 'mirror'");
        var localMirror = Ask($"SELECT count(*) FROM source WHERE kind = 'local' AND root LIKE '%mirrors%'");
        // This counts every *.bak.db file in the library's folder. Backups from earlier runs are
        // not deleted above, so they count too.
        var backups = Directory.GetFiles(Path.GetDirectoryName(p)!, "*.bak.db").Length;
        // Column order matters here: only "source_id+path" passes.
        Console.WriteLine($"[mig] 新主键=[{after}] 改对了={after == "source_id+path"}");
        Console.WriteLine($"[mig] 两个来源各留一条同路径={bothToTheSame == 2}（实得 {bothToTheSame}）");
        // 实得那条该是没失联的
        Console.WriteLine($"[mig] 同一来源两种斜杠合成一条={leftover == 1}（实得 {leftover}，留下的是没失联那条）");
        Console.WriteLine($"[mig] 镜像目录认身份={mirrorSources == 1} 还冒充 local={localMirror} 应为 0");
        Console.WriteLine($"[mig] 动手前留了备份={backups >= 1} 备份数={backups}");
        // Ensure is run on the already-migrated file, so its log should report no changes.
        Console.WriteLine("[mig] 再跑一次应当无需改动：" + Schema.Ensure());
    }

    private void RunRemoteAdd()
    {
        // 这条会存远程源、拉文件、扫入库，所以先用 ELTEREN_LIBRARY 指一个库副本，别对着真曲库开
        var p = Environment.GetEnvironmentVariable("ELTEREN_LIBRARY");
        // Unlike the migration check, this requires the file to already exist, because it works on
        // a copy.
        if (string.IsNullOrWhiteSpace(p) || !File.Exists(p))
        {
            Console.WriteLine("[remote] 拒绝运行：这条会存远程源、拉文件、扫入库，务必 ELTEREN_LIBRARY 指一个库副本");
            Shutdown();
            return;
        }
        var addr = Arg(Environment.GetCommandLineArgs(), "--remoteadd") ?? "";
        // Arg gives null for an absent flag, and ?? "" turns that into the blank case.
        if (string.IsNullOrWhiteSpace(addr)) { Console.WriteLine("usage: --remoteadd <地址> [--user 账号] [--pass 密码]"); Shutdown(); return; }
        var user = Arg(Environment.GetCommandLineArgs(), "--user") ?? "";
        var pass = Arg(Environment.GetCommandLineArgs(), "--pass") ?? "";
        // The password is never printed; only whether one was given.
        Console.WriteLine($"[remote] 地址={addr} 账号={(user.Length == 0 ? "(空)" : user)} 凭据={(pass.Length > 0 ? "密码（内容不回显）" : "无凭据")}");
        // The window is really shown but placed far off screen, not activated, and kept off the
        // taskbar.
        var win = new MainWindow { ShotMode = true, ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000 };
        win.Show();
        // ApplicationIdle defers the sequence until the window's queue is idle. The finally block
        // shuts the app down through the application dispatcher on both success and failure.
        win.Dispatcher.BeginInvoke(async () =>
        {
            try { Console.WriteLine(await win.RemoteAddSequenceAsync(addr, user, pass)); }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally { Dispatcher.Invoke(Shutdown); }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// SFTP 真机探针：列目录 → 拉前两条镜像 → 再镜像一次看增量不重下，最后清掉镜像目录（不碰 library.db）
    ///
    ///   --sftpcheck sftp://&lt;ip&gt;/&lt;绝对路径&gt; --sftpuser &lt;用户&gt;
    ///                 (--sftpkey &lt;私钥路径&gt; | --sftppass &lt;密码&gt;)
    /// </summary>
    private static void RunSftpCheck(string[] args)
    {
        var url = Arg(args, "--sftpcheck") ?? "";
        var user = Arg(args, "--sftpuser") ?? "";
        var key = Arg(args, "--sftpkey");
        var pass = Arg(args, "--sftppass");
        if (string.IsNullOrWhiteSpace(url))
        {
            Console.WriteLine("usage: --sftpcheck sftp://<ip>/<绝对路径> --sftpuser <用户> (--sftpkey <私钥路径> | --sftppass <密码>)");
            return;
        }
        // A key path wins over a password and gets a "key:" prefix. For example, --sftpkey " id "
        // gives "key:id". With neither flag the secret is "".
        var secret = string.IsNullOrWhiteSpace(key) ? pass ?? "" : "key:" + key!.Trim();

        Console.WriteLine($"[sftp-real] 地址={url} 用户={(string.IsNullOrWhiteSpace(user) ? "(空→按本机用户名兜底)" : user)} " +
                          $"凭据={(secret.StartsWith("key:") ? "私钥文件" : secret.Length > 0 ? "密码" : "无")}（内容不回显）");
        var store = RemoteStore.Parse(url, user ?? "", secret, out var why);
        Console.WriteLine($"[sftp-parse] kind={store?.Kind} url={store?.Url} id={store?.Id} err={why} " +
                            $"ok={store != null && store.Kind == StoreKind.Sftp}");
        // Parse returns null and puts its reason in why, which was already printed.
        if (store == null) return;

        var sw = Stopwatch.StartNew();
        List<RemoteStore.Entry> entries;
        long tList;
        // List runs on a pool thread and is waited on synchronously. Any failure ends the probe
        // before mirroring.
        try { entries = Task.Run(() => store.List()).GetAwaiter().GetResult(); tList = sw.ElapsedMilliseconds; }
        catch (Exception e) { Console.WriteLine($"[sftp-list] 真握手/列目录失败：{e.GetType().Name} {Trim(e.Message)}"); return; }

        // This is true when every relative path has a dot, and also when the list is empty.
        var all = entries.All(e => e.Rel.Contains('.'));
        var head = entries.Take(5).Select(e => e.Rel).ToList();
        // MtimeMs of 0 or less counts as no value; the rest are Unix milliseconds.
        var mtimes = entries.Where(e => e.MtimeMs > 0).Select(e => DateTime.UnixEpoch.AddMilliseconds(e.MtimeMs)).ToList();
        var nested = entries.Any(e => e.Rel.Contains('/') || e.Rel.Contains('\\'));
        Console.WriteLine($"[sftp-list] n={entries.Count} 用时={tList}ms 只收音频={all} 嵌套带目录={nested} " +
                            $"上限没撞={entries.Count < RemoteStore.MaxFiles}");
        Console.WriteLine($"[sftp-rel] [{string.Join(" ; ", head)}]");
        Console.WriteLine($"[sftp-mtime] 有值={mtimes.Count}/{entries.Count} 样例={(mtimes.Count > 0 ? mtimes[0].ToString("yyyy-MM-dd HH:mm:ss") : "无")} " +
                            $"不是今天={mtimes.Count == 0 || mtimes.All(d => d.Date != DateTime.UtcNow.Date)}");

        // At most the first two entries are pulled, which keeps the probe short.
        var picked = entries.Take(2).ToList();
        if (picked.Count == 0) { Console.WriteLine("[sftp-pull] 没有可拉的条目，跳过"); return; }
        try
        {
            sw.Restart();
            // The first call passes true and the second passes false. Each returned count is
            // printed as is.
            var pulled = Task.Run(() => store.Mirror(picked, true)).GetAwaiter().GetResult();
            var tPull = sw.ElapsedMilliseconds;
            var detail = picked.Select(e =>
            {
                // The local copy sits under MirrorDir, with the relative path's '/' converted to
                // the platform separator.
                var p = Path.Combine(store.MirrorDir, e.Rel.Replace('/', Path.DirectorySeparatorChar));
                var fi = File.Exists(p) ? new FileInfo(p) : null;
                // 拉下来的文件与远端 mtime 相差不到两秒，就算留住了
                bool mtimeKeeps = fi != null && Math.Abs((fi.LastWriteTimeUtc - DateTime.UnixEpoch.AddMilliseconds(e.MtimeMs)).TotalSeconds) < 2;
                // For example, "a.mp3=1024/1024 mtime留". A missing file prints an empty length and
                // "mtime丢".
                return $"{Path.GetFileName(e.Rel)}={fi?.Length}/{e.Size}{(mtimeKeeps ? " mtime留" : " mtime丢")}";
            });
            Console.WriteLine($"[sftp-pull] pulled={pulled} 用时={tPull}ms 明细=[{string.Join(" ", detail)}]");
            // 第二次增量判定：对方没变，pulled 应是 0
            var pulled2 = Task.Run(() => store.Mirror(picked, false)).GetAwaiter().GetResult();
            Console.WriteLine($"[sftp-inc] second={pulled2} 增量不重下={pulled2 == 0}");
        }
        catch (Exception e) { Console.WriteLine($"[sftp-pull] 失败：{e.GetType().Name} {Trim(e.Message)}"); }
        finally
        {
            try
            {
                // This runs even when pulling fails, removing the mirror folder recursively.
                if (Directory.Exists(store.MirrorDir)) Directory.Delete(store.MirrorDir, true);
                Console.WriteLine($"[sftp-clean] 镜像目录已清={!Directory.Exists(store.MirrorDir)} 曲库未写入=（这条探针不碰 library.db）");
            }
            catch (Exception e) { Console.WriteLine($"[sftp-clean] 没清掉：{e.Message}"); }
        }
    }

    /// <summary>
    /// Messages longer than 160 characters are cut to their first 160 plus an ellipsis, so a
    /// 200-character message becomes 161 characters.
    /// </summary>
    private static string Trim(string s) => s.Length > 160 ? s[..160] + "…" : s;
}
