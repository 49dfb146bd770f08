/*
 * Handles the group-chat features of the main window: chat-activity points, daily essence
 * collection, member display names, image-draw shortcuts, coin account keys and @-target
 * extraction. RecordChatActivity keeps per group-and-user session state and credits coins under
 * the key from CoinKeyOf. SendChatPointsRewardAsync then reads that balance into the announcement.
 * TryCollectEssence takes its keywords from GetEssenceKeywordsForGroup and stores hits in a
 * day-scoped, lock-guarded collection. ExtractAtTargets layers several @ formats and relies on
 * CollectAtOpenIds for nested structured segments.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelreRix.Models;
using MelreRix.Services;
using ZXing;
using ZXing.Common;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        // 聊天积分：群友在群内发言后，若满足「单次间隔在会话窗口内 + 累计活跃分钟数」则入账积分。
        // 会话窗口（分钟）：群友两条相邻发言间隔小于该值视为同一会话继续累计，否则重置累计。
        private const double ChatPointsSessionGapMinutes = 5.0;

        /// <summary>五子棋 AI 玩家的 userId。</summary>
        private const string GomokuAiPlayerId = "AI_BOT";

        /// <summary>
        /// Read on every call for thresholds, reward amounts, templates, keyword rules and the
        /// nickname fallback text, so edits to it take effect on the next message.
        /// </summary>
        private readonly AppConfig _config;
        private QQOfficialService _qqOfficial;
        private readonly SendOrchestrator _sender;
        private readonly MonitorService _monitor;
        private readonly ResourceMonitorService _resourceMonitor;
        private AiReplyService _aiReply;
        private readonly StickerReplyService _stickerReply;
        private readonly MemeCaptionService _memeCaption;
        private bool _botRunning;
        private bool _isBotStarting;
        private CancellationTokenSource _botStartCts;
        private DispatcherTimer _vipCheckTimer;
        private int _vipWarningShown;
        private bool _wasVipValid;
        private bool _autoReloginBusy;
        private CloudSyncService _cloudSync;
        private DispatcherTimer _timerSystemTimer;       // 定时器系统
        private int _timerSystemTickInFlight;          // 重入标记
        private int _timerSystemGeneration;            // 代际计数
        private DateTime? _timerSystemArmedFor;        // 当前轮已触发的分钟
        private DispatcherTimer _hourlyChimeTimer;       // 整点报时
        private int _hourlyChimeTickInFlight;
        private DispatcherTimer _essenceReportTimer;
        private int _essenceReportTickInFlight;

        // AI回复计数统计
        private int _aiTextReplyCount;
        private int _aiImageReplyCount;
        private int _aiVoiceReplyCount;
        private int _aiStickerReplyCount;
        private bool _hasWarnedNoApiKey; // 标记是否已提示过未配置 API
        private bool _monitorWhitelistWarned; // 是否已警告过「未配置监控白名单」

        // 闲聊功能计时器
        private DispatcherTimer _proactiveChatTimer;
        // 统计报告定时器
        private DispatcherTimer _statsReportTimer;
        private int _statsReportTickInFlight;

        // 自动更新相关
        private bool _updateRunning;
        private static int _updateInProgress;  // 保持静态，整个文件共享
        private const int JoinQuizAnswerGraceSeconds = 10; // 答题超时后 N 秒内仍接受延迟答案

        // 启动进度条相关
        private Border _startupProgressBorder;
        private Run _startupFilledRun, _startupEmptyRun, _startupPercentRun, _startupLabelRun, _startupTimeRun;
        private DispatcherTimer _startupProgressTimer;
        private DateTime _startupStartTime;
        private int _startupPercent;
        private bool _startupIndeterminate;
        private int _startupSlidePos;
        private bool _startupProgressFinished;
        private const int StartupBarChars = 20;
        private const int StartupSliderChars = 3;

        // 用户头像缓存
        private string _lastAvatarHash;

        // ========== 托盘后台化 ==========
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private System.Windows.Forms.ContextMenuStrip _trayMenu;
        private bool _realExitRequested;
        private bool _cleanedUp;
        private bool _isUpdatingToggles; // 全量刷新期间屏蔽 Checked/Unchecked 事件
        private int _messageStatsDirtyCount; // 消息统计重算防抖计数

        private DispatcherTimer _darkModeAutoTimer;     // 定时深色主题自动切换


        /// <summary>
        /// 聊天积分：记录群友活跃；若满足累计活跃分钟数则返回本次发放的积分值，否则返回 0。
        /// </summary>
        private long RecordChatActivity(string groupId, string userId)
        {
            // A return of 0 means "no reward this time". It is also what blank ids and unmonitored
            // groups produce.
            if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(userId)) return 0;
            if (!IsGroupMonitored(groupId)) return 0; // 只在监控白名单群生效
            // Non-positive settings fall back to 30 active minutes and 10 points per reward.
            int threshold = _config.ChatPointsActiveMinutes > 0 ? _config.ChatPointsActiveMinutes : 30;
            long reward = _config.ChatPointsReward > 0 ? _config.ChatPointsReward : 10;
            DateTime now = DateTime.Now;
            // Group and user are combined so the same user accumulates separately in each group.
            string key = groupId + "_" + userId;

            // The first message creates a zero-minute state. Later messages mutate and return the
            // existing object, so the state returned here is the shared instance and the
            // subtraction below persists.
            var state = _chatActivity.AddOrUpdate(key, _ => new ChatActivityState { LastMessageTime = now, AccumulatedMinutes = 0 },
                (_, old) =>
                {
                    // Example: messages at 10:00, 10:03 and 10:07 add gaps of 3 and 4, giving 7
                    // minutes. A 6-minute gap resets the total to 0. A zero or negative gap leaves
                    // the total unchanged but still moves LastMessageTime.
                    double gap = (now - old.LastMessageTime).TotalMinutes;
                    if (gap > 0 && gap <= ChatPointsSessionGapMinutes) old.AccumulatedMinutes += gap;
                    else if (gap > ChatPointsSessionGapMinutes) old.AccumulatedMinutes = 0;
                    old.LastMessageTime = now;
                    return old;
                });

            // Below the threshold nothing is credited, and the accumulated minutes keep growing.
            if (state.AccumulatedMinutes < threshold) return 0;

            // 累计活跃分钟数达标：减去阈值（保留溢出分钟以连续计算），入账积分
            state.AccumulatedMinutes -= threshold;
            // The key goes through CoinKeyOf so openid balances are merged first. A missing
            // account starts at the reward, and an existing one adds it. The data is saved after
            // every credit.
            _ = _coinData.Coins.AddOrUpdate(CoinKeyOf(userId), reward, (_, old) => old + reward);
            _coinData.Save();
            return reward;
        }

        private async Task SendChatPointsRewardAsync(string groupId, string userId, long reward, string msgId = null)
        {
            // Recomputes the threshold with the same fallback as RecordChatActivity, so the text
            // shows the rule that was applied while the config is unchanged.
            int threshold = _config.ChatPointsActiveMinutes > 0 ? _config.ChatPointsActiveMinutes : 30;
            // Reads the balance after the credit. GetOrAdd creates a zero entry if the account is
            // absent.
            long balance = _coinData.Coins.GetOrAdd(CoinKeyOf(userId), 0);
            string tmpl = string.IsNullOrWhiteSpace(_config.ChatPointsRewardText)
                ? "[CQ:at,qq={user}] 🎉 在本群活跃满 {threshold} 分钟，获得 {reward} 积分！\n当前积分：{balance}"
                : _config.ChatPointsRewardText;
            // Placeholders are replaced literally. A custom template may omit any of them, and in
            // the default template {user} lands inside a CQ at code.
            var msg = tmpl.Replace("{user}", userId)
                .Replace("{threshold}", threshold.ToString())
                .Replace("{reward}", reward.ToString())
                .Replace("{balance}", balance.ToString());
            await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, msg);
            // Invoke marshals the log entry to the UI thread, because the code after the await may
            // not be running on it.
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[聊天得积分] {userId} 在群 {groupId} 活跃满 {threshold} 分钟，奖励 {reward} 积分",
                Timestamp = DateTime.Now,
                GroupId = groupId,
                UserId = userId
            }));
        }

        /// <summary>
        /// 精华消息：若该群开启采集且命中关键词，则把该条消息存入当日内存收藏夹。
        /// </summary>
        private void TryCollectEssence(string groupId, string userId, string msgId, string content)
        {
            if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(content)) return;
            if (!IsGroupMonitored(groupId)) return;
            // An empty list means collection is disabled for this group: no matching rule and no
            // global keywords.
            var keywords = GetEssenceKeywordsForGroup(groupId);
            if (keywords.Count == 0) return;
            // A case-insensitive substring match on the raw content. The reported hit is the first
            // matching keyword in list order.
            var hit = keywords.FirstOrDefault(k => content.Contains(k, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return;
            // The stored text has CQ codes removed. A message made only of codes is not collected.
            var text = CleanCqCodes(content).Trim();
            if (text.Length == 0) return;
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // The lock serializes the day rollover with list mutation across concurrent message
            // handlers.
            lock (_essenceLock)
            {
                // The first collection on a new day clears every group's list, not just this
                // group's.
                if (_essenceDay != today) { _dailyEssences.Clear(); _essenceDay = today; }
                var list = _dailyEssences.GetOrAdd(groupId, _ => new List<(string, string, string, DateTime)>());
                // Messages with the same msgId are skipped. Messages without an id are never
                // deduplicated.
                if (!string.IsNullOrEmpty(msgId) && list.Any(e => e.Item2 == msgId)) return;
                list.Add((userId, msgId ?? "", text, DateTime.Now));
                // Each group keeps at most 200 entries per day, dropping the oldest first.
                if (list.Count > 200) list.RemoveAt(0);
            }
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[精华消息] 群 {groupId} 已收藏 {userId} 的发言（命中关键词：{hit}）",
                Timestamp = DateTime.Now,
                GroupId = groupId,
                UserId = userId
            }));
        }

        /// <summary>
        /// 精华关键词→群绑定：优先取当前群所属规则的关键词；未绑定的群回退旧「全局关键词」。
        /// </summary>
        private List<string> GetEssenceKeywordsForGroup(string groupId)
        {
            // Rules are checked in order, and the first rule with keywords whose group list
            // matches wins. A rule with blank keywords is skipped, so its groups fall through to
            // later rules or the global list.
            var rules = _config.EssenceGroupKeywords ?? new List<EssenceKeywordItem>();
            foreach (var r in rules)
            {
                if (string.IsNullOrWhiteSpace(r.Keywords)) continue;
                // Group ids may be separated by ASCII or full-width commas or by newlines.
                // Keywords below split on commas only.
                var gids = (r.GroupIds ?? "").Split(new[] { ',', '，', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
                // GroupIds 为空 = 全群生效
                if (gids.Count > 0 && !gids.Any(id => _config.GroupMatches(id, groupId))) continue;
                // Example: GroupIds "" with Keywords "a, b" yields ["a","b"] for every group.
                return r.Keywords.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            }
            // Used when no rule matched, including when no rules are configured at all.
            return (_config.EssenceKeywords ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }

        /// <summary>
        /// Resolution order: the user's registered nickname, then the live member lookup, then the
        /// identity cache for this group, then for any group, and finally the raw userId.
        /// </summary>
        private async Task<string> GetGroupMemberDisplayNameAsync(string groupId, string userId)
        {
            // 优先读用户自己登记的昵称
            if (_coinData.Nicknames.TryGetValue(CoinKeyOf(userId), out var reg) && !string.IsNullOrWhiteSpace(reg))
                return reg;
            // Any lookup failure is swallowed so resolution falls through to the cache.
            try
            {
                var info = await _qqOfficial.GetGroupMemberInfoAsync(groupId, userId);
                var nickname = info?["nickname"]?.ToString();
                if (!string.IsNullOrWhiteSpace(nickname)) return nickname;
            }
            catch { }
            if (IdentityCacheService.Instance.TryGetNick(groupId, userId, out var displayNick) ||
                IdentityCacheService.Instance.TryGetNickAny(userId, out displayNick))
                return displayNick;
            return userId;
        }

        /// <summary>
        /// 排行使用的昵称解析入口：
        ///   优先：用户自己登记的昵称。
        ///   次选：身份缓存中的群名片/昵称。
        ///   兜底：配置的「未登记昵称」文本。
        /// </summary>
        private (string text, string note) GetRankDisplay(string userId, string groupId = "")
        {
            // ① 用户自己登记的昵称
            if (_coinData.Nicknames.TryGetValue(CoinKeyOf(userId), out var reg) && !string.IsNullOrWhiteSpace(reg))
                return (reg, "");
            // ② 读群名片/昵称缓存
            if (IdentityCacheService.Instance.TryGetNick(groupId, userId, out var nick) ||
                IdentityCacheService.Instance.TryGetNickAny(userId, out nick))
                return (nick, "");

            // 兜底：配置的未登记昵称文本
            var fallback = _config.UnregisteredNickText;
            // Unlike GetGroupMemberDisplayNameAsync, this makes no network call and never returns
            // the raw id. The note element is always empty.
            return (string.IsNullOrWhiteSpace(fallback) ? "（未登记昵称）" : fallback, "");
        }

        /// <summary>
        /// Cost 0 makes the draw free. The no-money text is still passed through.
        /// </summary>
        private async Task<bool> HandleGroupWifeAsync(string groupId, string userId, string msgId = null)
            => await HandleGroupImageDrawAsync(groupId, userId,
                folderPath: _config.GroupWifeImageFolder, cost: 0,
                message: _config.GroupWifeMessage,
                successText: _config.GroupWifeSuccessText, noMoneyText: _config.GroupWifeNoMoneyText,
                featureName: "今日缘分", defaultMessage: "今天的缘分是这一位~", msgId: msgId);

        /// <summary>
        /// Same free image draw as HandleGroupWifeAsync, with its own folder, texts and feature
        /// name.
        /// </summary>
        private async Task<bool> HandleGroupHandsomeAsync(string groupId, string userId, string msgId = null)
            => await HandleGroupImageDrawAsync(groupId, userId,
                folderPath: _config.GroupHandsomeImageFolder, cost: 0,
                message: _config.GroupHandsomeMessage,
                successText: _config.GroupHandsomeSuccessText, noMoneyText: _config.GroupHandsomeNoMoneyText,
                featureName: "今日男神", defaultMessage: "今日男神是这一位~", msgId: msgId);

        // 积分账户可能以 openid 与 union_openid 两种口径写入。为避免余额丢失，读写前先把 openid
        // 键下的余额迁移到 union_openid 键。
        private string CoinKeyOf(string userId)
        {
            // The identity cache maps this id to its union id, if one is known.
            var union = IdentityCacheService.Instance.GetUnion(userId);
            if (string.IsNullOrEmpty(union) || string.Equals(union, userId, StringComparison.Ordinal))
                return userId; // 无 union 或自身就是 union → 直接用
            // Migration is attempted on every lookup. A log entry is written only when the call
            // returns true.
            if (_coinData.MigrateOpenIdToUnion(userId, union))
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[积分账户] openid " + userId + " 的分群余额已合并到跨群统一账户", Timestamp = DateTime.Now, UserId = userId }));
            // Every later read and write of this user's coins uses the union key.
            return union;
        }

        /// <summary>
        /// 从消息中取出所有被 @ 的 openid；兼容 CQ:at、结构化 at 段、QQ 官方 @openid 以及明文 @昵称。
        /// </summary>
        private static List<string> ExtractAtTargets(string content, JToken elements = null, string groupId = "")
        {
            // Ids keep first-seen order across all layers, and duplicates are skipped.
            var targets = new List<string>();
            if (string.IsNullOrEmpty(content) && elements == null) return targets;

            // 1) CQ 码:[CQ:at,qq=xxx]
            if (!string.IsNullOrEmpty(content))
            {
                // Captures the id up to "]", "," or whitespace, so extra CQ parameters after qq
                // are ignored.
                foreach (Match m in Regex.Matches(content, @"\[CQ:at,qq=(?<id>[^\],\s]+)\]"))
                {
                    var id = m.Groups["id"].Value.Trim();
                    if (!string.IsNullOrEmpty(id) && !targets.Contains(id)) targets.Add(id);
                }
            }
            // 2) QQ 官方 @openid（<@openid> 或 <@!openid>）
            if (!string.IsNullOrEmpty(content))
            {
                // The bot's openid for this group is looked up once and reused for every match.
                var hasBotOpenId = QQOfficialService.TryGetBotOpenId(groupId, out var botOpenId);
                // Matches <@id> or <@!id> only when the id has at least eight alphanumeric
                // characters.
                foreach (Match m in Regex.Matches(content, @"<@!?([0-9A-Za-z]{8,})>"))
                {
                    var id = m.Groups[1].Value;
                    // 跳过机器人自身的 @
                    if (hasBotOpenId && id == botOpenId) continue;
                    if (!targets.Contains(id)) targets.Add(id);
                }
            }
            // 3) 结构化 @（user_openid / member_openid）
            if (elements != null) CollectAtOpenIds(elements, targets);
            // 4) 兜底：正文里只有明文「@昵称」时，用群身份缓存把昵称解析回 openid；解析不到的保持原样。
            if (targets.Count == 0 && !string.IsNullOrEmpty(content) && !string.IsNullOrEmpty(groupId))
            {
                // Runs only when no earlier layer found a target. A nickname is 1 to 32
                // characters, ending at whitespace, @ or the listed punctuation, and only
                // nicknames that resolve to an openid are added.
                foreach (Match m in Regex.Matches(content, @"@(?<nick>[^\s@，,。；;：:！!？?~]{1,32})"))
                {
                    var nick = m.Groups["nick"].Value.Trim();
                    if (IdentityCacheService.Instance.TryResolveByNick(groupId, nick, out var oid) && !targets.Contains(oid))
                        targets.Add(oid);
                }
            }
            // 5) 最后剔除机器人自身（无论 @ 解析自哪一层）。
            if (!string.IsNullOrEmpty(groupId) && QQOfficialService.TryGetBotOpenId(groupId, out var botId))
                targets.RemoveAll(t => string.Equals(t, botId, StringComparison.Ordinal));
            // By this point the bot id has been removed regardless of which layer produced it.
            return targets;
        }

        /// <summary>
        /// Walks the JSON recursively. Arrays recurse into each item, and objects check user_openid
        /// and member_openid, then recurse into every property value, so nested at segments are
        /// found at any depth. Primitive values end the walk.
        /// </summary>
        private static void CollectAtOpenIds(JToken token, List<string> targets)
        {
            if (token is JArray arr)
            {
                foreach (var t in arr) CollectAtOpenIds(t, targets);
                return;
            }
            if (token is not JObject obj) return;

            foreach (var key in new[] { "user_openid", "member_openid" })
            {
                var id = obj.Value<string>(key);
                if (!string.IsNullOrWhiteSpace(id) && !targets.Contains(id)) targets.Add(id);
            }
            foreach (var prop in obj.Properties()) CollectAtOpenIds(prop.Value, targets);
        }

    }
}
