/*
 * Keeps a process-wide SQLite store in one file under the user's application data folder. It holds
 * four tables: a per-session chat log, per-session summary state, deduplicated user facts, and
 * stickers keyed by content hash. Every public method takes the single static lock, opens a fresh
 * connection, creates any missing tables, runs one parameterized statement and disposes the
 * connection, so calls need no set order and a deleted file is rebuilt on next use. Summaries pair
 * chat_log ids with memory_state.last_log_id: GetSessionsPendingSummary finds sessions with enough
 * newer rows, GetLogsSince reads them, and SaveSummaryState moves the marker forward. All public
 * methods except ClearAll swallow exceptions and return empty defaults, so a failure looks the
 * same as having no data.
 */
using Microsoft.Data.Sqlite;

namespace MelreRix.Services
{
    public static class MemoryStore
    {
        /// <summary>
        /// Serializes every database operation in the class, including ClearAll's file deletion, so
        /// no statement runs against a file that is being removed.
        /// </summary>
        private static readonly object _lock = new object();

        private static string? _dbPath;
        /// <summary>
        /// Resolved on first access and then cached. It creates the folder as a side effect so that
        /// SQLite can create the database file inside it.
        /// </summary>
        private static string DbPath
        {
            get
            {
                if (_dbPath != null) return _dbPath;
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix");
                Directory.CreateDirectory(dir);
                _dbPath = Path.Combine(dir, "memory.db");
                return _dbPath;
            }
        }

        /// <summary>
        /// A new connection is made per call, and every caller disposes it through a using
        /// statement.
        /// </summary>
        private static SqliteConnection Open()
        {
            var conn = new SqliteConnection($"Data Source={DbPath}");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Idempotent because of IF NOT EXISTS. It runs before each statement so that methods keep
        /// working after ClearAll deletes the file. The primary keys and the UNIQUE constraint
        /// defined here are the conflict targets for the ON CONFLICT upserts further down.
        /// </summary>
        private static void EnsureTables(SqliteConnection conn)
        {
            conn.ExecuteNonQuery(@"
CREATE TABLE IF NOT EXISTS chat_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_key TEXT NOT NULL,
    role TEXT NOT NULL,
    content TEXT NOT NULL,
    created_at TEXT DEFAULT (datetime('now','localtime'))
)");
            conn.ExecuteNonQuery(@"
CREATE TABLE IF NOT EXISTS memory_state (
    session_key TEXT PRIMARY KEY,
    summary TEXT DEFAULT '',
    last_log_id INTEGER DEFAULT 0,
    updated_at TEXT DEFAULT (datetime('now','localtime'))
)");
            conn.ExecuteNonQuery(@"
CREATE TABLE IF NOT EXISTS user_facts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_key TEXT NOT NULL,
    user_id TEXT DEFAULT '',
    fact TEXT NOT NULL,
    updated_at TEXT DEFAULT (datetime('now','localtime')),
    UNIQUE(session_key, user_id, fact)
)");
            conn.ExecuteNonQuery(@"
CREATE TABLE IF NOT EXISTS sticker_seen (
    md5 TEXT PRIMARY KEY,
    group_id TEXT DEFAULT '',
    file_path TEXT NOT NULL,
    ext TEXT DEFAULT '.png',
    count INTEGER DEFAULT 1,
    promoted INTEGER DEFAULT 0,
    updated_at TEXT DEFAULT (datetime('now','localtime'))
)");
        }

        public static void ClearAll()
        {
            lock (_lock)
            {
                using (var conn = Open())
                {
                    EnsureTables(conn);
                    // Rows are deleted first, and then the files themselves are removed below.
                    conn.ExecuteNonQuery("DELETE FROM chat_log");
                    conn.ExecuteNonQuery("DELETE FROM memory_state");
                    conn.ExecuteNonQuery("DELETE FROM user_facts");
                    conn.ExecuteNonQuery("DELETE FROM sticker_seen");
                }

                // Releases pooled connections so the file is not still held open when it is
                // deleted.
                SqliteConnection.ClearAllPools();
                // The suffixes cover the write-ahead log, the shared-memory file and the rollback
                // journal. The next call to any method recreates an empty database through Open
                // and EnsureTables.
                foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
                {
                    var p = DbPath + suffix;
                    if (File.Exists(p))
                        File.Delete(p);
                }
            }
        }

        public static void AppendLog(string sessionKey, string role, string content)
        {
            // Blank session keys and blank content are dropped without any error.
            if (string.IsNullOrWhiteSpace(sessionKey) || string.IsNullOrWhiteSpace(content)) return;
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "INSERT INTO chat_log (session_key, role, content) VALUES (@s, @r, @c)";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    cmd.Parameters.AddWithValue("@r", role);
                    // Content is cut to its first 2000 UTF-16 chars. For example, a 2500-char
                    // message is stored as its first 2000 chars.
                    cmd.Parameters.AddWithValue("@c", content.Length > 2000 ? content[..2000] : content);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        public record LogEntry(long Id, string Role, string Content);

        /// <summary>
        /// Returns rows with id strictly greater than lastId, in ascending order, capped at limit.
        /// Passing last_log_id from GetSummaryState yields only the rows not yet summarized. If an
        /// error occurs partway, the rows read before it are still returned.
        /// </summary>
        public static List<LogEntry> GetLogsSince(string sessionKey, long lastId, int limit = 200)
        {
            var list = new List<LogEntry>();
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "SELECT id, role, content FROM chat_log WHERE session_key=@s AND id>@id ORDER BY id ASC LIMIT @l";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    cmd.Parameters.AddWithValue("@id", lastId);
                    cmd.Parameters.AddWithValue("@l", limit);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        list.Add(new LogEntry(r.GetInt64(0), r.GetString(1), r.GetString(2)));
                }
            }
            catch { }
            return list;
        }

        public static long GetMaxLogId(string sessionKey)
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT COALESCE(MAX(id), 0) FROM chat_log WHERE session_key=@s";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    var r = cmd.ExecuteScalar();
                    // COALESCE yields 0 for a session with no rows. SQLite returns integers as
                    // long, so any other result type falls back to 0.
                    return r is long l ? l : 0;
                }
            }
            catch { return 0; }
        }

