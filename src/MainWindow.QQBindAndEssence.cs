/*
 * Handles three group-bot jobs for the main window: a bind command that moves an old QQ number's
 * points and bank balance onto the caller's current account, recording group messages that carry
 * images or video into AI chat context, and posting a daily digest of collected essence messages.
 * Binding reads and changes the shared _coinData and saves it once, then appends an audit line,
 * refreshes the coin list on the UI thread and replies with a card. The digest reads
 * _dailyEssences only under _essenceLock, which also resets the collection when the date changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using MelreRix.Models;
using MelreRix.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Concurrent;

namespace MelreRix
{
    public partial class MainWindow
    {
        private async Task<bool> HandleQQBindCommandAsync(string nick, string userId, string groupId, string message, string msgId)
        {
            // Matches 绑定 with an optional QQ号 label and 5 to 11 digits, ASCII or full-width; a
            // non-match returns false so other handlers can try the message.
            var match = System.Text.RegularExpressions.Regex.Match(message,
                @"^绑定\s*(?:QQ号|qq号|qq号)?\s*([0-9０-９]{5,11})$");
            if (!match.Success)
                return false;

            var sendCtx = new SendContext
            {
                MsgId = msgId,
                GroupId = groupId,
                UserId = userId
            };

            // Full-width digits become ASCII by offset, e.g. "１２３４５" becomes "12345", so lookups
            // in Coins and QqBinds use the ASCII form.
            var qq = new string(match.Groups[1].Value
                .Select(c => c >= '０' && c <= '９' ? (char)(c - '０' + '0') : c)
                .ToArray());
            // Each userId may bind once; an existing bind is reported and the command still counts
            // as handled.
            if (_coinData.QqBinds.TryGetValue(userId, out var oldBind))
            {
                await _sender.SendAsync(sendCtx, $"[CQ:at,qq={userId}] 你已绑定过QQ号 {oldBind}，无需重复绑定");
                return true;
            }
            // Scans every existing bind so no two accounts can claim the same QQ number.
            if (_coinData.QqBinds.Values.Contains(qq))
            {
                await _sender.SendAsync(sendCtx, $"[CQ:at,qq={userId}] QQ号 {qq} 已被其他账号绑定，如有疑问请联系管理员");
                return true;
            }

            var oldCoins = _coinData.Coins.TryGetValue(qq, out var qqCoins) ? qqCoins : 0;
            var oldBank = _coinData.BankBalance.TryGetValue(qq, out var qqBank) ? qqBank : 0;
            // Both balances zero means there is nothing to move. A negative balance passes this
            // check but fails the > 0 tests below, so the bind is stored and nothing is moved.
            if (oldCoins == 0 && oldBank == 0)
            {
                await _sender.SendAsync(sendCtx,
                    $"[CQ:at,qq={userId}] QQ号 {qq} 没有历史积分记录，无法绑定。请确认输入的是你以前用的QQ号（格式：绑定QQ号 123456）");
                return true;
            }

            // The amounts are added onto the current account's balance, e.g. 30 current plus 120
            // old gives 150. The old key is then set to 0, not removed.
            _coinData.QqBinds[userId] = qq;
            if (oldCoins > 0)
            {
                _coinData.Coins.AddOrUpdate(CoinKeyOf(userId), oldCoins, (_, v) => v + oldCoins);
                _coinData.Coins[qq] = 0;
            }
            if (oldBank > 0)
            {
                _coinData.BankBalance.AddOrUpdate(CoinKeyOf(userId), oldBank, (_, v) => v + oldBank);
                _coinData.BankBalance[qq] = 0;
            }
            // Saved once, after the bind and both transfers, so the stored data keeps them
            // together.
            _coinData.Save();

            // 审计日志：谁把哪个 QQ 号绑定 / 转入了多少
            try
            {
                // The audit line goes under the roaming ApplicationData folder; any failure, such
                // as a missing folder, is swallowed so the reply is still sent.
                string auditPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix", "qq_bind_audit.log");
                File.AppendAllText(auditPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] openid={userId} nick={nick ?? "?"} qq={qq} 转入积分={oldCoins} 小金库={oldBank}\n");
            }
            catch { }

            // Invoke runs the refresh on the UI thread, since after the awaits this method may be
            // running on another thread.
            Dispatcher.Invoke(() => RefreshCoinList());

            // Only nonzero amounts are named, e.g. coins 1200 and bank 0 give "积分 1,200" in the
            // text message.
            var parts = new List<string>();
            if (oldCoins > 0) parts.Add($"积分 {oldCoins:N0}");
            if (oldBank > 0) parts.Add($"小金库 {oldBank:N0}");
            var card = new CardPage { Icon = "wallet", Title = "绑定成功", HeadRight = DateTime.Now.ToString("HH:mm") };
            card.Blocks.Add(new PairBlock { LeftAva = CardCanvas.AvaText(nick ?? "绑"), LeftK = "老账户", LeftN = $"QQ {qq}", Center = "转入" });
            card.Blocks.Add(new Stat2Block("历史积分", oldCoins.ToString("N0"), true, "历史小金库", oldBank.ToString("N0"), false));
            card.Blocks.Add(new NoteBlock("已转入当前账号", "wallet"));
            var kb = CardKeyboard.Of(new CardButton("发言排行榜", _config.MessageStatsTriggerCommand));
            await _sender.SendCardAsync(sendCtx, card, "qqbind", kb,
                $"[CQ:at,qq={userId}] 绑定成功！已将老账户的 {string.Join(" + ", parts)} 转入当前账号");
            return true;
        }

        /// <summary>
        /// Acts only when an attachment's content type starts with image or video; any other
        /// message returns without a change. Each image is downloaded, then sticker learning and AI
        /// context are switched on separately in config. Only the first video is used.
        /// </summary>
        private async Task HandleGroupAIMessage(QQOfficialMessageEventArgs args)
        {
            if (args.Attachments != null && args.Attachments.Count > 0)
            {
                bool hasImage = args.Attachments.Any(a => (a?.ContentType ?? "").StartsWith("image", StringComparison.OrdinalIgnoreCase));
                bool hasVideo = args.Attachments.Any(a => (a?.ContentType ?? "").StartsWith("video", StringComparison.OrdinalIgnoreCase));
                if (hasImage || hasVideo)
                {
                    List<string> imagePaths = new List<string>();
                    foreach (var att in args.Attachments)
                    {
                        string url = att?.Url ?? "";
                        string contentType = att?.ContentType ?? "";
                        if (contentType.StartsWith("image", StringComparison.OrdinalIgnoreCase) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            var localPath = await ContextMediaStore.DownloadImageAsync(url);
                            if (localPath != null)
                            {
                                if (_config.StickerLearnEnabled) StickerLearningService.Observe(args.GroupId, localPath);
                                if (_config.AIContextIncludeImages) imagePaths.Add(localPath);
                            }
                        }
                    }
                    string videoPath = "";
                    if (_config.AIContextIncludeVideos && hasVideo)
                    {
                        string videoUrl = args.Attachments.FirstOrDefault(a => (a?.ContentType ?? "").StartsWith("video", StringComparison.OrdinalIgnoreCase))?.Url ?? "";
                        if (videoUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            videoPath = await ContextMediaStore.DownloadVideoAsync(videoUrl) ?? "";
                    }

                    List<string> texts = new List<string>();
                    string userInput = args.Content?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(userInput)) texts.Add(userInput);
                    // Placeholders keep a note of media that was not stored, e.g. a bare image
                    // with image context off is recorded as "[图片]".
                    if (hasImage && imagePaths.Count == 0) texts.Add("[图片]");
                    if (hasVideo && string.IsNullOrEmpty(videoPath)) texts.Add("[视频]");
                    string combined = string.Join(" ", texts);
                    if (!string.IsNullOrWhiteSpace(combined))
                    {
                        ChatContextManager.Append(args.GroupId, "user", combined, imagePaths, videoPath);
                        if (!string.IsNullOrEmpty(args.MessageId))
                        {
                            // The set of recorded message ids is cleared as a whole once it passes
                            // 1000 entries, which bounds its size but forgets all earlier ids.
                            if (_aiContextRecordedMsgIds.Count > 1000) _aiContextRecordedMsgIds.Clear();
                            _aiContextRecordedMsgIds[args.MessageId] = 1;
                        }
                    }
                    return;
                }
            }
        }

        private async Task PublishDailyEssenceReportAsync(string groupId, string? atUserId, string msgId)
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            List<(string UserId, string MsgId, string Content, DateTime At)> entries;
            lock (_essenceLock)
            {
                // The first call on a new day clears the essences of every group, not only this
                // one. ToList takes a copy, so the list can be read after the lock is released.
                if (_essenceDay != today) { _dailyEssences.Clear(); _essenceDay = today; }
                entries = _dailyEssences.TryGetValue(groupId, out var e) ? e.ToList() : new();
            }

            var prefix = !string.IsNullOrEmpty(atUserId) ? $"[CQ:at,qq={atUserId}]\n" : "";
            // With no entries, a short notice is sent. A group-gone send error here only marks the
            // schedule, while the error path at the end also updates local UI state.
            if (entries.Count == 0)
            {
                var (sent, sendError) = await _sender.SendAsync(
                    new SendContext { MsgId = msgId, GroupId = groupId, UserId = atUserId ?? "" },
                    $"{prefix}今日（{today}）暂无精华消息~");
                if (!sent && IsGroupGoneError(sendError))
                    MarkScheduledGroupGone(groupId, "精华日报");
                return;
            }
            // Math.Max keeps at least one entry even when the configured count is zero or
            // negative.
            int maxCount = Math.Max(1, _config.EssenceReportMaxCount);
            var showEntries = entries.Take(maxCount).ToList();

            var sb = new StringBuilder();
            sb.AppendLine($"📰 本群今日精华日报（{today}，共 {entries.Count} 条）");
            sb.AppendLine("─".PadRight(30, '─'));
            for (int i = 0; i < showEntries.Count; i++)
            {
                var (uid, _, content, at) = showEntries[i];
                var displayName = await GetGroupMemberDisplayNameAsync(groupId, uid);
                // Content longer than 80 characters is cut to 80 and given an ellipsis. The header
                // still counts every entry, and a note is added when some are hidden.
                var text = content.Length > 80 ? content[..80] + "…" : content;
                sb.AppendLine($"{i + 1}. {at:HH:mm} {displayName}：{text}");
            }
            if (entries.Count > showEntries.Count)
                sb.AppendLine($"（仅展示前 {maxCount} 条）");

            var (ok, errMsg) = await _sender.SendAsync(
                new SendContext { MsgId = msgId, GroupId = groupId, UserId = atUserId ?? "" },
                prefix + sb.ToString().TrimEnd());
            if (!ok && IsGroupGoneError(errMsg))
            {
                MarkScheduledGroupGone(groupId, "精华日报");
                Dispatcher.Invoke(() => MarkGroupGoneLocally(groupId, "精华日报"));
            }
        }
    }
}
