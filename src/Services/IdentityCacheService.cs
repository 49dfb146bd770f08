/*
 * Keeps two caches. The first maps each group key to the openids seen there, with nickname, role
 * and first and last seen times. The second is an openid → union chain that links identities
 * across versions. Both are read from two JSON files in the user's application-data folder when
 * the singleton is first built. Upsert, Remove, RemoveGroup, ClearAll, LearnUnion and RepointTo
 * call ScheduleSave when they change data, and it restarts a 3-second one-shot timer, so a burst
 * of changes ends in a single write of both files. Nickname lookups try the given group first,
 * then fall back across groups to the entry with the newest last_seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelreRix.Services
{
    /// <summary>
    /// OpenID ↔ 昵称 映射缓存，按群/场景分组，并持久化到本地 JSON 文件。
    /// 同时记录 openid → union 的跨版本身份关系。
    /// </summary>
    public sealed class IdentityCacheService
    {
        /// <summary>
        /// Lazy builds the one instance on the first read of Instance, so that first read also does
        /// the directory creation and both file loads.
        /// </summary>
        private static readonly Lazy<IdentityCacheService> _instance = new(() => new IdentityCacheService());
        public static IdentityCacheService Instance => _instance.Value;

        /// <summary>
        /// Applied only in Load: members older than this are skipped when the file is read, while
        /// entries already in memory are never expired.
        /// </summary>
        private static readonly TimeSpan ExpireAfter = TimeSpan.FromDays(90);
        /// <summary>
        /// Replaced on every ScheduleSave and only touched under _saveLock, so at most one pending
        /// save timer is kept alive.
        /// </summary>
        private System.Threading.Timer? _saveTimer;
        /// <summary>
        /// Both caps are checked only from Upsert through EnforceLimits, so a large file restored
        /// by Load stays untrimmed until the next Upsert.
        /// </summary>
        private const int MaxGroups = 200;
        private const int MaxMembersPerGroup = 3000;

        /// <summary>私聊（未指定群）场景使用的分组 key</summary>
        public const string C2CGroupKey = "_c2c_";

        /// <summary>
        /// System.Text.Json writes these lower-case property names as they stand and matches them
        /// case-sensitively on read, so renaming one makes older files load that field as its
        /// default.
        /// </summary>
        private sealed class MemberInfo
        {
            public string nick { get; set; } = "";
            public string role { get; set; } = "";
            public DateTime first_seen { get; set; }
            public DateTime last_seen { get; set; }
        }

        // groupId -> openid -> member info
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, MemberInfo>> _groups = new();
        // openid -> union，union 是跨场景、跨版本都稳定的底层身份
        private readonly ConcurrentDictionary<string, string> _unionByOpenid = new();
        /// <summary>
        /// Guards timer replacement and both file writes, so a save never overlaps the rescheduling
        /// of the next one.
        /// </summary>
        private readonly object _saveLock = new();
        private readonly string _filePath;

        private readonly string _unionFilePath;

        private IdentityCacheService()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MelreRix");
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "identity_cache.json");
            _unionFilePath = Path.Combine(dir, "identity_union.json");
            // Both loaders swallow every exception, so a missing or corrupt file leaves the
            // matching map empty instead of failing construction.
            Load();  // 启动时自动加载持久化数据
            LoadUnions();
        }

        /// <summary>缓存一个 openid ↔ 昵称 映射（同群内 OpenID 稳定不变，所以 groupId 必须匹配才查得到）。</summary>
        public void Upsert(string groupId, string openid, string nick, string role = "")
        {
            // Blank openids are ignored, and blank groups go under C2CGroupKey. Nicknames are
            // trimmed and cut to 64 characters, e.g. a 70-character nick keeps its first 64.
            if (string.IsNullOrWhiteSpace(openid)) return;
            if (string.IsNullOrWhiteSpace(groupId)) groupId = C2CGroupKey;
            nick = (nick ?? "").Trim();
            if (nick.Length > 64) nick = nick[..64];
            var group = _groups.GetOrAdd(groupId, _ => new ConcurrentDictionary<string, MemberInfo>());
            var now = DateTime.Now;
            // A new entry gets first_seen = last_seen = now. An update keeps the old nick or role
            // when the new one is empty, but always moves last_seen forward.
            group.AddOrUpdate(openid,
                _ => new MemberInfo { nick = nick, role = role ?? "", first_seen = now, last_seen = now },
                (_, old) => { if (!string.IsNullOrEmpty(nick)) old.nick = nick; if (!string.IsNullOrEmpty(role)) old.role = role; old.last_seen = now; return old; });
            EnforceLimits(groupId);
            ScheduleSave();
        }

        /// <summary>删除指定群+openid的成员记录</summary>
        public void Remove(string groupId, string openid)
        {
            if (string.IsNullOrWhiteSpace(openid)) return;
            if (string.IsNullOrWhiteSpace(groupId)) groupId = C2CGroupKey;
            // Saving is scheduled only when an entry was actually removed.
            if (_groups.TryGetValue(groupId, out var group) && group.TryRemove(openid, out _))
            {
                ScheduleSave();
            }
        }

        /// <summary>删除整个群/场景的所有成员记录</summary>
        public void RemoveGroup(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId)) return;
            if (_groups.TryRemove(groupId, out _))
                ScheduleSave();
        }

        /// <summary>清空所有成员缓存</summary>
        public void ClearAll()
        {
            // Both maps are emptied, so the following save writes empty contents to both files.
            _groups.Clear();
            _unionByOpenid.Clear();
            ScheduleSave();
        }

        /// <summary>在指定群内查 OpenID 对应的昵称。</summary>
        public bool TryGetNick(string groupId, string openid, out string nick)
        {
            nick = "";
            // A null or blank groupId is not mapped to C2CGroupKey here, so private-chat lookups
            // must pass C2CGroupKey to reach what Upsert stored.
            if (!string.IsNullOrWhiteSpace(openid) && _groups.TryGetValue(groupId ?? "", out var g))
            {
                // An entry stored with an empty nick counts as a miss, which lets DisplayName fall
                // through to other groups.
                if (g.TryGetValue(openid, out var info) && !string.IsNullOrEmpty(info.nick))
                {
                    nick = info.nick;
                    return true;
                }
            }
            return false;
        }

        /// <summary>跨群查：同一个 OpenID 在多个群里昵称一般是一样的，用最近活跃的那条兜底。</summary>
        public bool TryGetNickAny(string openid, out string nick)
        {
            nick = "";
            if (string.IsNullOrWhiteSpace(openid)) return false;
            // Takes the nick with the newest last_seen among non-empty nicks, e.g. "A" seen 09:00
            // in one group and "B" seen 10:00 in another gives "B". On equal times the first group
            // enumerated wins.
            DateTime best = DateTime.MinValue;
            foreach (var g in _groups.Values)
            {
                if (g.TryGetValue(openid, out var info)
                    && !string.IsNullOrEmpty(info.nick)
                    && info.last_seen > best)
                {
                    best = info.last_seen;
                    nick = info.nick;
                }
            }
            return nick.Length > 0;
        }

        /// <summary>按昵称反查 openid：优先指定群，其次全局。同名只取最近活跃的那个。</summary>
        public bool TryResolveByNick(string groupId, string nick, out string openid)
        {
            openid = "";
            if (string.IsNullOrWhiteSpace(nick)) return false;
            nick = nick.Trim();

            // The own group goes first, then every other group. Matching is case-insensitive
            // against the trimmed input, and stored nicks are already trimmed by Upsert.
            var order = new List<ConcurrentDictionary<string, MemberInfo>>();
            if (!string.IsNullOrEmpty(groupId) && _groups.TryGetValue(groupId, out var own))
                order.Add(own);
            order.AddRange(_groups.Where(g => !string.Equals(g.Key, groupId, StringComparison.Ordinal)).Select(g => g.Value));

            DateTime best = DateTime.MinValue;
            foreach (var g in order)
            {
                foreach (var kv in g)
                {
                    if (!string.Equals(kv.Value.nick, nick, StringComparison.OrdinalIgnoreCase)) continue;
                    if (kv.Value.last_seen > best)
                    {
                        best = kv.Value.last_seen;
                        openid = kv.Key;
                    }
                }
                // The loop stops after the first group that has a match, so when groupId is
                // missing the result is the newest match within whichever group enumerates first,
                // not the newest overall.
                if (openid.Length > 0 && order.Count > 1) break; // 当前群就有同名 → 优先本群，不往下翻
            }
            return openid.Length > 0;
        }

        /// <summary>用于回显的"人名"：先查缓存，实在查不到退化成短ID前缀（那是 openid 的一部分，不是什么密码）。</summary>
        public string DisplayName(string groupId, string openid)
        {
            // Falls back from the given group to any group, then to an "openid:" prefix of at most
            // 8 characters (a 5-character id is shown whole), and last to a fixed unknown-user
            // text.
            if (TryGetNick(groupId, openid, out var n) || TryGetNickAny(openid, out n))
                return n;
            if (!string.IsNullOrWhiteSpace(openid)) return "openid:" + openid[..Math.Min(8, openid.Length)];
            return "未知用户";
        }

        public IEnumerable<string> GetAllGroupKeys() => _groups.Keys;

        public List<(string OpenId, string Nick, DateTime LastSeen)> GetRecentMembers(int top = 200)
        {
            var merged = new Dictionary<string, (string Nick, DateTime LastSeen)>(StringComparer.Ordinal);
            foreach (var group in _groups.Values)
            {
                foreach (var kv in group)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    var nick = kv.Value.nick;
                    var seen = kv.Value.last_seen;
                    if (!merged.TryGetValue(kv.Key, out var cur))
                    {
                        merged[kv.Key] = (nick, seen);
                        continue;
                    }

                    // LastSeen is raised first, so the next check is true exactly when this
                    // entry's time is the new maximum or equals it.
                    if (seen > cur.LastSeen) cur.LastSeen = seen;
                    if (!string.IsNullOrEmpty(nick) && seen >= cur.LastSeen) cur.Nick = nick;
                    merged[kv.Key] = cur;
                }
            }

            return merged
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
                .OrderByDescending(kv => kv.Value.LastSeen)
                .Take(top)
                .Select(kv => (kv.Key, kv.Value.Nick, kv.Value.LastSeen))
                .ToList();
        }

        public bool TryGetGroupSummary(string groupId, out string summary)
        {
            summary = "";
            // Fails for blank, unknown or empty groups, which also makes the First() below safe.
            if (string.IsNullOrWhiteSpace(groupId) || !_groups.TryGetValue(groupId, out var g) || g.IsEmpty) return false;
            var latest = g.Values.OrderByDescending(m => m.last_seen).First();
            var bits = new List<string> { $"成员{g.Count}" };
            // Gives, e.g., "成员12 · 最近活跃 03-05 14:20 · 最近发言 Ann". Time and nick are left out when
            // they are unset or empty.
            if (latest.last_seen > DateTime.MinValue) bits.Add($"最近活跃 {latest.last_seen:MM-dd HH:mm}");
            if (!string.IsNullOrEmpty(latest.nick)) bits.Add("最近发言 " + latest.nick);
            summary = string.Join(" · ", bits);
            return true;
        }

        /// <summary>把新版 member_openid 和旧版 author.id 记成同一个人。</summary>
        public void LearnUnion(string openid, string union)
        {
            // Ignores blanks and self-links. The write and save happen only when the stored union
            // is new or different, and a later call for the same openid overwrites the earlier
            // union.
            if (string.IsNullOrWhiteSpace(openid) || string.IsNullOrWhiteSpace(union)) return;
            if (string.Equals(openid, union, StringComparison.Ordinal)) return;
            if (_unionByOpenid.TryGetValue(openid, out var old) && string.Equals(old, union, StringComparison.Ordinal)) return;
            _unionByOpenid[openid] = union;
            ScheduleSave();
        }

        /// <summary>读取跨版本身份。关系是自动学到的，不要求主人录入。</summary>
        public string GetUnion(string openid)
            => !string.IsNullOrWhiteSpace(openid) && _unionByOpenid.ContainsKey(openid) ? ResolveUnionChain(openid) : "";

        /// <summary>
        /// Follows openid → union → … until a key has no entry, an empty or self value, or repeats.
        /// a→b, b→c gives c, while a→b, b→a stops on revisiting a and returns a.
        /// </summary>
        private string ResolveUnionChain(string key)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cur = key;
            while (seen.Add(cur) && _unionByOpenid.TryGetValue(cur, out var next) && !string.IsNullOrEmpty(next) && !string.Equals(next, cur, StringComparison.Ordinal))
                cur = next;
            return cur;
        }

        /// <summary>旧 key 迁入新 key 后，所有指向旧 key 的历史关系改指新 key，不留悬空链。</summary>
        public void RepointTo(string fromKey, string toKey)
        {
            // Each entry whose value's chain ends at fromKey is set to point straight at toKey,
            // e.g. x→from becomes x→to. ConcurrentDictionary allows these writes during its own
            // enumeration.
            if (string.IsNullOrWhiteSpace(fromKey) || string.IsNullOrWhiteSpace(toKey) || string.Equals(fromKey, toKey, StringComparison.Ordinal)) return;
            var changed = false;
            foreach (var kv in _unionByOpenid)
            {
                if (string.Equals(ResolveUnionChain(kv.Value), fromKey, StringComparison.Ordinal))
                {
                    _unionByOpenid[kv.Key] = toKey;
                    changed = true;
                }
            }
            if (changed) ScheduleSave();
        }

        /// <summary>
        /// Each call disposes the pending timer and starts a new one firing once after 3000 ms, so
        /// only the last change in a burst triggers a write. Both files are written whatever
        /// changed.
        /// </summary>
        private void ScheduleSave()
        {
            lock (_saveLock)
            {
                _saveTimer?.Dispose();
                _saveTimer = new System.Threading.Timer(_ =>
                {
                    Save();
                    SaveUnions();
                }, null, 3000, System.Threading.Timeout.Infinite);
            }
        }


        private void SaveUnions()
        {
            lock (_saveLock)
            {
                try
                {
                    // Writing to a .tmp file and then moving it over the target means the real
                    // file is replaced only by a fully written one. Any exception is swallowed,
                    // leaving the previous file until the next save.
                    var tmp = _unionFilePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(_unionByOpenid.ToDictionary(kv => kv.Key, kv => kv.Value)));
                    File.Move(tmp, _unionFilePath, true);
                }
                catch { }
            }
        }

        private void LoadUnions()
        {
            try
            {
                if (!File.Exists(_unionFilePath)) return;
                var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_unionFilePath));
                if (raw == null) return;
                // Entries are merged into the map, overwriting any existing key with the file's
                // value.
                foreach (var kv in raw) _unionByOpenid[kv.Key] = kv.Value;
            }
            catch { }
        }

        /// <summary>立即持久化当前缓存到磁盘。</summary>
        private void Save()
        {
            lock (_saveLock)
            {
                try
                {
                    // Copies each group into a plain dictionary so serialization walks a fixed set
                    // of keys while other threads keep updating the live maps.
                    var snapshot = new Dictionary<string, Dictionary<string, MemberInfo>>(_groups.Count);
                    foreach (var (gid, members) in _groups)
                        snapshot[gid] = members.ToDictionary(m => m.Key, m => m.Value);
                    var tmp = _filePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot,
                        new JsonSerializerOptions { WriteIndented = false }));
                    File.Move(tmp, _filePath, true);
                }
                catch { }
            }
        }

        /// <summary>从磁盘加载缓存数据，丢弃超过 ExpireAfter 未活跃的成员。</summary>
        private void Load()
        {
            try
            {
                if (!File.Exists(_filePath)) return;
                var text = File.ReadAllText(_filePath);
                var raw = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, MemberInfo>>>(text);
                if (raw == null) return;
                // The cutoff is now minus 90 days, e.g. a member last seen 91 days ago is dropped.
                // A group left with no fresh members is not restored at all.
                var cutoff = DateTime.Now - ExpireAfter;
                foreach (var (gid, members) in raw)
                {
                    // 只恢复未过期的成员
                    var fresh = new ConcurrentDictionary<string, MemberInfo>(
                        members.Where(m => m.Value.last_seen > cutoff));
                    if (!fresh.IsEmpty)
                        _groups[gid] = fresh;
                }
            }
            catch { }
        }

        /// <summary>淘汰基础数据：群数上限 + 群成员上限，避免长期运行内存无限扩张。</summary>
        private void EnforceLimits(string touchedGroup)
        {
            // 1. 本群成员超限 → 淘汰最久未活跃的
            if (_groups.TryGetValue(touchedGroup, out var members) && members.Count > MaxMembersPerGroup)
            {
                // Removes the oldest surplus, e.g. 3002 members drops the 2 with the earliest
                // last_seen.
                foreach (var k in members.OrderBy(m => m.Value.last_seen)
                                         .Take(members.Count - MaxMembersPerGroup).Select(m => m.Key).ToList())
                    members.TryRemove(k, out _);
            }
            // 2. 群总数超限 → 淘汰最久未活跃的群
            if (_groups.Count <= MaxGroups) return;
            // A group's age is its newest member's last_seen, with empty groups ranked oldest, and
            // the surplus above 200 is removed. The pair overload of TryRemove deletes a group
            // only while its key still maps to that same inner dictionary.
            foreach (var k in _groups.OrderBy(kv => kv.Value.Values.Count > 0 ? kv.Value.Values.Max(m => m.last_seen) : DateTime.MinValue)
                                     .Take(_groups.Count - MaxGroups).ToList())
                _groups.TryRemove(k);
        }
    }
}