        public static (string Summary, long LastLogId) GetSummaryState(string sessionKey)
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT summary, last_log_id FROM memory_state WHERE session_key=@s";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    using var r = cmd.ExecuteReader();
                    // A missing row gives ("", 0), the same value as an error. A marker of 0 makes
                    // every log row count as new, because AUTOINCREMENT ids start at 1.
                    if (r.Read())
                        return (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? 0 : r.GetInt64(1));
                }
            }
            catch { }
            return ("", 0);
        }

        public static void SaveSummaryState(string sessionKey, string summary, long lastLogId)
        {
            if (string.IsNullOrWhiteSpace(sessionKey)) return;
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // Upsert keyed on the session_key primary key, so each session has at most one
                    // state row.
                    cmd.CommandText = @"
INSERT INTO memory_state (session_key, summary, last_log_id, updated_at)
VALUES (@s, @m, @i, datetime('now','localtime'))
ON CONFLICT(session_key) DO UPDATE SET summary=@m, last_log_id=@i, updated_at=datetime('now','localtime')";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    // The summary is capped at 3000 chars before it is stored.
                    cmd.Parameters.AddWithValue("@m", summary.Length > 3000 ? summary[..3000] : summary);
                    cmd.Parameters.AddWithValue("@i", lastLogId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Get sessions that have enough new logs since last summary.
        /// </summary>
        public static List<string> GetSessionsPendingSummary(int threshold)
        {
            var result = new List<string>();
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // The LEFT JOIN treats a session that was never summarized as having marker 0.
                    // Example: with marker 40 and rows 41 to 55, cnt is 15, so a threshold of 20
                    // excludes the session and 15 includes it. Results are ordered by most recent
                    // activity, and at most 10 sessions are returned.
                    cmd.CommandText = @"
SELECT c.session_key, COUNT(*) AS cnt
FROM chat_log c LEFT JOIN memory_state m ON m.session_key = c.session_key
WHERE c.id > COALESCE(m.last_log_id, 0)
GROUP BY c.session_key
HAVING cnt >= @t
ORDER BY MAX(c.id) DESC
LIMIT 10";
                    cmd.Parameters.AddWithValue("@t", threshold);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) result.Add(r.GetString(0));
                }
            }
            catch { }
            return result;
        }

        // ---------- User facts ----------

        public static void AddFact(string sessionKey, string userId, string fact)
        {
            // A null userId is stored as an empty string. SQLite treats NULLs as distinct in a
            // UNIQUE constraint, so storing NULL would let duplicate facts pile up.
            if (string.IsNullOrWhiteSpace(sessionKey) || string.IsNullOrWhiteSpace(fact)) return;
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // For a duplicate fact only updated_at is refreshed, which moves the fact to
                    // the front of GetFacts.
                    cmd.CommandText = @"
INSERT INTO user_facts (session_key, user_id, fact) VALUES (@s, @u, @f)
ON CONFLICT(session_key, user_id, fact) DO UPDATE SET updated_at=datetime('now','localtime')";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    cmd.Parameters.AddWithValue("@u", userId ?? "");
                    // Truncation to 200 chars happens before the uniqueness check, so two facts
                    // that differ only after char 200 collapse into one row.
                    cmd.Parameters.AddWithValue("@f", fact.Length > 200 ? fact[..200] : fact);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        public static List<(long Id, string UserId, string Fact)> GetFacts(string sessionKey, int limit = 30)
        {
            var list = new List<(long, string, string)>();
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // updated_at holds datetime() text in 'YYYY-MM-DD HH:MM:SS' form, so string
                    // order matches time order. Facts updated within the same second have no
                    // defined order.
                    cmd.CommandText = "SELECT id, user_id, fact FROM user_facts WHERE session_key=@s ORDER BY updated_at DESC LIMIT @l";
                    cmd.Parameters.AddWithValue("@s", sessionKey);
                    cmd.Parameters.AddWithValue("@l", limit);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) list.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetString(2)));
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Deletes by row id alone, without checking the session. The ids come from GetFacts.
        /// </summary>
        public static void DeleteFact(long id)
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM user_facts WHERE id=@i";
                    cmd.Parameters.AddWithValue("@i", id);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        // ---------- Maintenance ----------

        public static int TrimLogs(int keepDays)
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // created_at and the cutoff are both datetime() text, so the comparison works
                    // as plain string order. keepDays is clamped to 1..365: 0 becomes '-1 days'
                    // and 1000 becomes '-365 days'. AUTOINCREMENT never reuses deleted ids, so
                    // summary markers stay valid after a trim. Returns the number of deleted rows.
                    cmd.CommandText = "DELETE FROM chat_log WHERE created_at < datetime('now','localtime', @d)";
                    cmd.Parameters.AddWithValue("@d", $"-{Math.Clamp(keepDays, 1, 365)} days");
                    return cmd.ExecuteNonQuery();
                }
            }
            catch { }
            return 0;
        }
        // ---------- Sticker dedup ----------

        public record StickerSeen(string Md5, string GroupId, string FilePath, string Ext, int Count, int Promoted);

        /// <summary>
        /// Returns null both when no row matches and when an error occurs.
        /// </summary>
        public static StickerSeen? GetStickerSeen(string md5)
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT md5, group_id, file_path, ext, count, promoted FROM sticker_seen WHERE md5=@m";
                    cmd.Parameters.AddWithValue("@m", md5);
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                        return new StickerSeen(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.GetInt32(5));
                }
            }
            catch { }
            return null;
        }

        public static void UpsertStickerSeen(string md5, string groupId, string filePath, string ext, int count, int promoted)
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // On conflict only count, promoted and updated_at change, so group_id,
                    // file_path and ext keep their first-seen values. count is overwritten, not
                    // incremented, so callers pass the new total.
                    cmd.CommandText = @"
