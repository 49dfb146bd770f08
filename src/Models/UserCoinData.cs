/*
 * Keeps each user's coins, check-in and punch-in records, streaks, bank balance, message counts,
 * nickname cache and QQ bindings in concurrent dictionaries, and persists them as one JSON file.
 * Load reads the file through the private JsonData shape and copies each map into a
 * ConcurrentDictionary. If reading fails, it backs up the file, logs the error and returns an
 * empty instance. Save only arms a one-shot timer that later calls SaveNow, while SaveNow
 * snapshots, serializes and writes to a temporary file, then swaps it into place under a lock
 * shared by all instances. MigrateOpenIdToUnion moves one id's entries onto another id and then
 * requests a debounced save.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO;

namespace MelreRix.Models
{
    /// <summary>
    /// 用户泡腚币数据模型
    /// </summary>
    public class UserCoinData
    {
        /// <summary>
        /// 存储路径：%AppData%\MelreRix\coins.json（用户可写）。
        /// </summary>
        private static readonly string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelreRix", "coins.json");

        /// <summary>
        /// 序列化层（磁盘格式仍是 JSON 对象）：ConcurrentDictionary 自身没有无参构造，
        /// 直接喂 Newtonsoft.Json 会在加载 coins.json 时反序列化失败 → catch 吞掉异常 →
        /// 回退到空实例，导致所有泡腚币丢失。
        /// 内存里统一用 ConcurrentDictionary（线程安全），仅在 JSON 边界做转换。
        /// </summary>
        private class JsonData
        {
            /// <summary>
            /// Every map is nullable. Load replaces any map that is missing from the file with an
            /// empty dictionary, so a file without, say, QqBinds still loads.
            /// </summary>
            public Dictionary<string, long>? Coins { get; set; }
            public Dictionary<string, string>? CheckInRecords { get; set; }
            public Dictionary<string, string>? PunchInRecords { get; set; }
            public Dictionary<string, int>? StreakDays { get; set; }
            public Dictionary<string, long>? BankBalance { get; set; }
            public Dictionary<string, int>? MessageStats { get; set; }
            public Dictionary<string, string>? Nicknames { get; set; }
            public Dictionary<string, string>? QqBinds { get; set; }   // APPID_openid → QQ号
        }

        /// <summary>
        /// 全局串行化 coins.json 写入。多个 UserCoinData 实例可能针对同一个 DataPath 写盘，
        /// 并发写同一个 coins.json（文件写入不是原子操作）会导致文件损坏或
        /// 相互盖掉数据。用一个 static lock 在所有写入路径共享。
        /// </summary>
        private static readonly object _saveLock = new();

        /// <summary>
        /// SaveNow 防抖：用户游戏/社交高频操作会连续触发几十次 Save()，每次都要序列化整个 JSON 字典。
        /// 这里把写盘合并成 2 秒内只写一次，由后台 timer 触发。
        /// </summary>
        private int _savePending;
        /// <summary>
        /// Created disarmed, with both times Infinite. Save gives it a single 2000 ms due time, and
        /// the callback runs on a thread-pool thread.
        /// </summary>
        private readonly System.Threading.Timer _debounceTimer;

        /// <summary>
        /// The setters exist so that Load's object initializer can replace the empty dictionaries
        /// the constructor left in place.
        /// </summary>
        public ConcurrentDictionary<string, long> Coins { get; set; } = new();
        public ConcurrentDictionary<string, string> CheckInRecords { get; set; } = new();
        public ConcurrentDictionary<string, string> PunchInRecords { get; set; } = new();
        public ConcurrentDictionary<string, int> StreakDays { get; set; } = new();
        public ConcurrentDictionary<string, long> BankBalance { get; set; } = new();
        public ConcurrentDictionary<string, int> MessageStats { get; set; } = new(); // 发言统计
        public ConcurrentDictionary<string, string> Nicknames { get; set; } = new();  // openid -> 昵称缓存
        public ConcurrentDictionary<string, string> QqBinds { get; set; } = new();   // openid -> QQ号绑定

        /// <summary>
        /// The constructor only builds the timer and reads nothing from disk. Use Load to get the
        /// stored data.
        /// </summary>
        public UserCoinData()
        {
            _debounceTimer = new System.Threading.Timer(_ =>
            {
                // The flag is cleared before the write starts. A Save that arrives during the
                // write therefore sets it again and arms another write, so it is not absorbed by
                // the one already running.
                if (Interlocked.Exchange(ref _savePending, 0) == 1)
                {
                    // A failed write is dropped here; the next Save schedules a fresh attempt.
                    try { SaveNow(); } catch { }
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// 重置会话时清空用户游戏数据。
        /// </summary>
        public void ClearAll()
        {
            Coins.Clear();
            CheckInRecords.Clear();
            PunchInRecords.Clear();
            StreakDays.Clear();
            BankBalance.Clear();
            MessageStats.Clear();
            Nicknames.Clear();
            QqBinds.Clear();
            // Writes at once instead of through the debounce, so the cleared state reaches disk
            // right away. A timer write that is still pending fires later and writes whatever the
            // state is by then.
            SaveNow();
        }

        /// <summary>
        /// 请求防抖保存。2 秒内连续调用只触发一次真实写盘。
        /// </summary>
        public void Save()
        {
            // Only the first call of a window arms the timer, so continuous calls cannot keep
            // postponing the write; the catch covers a timer already disposed.
            if (Interlocked.Exchange(ref _savePending, 1) == 0)
            {
                // One-shot due time of 2000 ms, with period Infinite, so each armed window
                // produces one write.
                try { _debounceTimer.Change(2000, Timeout.Infinite); } catch { }
            }
        }

        /// <summary>
        /// 立即写盘（同步）。启动/退出等需要数据一定落盘的时机调用。
        /// </summary>
        public void SaveNow()
        {
            // Creates the data folder on the first save, when it may not exist yet.
            var dir = System.IO.Path.GetDirectoryName(DataPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // 序列化前先快照成同步小字典，避免序列化 ConcurrentDictionary 时 enumerator
            // 同时被其它线程的 AddOrUpdate 触发 "Collection was modified" 异常。
            var dto = new JsonData
            {
                Coins = Coins.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                CheckInRecords = CheckInRecords.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                PunchInRecords = PunchInRecords.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                StreakDays = StreakDays.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                BankBalance = BankBalance.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                MessageStats = MessageStats.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                Nicknames = Nicknames.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                QqBinds = QqBinds.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
            };
            var json = JsonConvert.SerializeObject(dto, Formatting.Indented);

            // 原子写：先写到临时文件，成功后再用 File.Replace 原子替换
            // 否则进程在写入中被杀（点 ✕ / 任务管理器 / 系统关闭）会留下半截 JSON，
            // 下次启动解析失败后回退到空实例。File.Replace 在 NTFS 上是单次 ReplaceFileW Win32 调用，
            // 写入中途断电 coins.json 仍是旧的完整内容。
            var tempPath = DataPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // Only the file operations are inside the lock. Snapshotting and serialization happen
            // before it, so a writer that gets the lock later can put down an older snapshot. The
            // random temp name keeps writers from sharing one temp file.
            lock (_saveLock)
            {
                try
                {
                    File.WriteAllText(tempPath, json);
                    // File.Replace needs the target to exist, so the very first save falls back to
                    // File.Move.
                    if (File.Exists(DataPath))
                        File.Replace(tempPath, DataPath, null);
                    else
                        File.Move(tempPath, DataPath);
                }
                finally
                {
                    // File.Replace 已搬走 / File.Move 已搬走：临时文件本身正常不存在了，
                    // 这里清理只兜底异常路径（WriteAllText 成功 + Replace 抛错）的残留。
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns a fresh empty instance when the file is missing, when deserialization yields
        /// null (for example an empty file or the JSON literal null), or after a caught exception.
        /// </summary>
        public static UserCoinData Load()
        {
            if (File.Exists(DataPath))
            {
                try
                {
                    var dto = JsonConvert.DeserializeObject<JsonData>(File.ReadAllText(DataPath));
                    if (dto != null)
                    {
                        return new UserCoinData
                        {
                            Coins = new ConcurrentDictionary<string, long>(dto.Coins ?? new()),
                            CheckInRecords = new ConcurrentDictionary<string, string>(dto.CheckInRecords ?? new()),
                            PunchInRecords = new ConcurrentDictionary<string, string>(dto.PunchInRecords ?? new()),
                            StreakDays = new ConcurrentDictionary<string, int>(dto.StreakDays ?? new()),
                            BankBalance = new ConcurrentDictionary<string, long>(dto.BankBalance ?? new()),
                            MessageStats = new ConcurrentDictionary<string, int>(dto.MessageStats ?? new()),
                            Nicknames = new ConcurrentDictionary<string, string>(dto.Nicknames ?? new()),
                            QqBinds = new ConcurrentDictionary<string, string>(dto.QqBinds ?? new()),
                        };
                    }
                }
                catch (Exception ex)
                {
                    // 静默回退会让用户看到“金币突然归零且文件会被覆盖”，所以至少：
                    // ① 备份损坏文件到 .corrupt-时间戳；② 把异常写进 error.log。
                    try
                    {
                        var dir = Path.GetDirectoryName(DataPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // The timestamp goes down to seconds, and the copy overwrites, so two
                        // failures within the same second keep only the later backup.
                        var corruptBackup = DataPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                        File.Copy(DataPath, corruptBackup, true);
                        // error.log sits next to coins.json. The fallback "." is used only when no
                        // directory part can be found.
                        var logPath = Path.Combine(dir ?? ".", "error.log");
                        File.AppendAllText(logPath,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] coins.json 加载失败（已备份到 {corruptBackup}）: {ex}\n\n");
                    }
                    catch { /* 备份/记日志失败不再向上抛——调用方会用空实例 */ }
                }
            }
            // A later save of this empty instance replaces coins.json. That is why the failing
            // file is copied to a backup first.
            return new UserCoinData();
        }

        /// <summary>
        /// 把指定 openid 下的积分、钱庄余额、连签天数、昵称缓存搬到 union 名下。
        /// 积分与余额累加，连签天数取较大值。
        /// 双方都无记录时不动 union（不会冒出空 0 条目）。
        /// 返回 true = 发生过迁移（coins.json 实际有改动）。
        /// </summary>
        public bool MigrateOpenIdToUnion(string openid, string union)
        {
            // Blank ids, or the same id given twice, return false with no change and no save.
            if (string.IsNullOrWhiteSpace(openid) || string.IsNullOrWhiteSpace(union)
                || string.Equals(openid, union, StringComparison.Ordinal))
                return false;

            bool changed = false;
            // Example: openid has 30 coins and union has 50, so union ends with 80 and the openid
            // key is removed. When union has no entry, it simply receives the 30.
            changed |= MergeDict(Coins,       openid, union, (a, b) => a + b);
            // CheckInRecords, PunchInRecords, MessageStats and QqBinds are not touched, so the
            // openid's entries there stay under the openid.
            changed |= MergeDict(BankBalance, openid, union, (a, b) => a + b);
            // streak 取较大那条（绑定前的连续成就被保留）
            changed |= MergeDict(StreakDays,  openid, union, (a, b) => Math.Max(a, b));
            // 签到/打卡日期：保留 union 已有不动。
            // 昵称：union 没有才抄 openid 那份，避免被过期缓存覆盖
            if (Nicknames.TryRemove(openid, out var nickOfOpenid))
            {
                // When union has no nickname, it gets the openid's. An existing non-blank nickname
                // wins over it, and a blank one is replaced.
                Nicknames.AddOrUpdate(union, nickOfOpenid, (_, existing) =>
                    string.IsNullOrWhiteSpace(existing) ? nickOfOpenid : existing);
                changed = true;
            }

            // Requests the debounced save rather than SaveNow, so the migration reaches disk about
            // 2 seconds later.
            if (changed) Save();
            return changed;
        }

        /// <summary>
        /// Removes the source key and folds its value into the target. merge gets the target's old
        /// value first and the moved value second. It returns false without creating the target
        /// when the source key is absent.
        /// </summary>
        private static bool MergeDict<T>(ConcurrentDictionary<string, T> dict,
                                         string from, string to, Func<T, T, T> merge)
        {
            if (!dict.TryRemove(from, out var value)) return false;
            dict.AddOrUpdate(to, value, (_, old) => merge(old, value));
            return true;
        }
    }
}
