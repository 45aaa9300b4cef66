/*
 * Brings the SQLite library database up to Version at startup and returns a one-line status.
 * Ensure allows one successful run per process, and DoEnsure opens a read-write connection in WAL
 * mode. A database without a source table gets the full Ddl and the current stamp. An older stamp
 * gets a backup, missing columns and tables, a transactional rebuild of location, mirror retagging
 * and then the new stamp. The stamp is written last, so a failure before it leaves the old version
 * recorded and the next call repeats the steps. Describe and PrimaryKeyColumns read the result
 * back for a status line.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Elteren;

/// <summary>
/// 数据库版本迁移 —— 只在启动时跑一次。
///
/// <para>
/// 旧库里有镜像来源被登记成 <c>local</c>，这里把历史遗留的行一次性收口，
/// 改回 <c>mirror</c>。
/// </para>
///
/// <para>
/// 为什么 <c>location</c> 的主键要从 <c>(path)</c> 改成 <c>(source_id, path)</c>：
/// 一首歌既从磁盘导入、又被点了下载，就合法地存在于<b>两条来源</b>底下。原来
/// 的主键让第一条独占整库，第二条登记不进去。改主键之后两条合法共存。
/// </para>
///
/// <para>
/// 改表前先 <c>BackupDatabase</c> 整库拷一份到库目录下
/// <c>library.v{旧版}-pre{新版}-{时间}.bak.db</c>；重建 <c>location</c> 在事务里做，
/// 中途报错整段作废，不会留一个半截的表。
/// </para>
/// </summary>
public static class Schema
{
    /// <summary>唯一一份权威口径。</summary>
    public const int Version = 4;

    /// <summary>
    /// Key of the meta row that holds the version as text; ReadStamp and Stamp both use it.
    /// </summary>
    private const string MetaKey = "wpf_schema";

    // DDL 只写 CREATE ... IF NOT EXISTS，所以重跑是空操作，
    // 新装库一次就落到最新结构。
    private const string Ddl = """
CREATE TABLE IF NOT EXISTS asset (
  fingerprint   TEXT PRIMARY KEY,
  kind          TEXT NOT NULL,
  title         TEXT NOT NULL,
  norm_title    TEXT NOT NULL,
  artist        TEXT,
  album         TEXT,
  album_artist  TEXT,
  disc_no       INTEGER,
  track_no      INTEGER,
  year          INTEGER,
  duration_ms   INTEGER,
  size          INTEGER NOT NULL,
  mtime_ms      INTEGER NOT NULL,
  codec         TEXT,
  bitrate       INTEGER,
  sample_rate   INTEGER,
  bit_depth     INTEGER,
  channels      INTEGER,
  has_cover     INTEGER NOT NULL DEFAULT 0,
  added_at      INTEGER NOT NULL,
  updated_at    INTEGER NOT NULL,
  genre         TEXT,
  cover_url     TEXT,
  meta_edited   INTEGER NOT NULL DEFAULT 0,
  enriched_at   INTEGER NOT NULL DEFAULT 0,
  py            TEXT
);
CREATE TABLE IF NOT EXISTS source (
  id       TEXT PRIMARY KEY,
  kind     TEXT NOT NULL,          -- local | network | remote | mirror
  root     TEXT NOT NULL,
  label    TEXT NOT NULL,
  added_at INTEGER NOT NULL,
  secret   TEXT
);
CREATE TABLE IF NOT EXISTS location (
  path        TEXT NOT NULL,
  fingerprint TEXT NOT NULL REFERENCES asset(fingerprint) ON DELETE CASCADE,
  source_id   TEXT NOT NULL,
  missing     INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (source_id, path)
);
CREATE TABLE IF NOT EXISTS progress (
  fingerprint TEXT PRIMARY KEY,
  position_ms INTEGER NOT NULL,
  duration_ms INTEGER,
  finished    INTEGER NOT NULL DEFAULT 0,
  updated_at  INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS favorite (
  fingerprint TEXT PRIMARY KEY,
  added_at    INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS lyric (
  fingerprint TEXT PRIMARY KEY,
  text        TEXT NOT NULL,
  source      TEXT NOT NULL DEFAULT 'manual',
  synced      INTEGER NOT NULL DEFAULT 0,
  updated_at  INTEGER,
  offset_ms   INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS play_event (
  id          INTEGER PRIMARY KEY AUTOINCREMENT,
  fingerprint TEXT NOT NULL,
  at          INTEGER NOT NULL,
  listened_ms INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS playlist (
  id         INTEGER PRIMARY KEY AUTOINCREMENT,
  name       TEXT NOT NULL,
  created_at INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS playlist_item (
  playlist_id INTEGER NOT NULL,
  fingerprint TEXT NOT NULL,
  ord         INTEGER NOT NULL,
  added_at    INTEGER NOT NULL,
  PRIMARY KEY (playlist_id, fingerprint)
);
CREATE TABLE IF NOT EXISTS enrich_cache (
  fingerprint TEXT NOT NULL,
  source      TEXT NOT NULL,
  payload     TEXT NOT NULL,
  fetched_at  INTEGER NOT NULL,
  PRIMARY KEY (fingerprint, source)
);
CREATE TABLE IF NOT EXISTS meta (
  key   TEXT PRIMARY KEY,
  value TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_asset_album  ON asset(album, disc_no, track_no);
CREATE INDEX IF NOT EXISTS idx_asset_artist ON asset(album_artist, artist);
CREATE INDEX IF NOT EXISTS idx_asset_kind   ON asset(kind);
CREATE INDEX IF NOT EXISTS idx_asset_norm   ON asset(norm_title);
CREATE INDEX IF NOT EXISTS idx_location_fp  ON location(fingerprint);
CREATE INDEX IF NOT EXISTS idx_play_at      ON play_event(at);
CREATE INDEX IF NOT EXISTS ix_playlist_item ON playlist_item(playlist_id, ord);
""";

    /// <summary>
    /// Plain static field without locking: set to 1 before the work starts and cleared only when
    /// the work fails.
    /// </summary>
    private static int _state; // 0 未跑 1 已跑

    // ------------------------------------------------------------------
    // 迁移
    // ------------------------------------------------------------------

    /// <summary>
    /// 把库改到 <see cref="Version"/>。跑完返回一行说明（接进日志与引导页）。
    /// 同一进程里只跑一次；老库缺的表和列在这一次里按字段比较补上。
    /// </summary>
    public static string Ensure()
    {
        if (_state == 1) return "本进程已确保";
        // Set before DoEnsure runs so later calls return at once; the catch below clears it again.
        _state = 1;
        try
        {
            return DoEnsure();
        }
        catch (Exception ex)
        {
            // 迁移出问题不能拦死启动，按现有结构继续，下次调用还能再试。
            _state = 0;
            Program.Log("[schema] 迁移失败，暂时按现有结构继续：" + ex.Message);
            return "迁移失败：" + ex.Message;
        }
    }

    private static string DoEnsure()
    {
        // For a bare file name GetDirectoryName yields an empty string, and no folder is created.
        var folder = Path.GetDirectoryName(DbFile);
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);

        using var conn = Open(Rw());
        // WAL mode is recorded in the database file and persists for later connections.
        // busy_timeout only makes this connection wait up to 4000 ms on a lock instead of failing
        // at once.
        Exec(conn, "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=4000;");

        // 整库还没有来源表 = 新装。落最新结构、印上版本，不用备份。
        if (!TableExists(conn, "source"))
        {
            Exec(conn, Ddl);
            // Ddl has just created every table at its latest shape, so Version can be stamped
            // directly with nothing to migrate.
            Stamp(conn, Version);
            var note = $"新建库 v{Version}：{DbFile}";
            Program.Log("[schema] " + note);
            return note;
        }

        // Returns 0 when meta, the key or a parseable number is missing, so an unstamped database
        // takes the full migration path. Example: a stored "3" gives from = 3 < 4, so it migrates.
        var from = ReadStamp(conn);
        // A stamp equal to or above Version skips the rebuild, but AddMissing still runs. Columns
        // added to Ddl without a version bump therefore still reach existing databases.
        if (from >= Version) { AddMissing(conn); return $"已是 v{Version}，无需改动"; }

        // 改表之前先整库拷一份 —— 这是不可撤销操作，备份必须先落盘。
        var backup = EnsureBackup(conn, from);
        // Runs before the rebuild so that every column the rebuild's SELECT reads, such as
        // missing, exists on the old location table.
        AddMissing(conn);
        var dedupe = RebuildLocation(conn);
        var retag = TagMirrorSources(conn);
        // Stamped only after every step above has succeeded.
        Stamp(conn, Version);

        var msg = $"v{from}→v{Version}：location 主键改成（来源,路径）{dedupe}，镜像来源改身份 {retag} 条，备份 {backup}";
        Program.Log("[schema] " + msg);
        return msg;
    }

    /// <summary>
    /// 按新口径重建 <c>location</c>：把主键换成 <c>(source_id, path)</c>。
    /// 老库里同来源下会出现只差斜杠写法的重复行，这里只留 <c>missing</c> 最小的那条 ——
    /// 还物理存在的优先，不是随机挑一条。
    /// </summary>
    /// <returns>说明串，例如「（1456 条 → 1454 条）」或「（无主键，跳过）」。</returns>
    private static string RebuildLocation(SqliteConnection conn)
    {
        // 主键没有 source_id = 老结构 → 要改。
        var pkNow = PrimaryKeyColumns(conn, "location");
        if (pkNow.Count == 0) return "（无主键，跳过）";
        if (pkNow.Contains("source_id")) return "（已经是来源内唯一）";

        // SQLite DDL is transactional, so the create, copy, drop and rename below commit or roll
        // back as one unit.
        using var tx = conn.BeginTransaction();
        void Run(string sql)
        {
            // Microsoft.Data.Sqlite requires commands on a connection with an open transaction to
            // carry that transaction, so both helpers set it.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        int Ask(string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        try
        {
            var before = Ask("SELECT count(*) FROM location");
            // The dedupe copy that follows works like this: in source s1, rows 'a\b.mp3' (missing
            // 1) and 'a/b.mp3' (missing 0) both normalise to 'a/b.mp3'. Ordering by missing, then
            // path, ranks the missing-0 row first, and only that row is kept. The kept row keeps
            // its original spelling. The '//' replace runs once, so three slashes become two.
            Run("""
CREATE TABLE location__v4 (
  path        TEXT NOT NULL,
  fingerprint TEXT NOT NULL REFERENCES asset(fingerprint) ON DELETE CASCADE,
  source_id   TEXT NOT NULL,
  missing     INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (source_id, path)
)
""");
            // 老库的 path 可能正反斜杠混用：按统一成 / 的路径在来源内去重，
            // 只留 missing 最小的那条：还物理存在的优先，不随机挑。
            Run("""
INSERT INTO location__v4(path, fingerprint, source_id, missing)
SELECT path, fingerprint, source_id, missing FROM (
    SELECT path, fingerprint, source_id, missing,
           ROW_NUMBER() OVER (PARTITION BY source_id, replace(replace(path, '\', '/'), '//', '/')
                              ORDER BY missing, path) rn
    FROM location
) WHERE rn = 1
""");
            // before and kept feed the note, for example 1456 → 1454 when two rows collapsed.
            var kept = Ask("SELECT count(*) FROM location__v4");
            // Dropping the old table drops its indexes too, so idx_location_fp is recreated on the
            // renamed table.
            Run("DROP TABLE location");
            Run("ALTER TABLE location__v4 RENAME TO location");
            Run("CREATE INDEX IF NOT EXISTS idx_location_fp ON location(fingerprint)");
            tx.Commit();
            return $"（{before} 条 → {kept} 条）";
        }
        catch
        {
            // A failed rollback is swallowed so that the original exception is the one rethrown.
            try { tx.Rollback(); } catch { /* 再炸也只能原样抛出去 */ }
            throw;
        }
    }

    /// <summary>
    /// 字段比较：老库缺的列按 <see cref="Ddl"/> 补上（只加不删；NOT NULL 没默认值的按可空加），
    /// 缺的表和索引再跑一遍 Ddl 建出来。
    /// </summary>
    private static void AddMissing(SqliteConnection conn)
    {
        // Builds the target schema in a throwaway in-memory database, then compares it column by
        // column with the real database.
        using var want = Open("Data Source=:memory:");
        Exec(want, Ddl);
        var added = new List<string>();
        using (var cmd = want.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
            using var tables = cmd.ExecuteReader();
            while (tables.Read())
            {
                var table = tables.GetString(0);
                // Tables that are absent altogether are skipped here; the Ddl run at the end
                // creates them whole.
                if (!TableExists(conn, table)) continue;
                var have = Columns(conn, table).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var c in Columns(want, table).Where(c => !have.Contains(c.Name)))
                {
                    // SQLite rejects ADD COLUMN NOT NULL without a default, so NOT NULL is kept
                    // only when a default exists. Example: has_cover becomes INTEGER NOT NULL
                    // DEFAULT 0, while title (NOT NULL, no default) is added as a nullable TEXT
                    // column. Primary-key membership is not carried over. The default is the
                    // literal SQL text from table_info, so 'manual' keeps its quotes.
                    Exec(conn, $"ALTER TABLE \"{table}\" ADD COLUMN \"{c.Name}\" {c.Type}" + (c.Default is null ? "" : (c.NotNull ? " NOT NULL" : "") + " DEFAULT " + c.Default));
                    added.Add(table + "." + c.Name);
                }
            }
        }
        // IF NOT EXISTS makes this a no-op for existing objects while it creates missing tables
        // and indexes, including meta, which Stamp needs.
        Exec(conn, Ddl);
        if (added.Count > 0) Program.Log("[schema] 补了字段：" + string.Join(", ", added));
    }

    /// <summary>
    /// Reads table_info fields 1–4 (name, declared type, notnull flag, default text). Double quotes
    /// inside the table name are doubled.
    /// </summary>
    private static List<(string Name, string Type, bool NotNull, string? Default)> Columns(SqliteConnection conn, string table)
    {
        var cols = new List<(string, string, bool, string?)>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\")";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) cols.Add((rd.GetString(1), rd.GetString(2), rd.GetInt32(3) == 1, rd.IsDBNull(4) ? null : rd.GetString(4)));
        return cols;
    }

    /// <summary>
    /// 老库里的镜像来源登记成 <c>local</c>，现在把身份补回来。
    /// 只动 <see cref="Library.IsMirrorRoot"/> 认得的那几行，别的来源一行不碰。
    /// </summary>
    private static int TagMirrorSources(SqliteConnection conn)
    {
        // Ids are collected and the reader is closed before any update, so no UPDATE runs while
        // the SELECT over source is still open. Each UPDATE then commits on its own.
        var ids = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, root FROM source WHERE kind = 'local'";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                if (Library.IsMirrorRoot(rd.GetString(1))) ids.Add(rd.GetString(0));
        }
        foreach (var id in ids)
        {
            using var c = conn.CreateCommand();
            c.CommandText = "UPDATE source SET kind = 'mirror' WHERE id = $id";
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
        }
        return ids.Count;
    }

    /// <summary>改表前整库拷一份，走备份 API。</summary>
    private static string EnsureBackup(SqliteConnection src, int fromVersion)
    {
        // With no database file there is nothing to copy, and the status string says so.
        if (!File.Exists(DbFile)) return "（没有库文件）";
        // Local time to the second; the backup API replaces whatever an existing file with the
        // same name held.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var file = Path.Combine(Path.GetDirectoryName(DbFile)!, $"library.v{fromVersion}-pre{Version}-{stamp}.bak.db");
        using var dest = new SqliteConnection(Rw(file));
        dest.Open();
        // Copying through the open connection includes pages still in the WAL file, which copying
        // only the main file could miss.
        src.BackupDatabase(dest);
        return Path.GetFileName(file);
    }

    /// <summary>一行状态，接进引导页。</summary>
    public static string Describe()
    {
        // Read-only mode does not create the file, so this expects an existing database.
        using var conn = Open(Ro());
        // For example, "source_id+path" after migration and "path" on the old structure.
        var pk = string.Join("+", PrimaryKeyColumns(conn, "location"));
        var kinds = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT kind, count(*) FROM source GROUP BY kind ORDER BY kind";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) kinds.Add($"{rd.GetString(0)}:{rd.GetInt32(1)}");
        }
        // Counts fingerprints present (missing = 0) under more than one source, which is the case
        // the new key makes possible.
        var multi = Count(conn, """
SELECT count(*) FROM (SELECT fingerprint FROM location WHERE missing = 0
                      GROUP BY fingerprint HAVING count(DISTINCT source_id) > 1)
""");
        var loc = Count(conn, "SELECT count(*) FROM location");
        return $"pk=[{pk}] v={ReadStamp(conn)}/{Version} 来源={string.Join(",", kinds)} 一首歌多来源={multi} location={loc}";
    }

    /// <summary>主键列名，按在主键里的顺序返回。</summary>
    public static List<string> PrimaryKeyColumns(SqliteConnection conn, string table)
    {
        var cols = new List<(int pos, string name)>();
        using var cmd = conn.CreateCommand();
        // A null table name becomes an empty name instead of throwing here.
        cmd.CommandText = "PRAGMA table_info(\"" + (table ?? "").Replace("\"", "\"\"") + "\")";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Field 5 is the column's 1-based position in the primary key, or 0 for non-key
            // columns. Sorting on it returns key order, not table order: location lists path
            // first, but the result is source_id, path.
            var pos = rd.GetInt32(5);
            if (pos > 0) cols.Add((pos, rd.GetString(1)));
        }
        return cols.OrderBy(x => x.pos).Select(x => x.name).ToList();
    }

    // ------------------------------------------------------------------
    // 连接与执行
    // ------------------------------------------------------------------

    private static string DbFile => Library.DbPath;

    /// <summary>
    /// ReadWriteCreate creates the file when it is absent; this is how a new install and the backup
    /// target both get a file.
    /// </summary>
    private static string Rw(string file) =>
        ConnectionString(file, SqliteOpenMode.ReadWriteCreate);

    private static string Rw() => Rw(DbFile);

    private static string Ro() =>
        ConnectionString(DbFile, SqliteOpenMode.ReadOnly);

    /// <summary>
    /// With pooling off, disposing a connection closes the file handle.
    /// </summary>
    private static string ConnectionString(string file, SqliteOpenMode mode) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = file, Mode = mode, Cache = SqliteCacheMode.Shared, Pooling = false,
        }.ToString();

    private static SqliteConnection Open(string cs)
    {
        var conn = new SqliteConnection(cs);
        conn.Open();
        return conn;
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static int Count(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A null scalar counts as 0.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static bool TableExists(SqliteConnection conn, string name)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name = $n";
        cmd.Parameters.AddWithValue("$n", name);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    private static int ReadStamp(SqliteConnection conn)
    {
        if (!TableExists(conn, "meta")) return 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", MetaKey);
        return int.TryParse(cmd.ExecuteScalar()?.ToString(), out var v) ? v : 0;
    }

    /// <summary>
    /// Upsert on the key, so re-stamping overwrites the single row; the meta table must already
    /// exist, which both DoEnsure paths ensure through Ddl.
    /// </summary>
    private static void Stamp(SqliteConnection conn, int version)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO meta(key, value) VALUES($k, $v)
ON CONFLICT(key) DO UPDATE SET value = $v
""";
        cmd.Parameters.AddWithValue("$k", MetaKey);
        cmd.Parameters.AddWithValue("$v", version.ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }
}
