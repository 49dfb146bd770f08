/*
 * A process-wide map from group id to display name, saved as JSON under the user's AppData folder.
 * It loads on first use, and each change that alters the map rewrites the whole file.
 */
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;

namespace MelreRix.Services;

/// <summary>
/// 运行时已知的群聊登记表（内存 + 持久化），用于：
///   1. 微信侧把解析好的接收者 id（清洗格式、未约束类型可能是 XML id / GM🔐...）记住
///   2. QQ 官方侧把 group_openid 与群名记住
/// 强约束目标群无法在配置中填写名称或 openid 时，登记群作为兜底，并在界面醒目提示。
/// </summary>
public static class RuntimeGroupRegistry
{
    /// <summary>
    /// A concurrent map, so registrations from several threads do not corrupt it. Keys are group
    /// ids and values are names, with "" meaning no name is known.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Groups = new();
    private static readonly string StoreDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix");
    private static readonly string StorePath = Path.Combine(StoreDir, "runtime_groups.json");
    private static readonly object IoLock = new();

    static RuntimeGroupRegistry()
    {
        // Runs once, on the first access to any member. A missing or unreadable file leaves the
        // registry empty.
        LoadFromDisk();
    }

    /// <summary>登记一个群（按标识去重；同名可补全）</summary>
    public static void Register(string groupOpenid, string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupOpenid)) return;
        var name = groupName ?? "";

        var isNew = !Groups.ContainsKey(groupOpenid);
        var updated = false;
        // A blank or unchanged name keeps the stored one. For example, Register("g","Team")
        // followed by Register("g","") keeps "Team" and does not write the file.
        Groups.AddOrUpdate(groupOpenid, name, (_, old) =>
        {
            if (string.IsNullOrWhiteSpace(name) || name == old) return old;
            updated = true;
            return name;
        });

        if (isNew || updated) Persist();
    }

    /// <summary>登记群兜底名称（供解析示能追踪等非持久化场景）</summary>
    public static bool TryGetName(string openid, out string name)
    {
        if (Groups.TryGetValue(openid, out var n))
        {
            name = n;
            return true;
        }
        name = "";
        return false;
    }

    /// <summary>
    /// Returns a copied array, so callers can enumerate it while the registry changes.
    /// </summary>
    public static IReadOnlyCollection<KeyValuePair<string, string>> All() => Groups.ToArray();

    /// <summary>从登记表移除群（持久化）</summary>
    public static void Remove(string groupOpenid)
    {
        if (string.IsNullOrWhiteSpace(groupOpenid)) return;
        // The key is trimmed here, matching the trimmed keys produced by LoadFromDisk.
        var key = groupOpenid.Trim();
        if (Groups.TryRemove(key, out _))
            Persist();
    }

    public static void Clear()
    {
        Groups.Clear();
        Persist();
    }

    private static void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            var json = File.ReadAllText(StorePath);
            var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            if (map == null) return;
            foreach (var kv in map)
            {
                // Blank keys are dropped and null names become "", so later lookups never return
                // null.
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                Groups.TryAdd(kv.Key.Trim(), kv.Value ?? "");
            }
        }
        catch { }
    }

    private static void Persist()
    {
        lock (IoLock)
        {
            try
            {
                Directory.CreateDirectory(StoreDir);
                // Keys are sorted ordinally so the saved file has a stable order between writes.
                var snapshot = Groups
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                // Writing to a .tmp file first means the existing file is replaced only after the
                // new content is fully written. The lock keeps concurrent saves from sharing that
                // temp file.
                var tmp = StorePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(snapshot, Formatting.Indented));
                if (File.Exists(StorePath)) File.Delete(StorePath);
                File.Move(tmp, StorePath);
            }
            catch { }
        }
    }
}