INSERT INTO sticker_seen (md5, group_id, file_path, ext, count, promoted, updated_at)
VALUES (@m, @g, @p, @e, @c, @pr, datetime('now','localtime'))
ON CONFLICT(md5) DO UPDATE SET count=@c, promoted=@pr, updated_at=datetime('now','localtime')";
                    cmd.Parameters.AddWithValue("@m", md5);
                    cmd.Parameters.AddWithValue("@g", groupId ?? "");
                    cmd.Parameters.AddWithValue("@p", filePath ?? "");
                    // A null ext falls back to '.png', which matches the column default.
                    cmd.Parameters.AddWithValue("@e", ext ?? ".png");
                    cmd.Parameters.AddWithValue("@c", count);
                    cmd.Parameters.AddWithValue("@pr", promoted);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        public static int GetPromotedStickerCount()
        {
            try
            {
                lock (_lock)
                {
                    using var conn = Open();
                    EnsureTables(conn);
                    using var cmd = conn.CreateCommand();
                    // Only rows with promoted equal to exactly 1 are counted.
                    cmd.CommandText = "SELECT COUNT(*) FROM sticker_seen WHERE promoted = 1";
                    var r = cmd.ExecuteScalar();
                    return r is long l ? (int)l : 0;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Runs SQL with no parameters for EnsureTables and ClearAll. It catches nothing, so errors
        /// go to the caller's catch or, from ClearAll, out to its caller.
        /// </summary>
        private static void ExecuteNonQuery(this SqliteConnection conn, string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }
}
