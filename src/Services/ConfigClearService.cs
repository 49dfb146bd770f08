/*
 * Wipes the app's local runtime data while leaving config.json alone. It calls each store's clear
 * method through TryClear, deletes a fixed list of files from the MelreRix folder under roaming
 * ApplicationData, and removes the context media directory. Every step catches its own exception,
 * so one failure does not stop the rest, and the result is a one-line summary with counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelreRix.Models;

namespace MelreRix.Services
{
    /// <summary>
    /// 配置 / 本机数据清空服务 —— 纯逻辑，
    /// 不依赖 WPF 控件，方便独立维护。
    /// </summary>
    public static class ConfigClearService
    {
        /// <summary>
        /// Resolved on each access under the per-user roaming ApplicationData folder.
        /// </summary>
        private static string DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix");

        /// <summary>
        /// 清空本机全部运行数据（供升级重启前调用）：名片档案、群注册表（含黑名单）、
        /// 群消息缓存、AI 上下文、记忆库、积分/签到/黑名单、机器人 openid 缓存，
        /// 以及 error.log / crash.log。返回摘要文本。
        /// 不动 config.json —— 登录信息与开关设置保留。
        /// </summary>
        public static string ClearLocalData(UserCoinData coinData)
        {
            // The two lists mix store labels and file names, so one kind of data can count twice,
            // once as a store and once as its file.
            var cleared = new List<string>();
            var failed = new List<string>();

            TryClear("群注册表", () => RuntimeGroupRegistry.Clear(), cleared, failed);
            TryClear("身份档案", () => IdentityCacheService.Instance.ClearAll(), cleared, failed);
            TryClear("群消息缓存", () => GroupActivityStore.ClearAll(), cleared, failed);
            TryClear("AI 上下文", () => ChatContextManager.ClearAll(), cleared, failed);
            TryClear("本地记忆库", () => MemoryStore.ClearAll(), cleared, failed);
            TryClear("积分与签到数据", () => coinData.ClearAll(), cleared, failed);
            TryClear("机器人 openid 缓存", () => QQOfficialService.ClearBotOpenIdCache(), cleared, failed);

            foreach (var n in new[] { "identity_cache.json", "identity_union.json", "runtime_groups.json",
                                      "group_activity.json", "coins.json", "bot_openid_cache.json",
                                      "error.log", "crash.log", "sync_debug.log" })
            {
                try
                {
                    var p = Path.Combine(DataDir, n);
                    // Only files that exist are counted; an absent file is neither cleared nor
                    // failed.
                    if (File.Exists(p)) { File.Delete(p); cleared.Add(n); }
                }
                catch { failed.Add(n); }
            }

            // AI 上下文媒体文件
            try
            {
                // Counted as cleared whenever no exception occurs, even if the folder was absent;
                // an exception is swallowed without adding to failed.
                if (Directory.Exists(ContextMediaStore.MediaDir)) Directory.Delete(ContextMediaStore.MediaDir, true);
                cleared.Add("上下文媒体缓存");
            }
            catch { }

            var summary = $"本机数据已清空（{cleared.Count} 项）";
            // Example: 12 cleared and 4 failed gives "本机数据已清空（12 项）；4 项未能删除（a、b、c）", naming only
            // the first three failures.
            if (failed.Count > 0) summary += $"；{failed.Count} 项未能删除（{string.Join("、", System.Linq.Enumerable.Take(failed, 3))}）";
            return summary;
        }

        /// <summary>
        /// Runs one clear step and records its label in exactly one of the two lists, depending on
        /// whether the step throws.
        /// </summary>
        private static void TryClear(string label, Action action, List<string> done, List<string> failed)
        {
            try { action(); done.Add(label); }
            catch { failed.Add(label); }
        }
    }
}
