/*
 * Fetches a persona list from the account server with the user's token, keeps the returned `data`
 * object as a compact JSON string in the config cache, and reads that cache back as dropdown
 * entries or a single prompt. FetchAsync always asks the server and falls back to the cache it is
 * given. RefreshCacheAsync limits requests by elapsed time and by a single in-flight flag, then
 * writes the changed cache and, when following the cloud, the server's `current` id before saving.
 * ResolvePrompt and ToInfos both read the `personas` array through ParseCache, so blank or
 * malformed cache text reads as an empty list. The config passed to RefreshCacheAsync is
 * remembered for later FetchAsync calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>云端人设条目（下拉框显示名字与描述，Tag 为 Id）。</summary>
    public sealed class PersonaInfo
    {
        /// <summary>
        /// Matches the `id` field of a cached persona, or OfficialPersonaId for the built-in entry.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// 云端人设：从账号服务器 persona.php 拉取人设列表（token 鉴权，{code,msg,data} 回复），
    /// 整个 data 存进 AIPersonaCache，服务器不可达时沿用上次的列表。
    /// </summary>
    public static class PersonaService
    {
        /// <summary>内置官方人设的 Id（提示词由 MoodEngine 提供，不走云端）。</summary>
        public const string OfficialPersonaId = "official_bridavex";

        /// <summary>
        /// A timeout after 10 seconds raises an exception, which RequestListAsync turns into null.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Set on every RefreshCacheAsync call; FetchAsync prefers it over loading the config from
        /// disk.
        /// </summary>
        private static AppConfig? _config;
        /// <summary>
        /// MinValue makes the first RefreshCacheAsync pass the age check.
        /// </summary>
        private static DateTime _lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// 0 when idle and 1 while a refresh runs; it is swapped atomically so that only one caller
        /// gets past the guard.
        /// </summary>
        private static int _refreshing;

        /// <summary>
        /// 拉取人设列表：返回 (是否来自服务器, 列表（首项为官方人设）, 新缓存串)。
        /// 服务器不可达/未登录时列表取自传入的缓存，新缓存串即原缓存。
        /// </summary>
        public static async Task<(bool fromServer, List<PersonaInfo> infos, string newCache)> FetchAsync(string? cache)
        {
            // Settings windows may ask before the bot ever refreshed, so the saved config stands in.
            var data = await RequestListAsync(_config ?? AppConfig.Load());
            // Example: if the server answers, the new data JSON becomes the cache. If the server
            // is unreachable and the cache is non-empty, the cache comes back unchanged. If both
            // are null, the result is "" and the list holds only the official entry.
            string source = data?.ToString(Newtonsoft.Json.Formatting.None) ?? cache ?? "";
            return (data != null, ToInfos(ParseCache(source)), source);
        }

        /// <summary>
        /// 缓存超过 maxAge 才向服务器刷新（TimeSpan.Zero = 立即刷新）；有变化写回 AIPersonaCache 并保存，
        /// 开启「跟随云端人设」时改用服务端指定的人设。失败静默，沿用旧缓存。
        /// </summary>
        public static async Task RefreshCacheAsync(AppConfig config, TimeSpan maxAge)
        {
            _config = config;
            // Example: with maxAge of 5 minutes and the last attempt 2 minutes ago, this returns
            // at once. With TimeSpan.Zero the check passes unless the clock has moved backwards.
            if (DateTime.UtcNow - _lastRefreshUtc < maxAge) return;
            // Every AI reply calls this; one request at a time is enough.
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            // The finally block resets the in-flight flag on every exit, including the early
            // return when data is null.
            try
            {
                // A failed attempt also counts, so a dead server is not hit on every message.
                _lastRefreshUtc = DateTime.UtcNow;
                // A null result covers a missing token, a non-zero code, and network or parse
                // failures. In each case the old cache stays and nothing is saved.
                var data = await RequestListAsync(config);
                if (data == null) return;
                bool changed = false;
                // The compact form is compared as a string with the stored cache, so only a change
                // in text counts as a change.
                string cache = data.ToString(Newtonsoft.Json.Formatting.None);
                if (config.AIPersonaCache != cache) { config.AIPersonaCache = cache; changed = true; }
                string current = data.Value<string>("current") ?? "";
                // A missing or blank `current` leaves the chosen persona as it is, even when
                // following the cloud.
                if (config.AIPersonaFollowCloud && !string.IsNullOrWhiteSpace(current) && config.AIPersonaId != current)
                {
                    config.AIPersonaId = current;
                    changed = true;
                }
                // Saving only on change avoids a disk write on every AI reply.
                if (changed) config.Save();
            }
            catch
            {
                // 刷新失败不影响回复，继续用旧缓存
            }
            finally
            {
                Interlocked.Exchange(ref _refreshing, 0);
            }
        }

        /// <summary>从缓存里取指定人设的提示词；找不到（或提示词为空）返回 null，调用方回落本地 SystemPrompt。</summary>
        public static string? ResolvePrompt(string? personaId, string? cache)
        {
            if (string.IsNullOrWhiteSpace(personaId)) return null;
            foreach (var p in Personas(ParseCache(cache)))
            {
                // The first entry with a matching id decides the result; later entries with the
                // same id are never reached.
                if (p.Value<string>("id") == personaId)
                {
                    var prompt = p.Value<string>("prompt");
                    // A blank prompt returns null even though the id matched.
                    return string.IsNullOrWhiteSpace(prompt) ? null : prompt;
                }
            }
            return null;
        }

        /// <summary>POST {账号服务器}/persona.php {action:list, token}，code 0 时返回 data，否则 null。</summary>
        private static async Task<JObject?> RequestListAsync(AppConfig config)
        {
            // Without a token no request is sent and callers fall back to the cache.
            if (string.IsNullOrWhiteSpace(config.UserToken)) return null;
            try
            {
                var payload = new JObject { ["action"] = "list", ["token"] = config.UserToken };
                // The body sent is {"action":"list","token":…}.
                using var content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync($"{config.AccountApiBase}/persona.php", content);
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A non-JSON reply throws in Parse and is caught as null; a `data` value that is
                // not an object also gives null.
                return json["code"]?.Value<int>() == 0 ? json["data"] as JObject : null;
            }
            catch
            {
                return null;
            }
        }

        private static JObject ParseCache(string? cache)
        {
            if (string.IsNullOrWhiteSpace(cache)) return new JObject();
            try { return JObject.Parse(cache); }
            catch { return new JObject(); }
        }

        /// <summary>
        /// A missing or non-array `personas` yields nothing, and non-object elements are skipped.
        /// </summary>
        private static IEnumerable<JObject> Personas(JObject data) => (data["personas"] as JArray ?? new JArray()).OfType<JObject>();

        private static List<PersonaInfo> ToInfos(JObject data)
        {
            // The official entry is always first, even with an empty or unreadable cache.
            var list = new List<PersonaInfo>
            {
                new() { Id = OfficialPersonaId, Name = "官方泡芙", Description = "内置人设（情绪引擎）" }
            };
            foreach (var p in Personas(data))
            {
                var id = p.Value<string>("id") ?? "";
                // Entries with a blank id, or one equal to the official id, are dropped, so the
                // official persona appears once; a missing name falls back to the id.
                if (string.IsNullOrWhiteSpace(id) || id == OfficialPersonaId) continue;
                list.Add(new PersonaInfo
                {
                    Id = id,
                    Name = p.Value<string>("name") ?? id,
                    Description = p.Value<string>("description") ?? ""
                });
            }
            return list;
        }
    }
}
