/*
 * Runs the bot's proactive group chatter, its random sticker replies, and the new-member flow of
 * welcome text, join card and join quiz, plus the cleanup when a member leaves during the quiz. A
 * timer tick picks at most one quiet group and hands the AI chat send to a background task. A join
 * event resolves a display name, then sends or defers the welcome and card, and may start a quiz.
 * Quiz state lives in _joinQuizPending under the key "groupId_userId", and StartJoinQuizAsync,
 * SendJoinQuizQuestionAsync and StartJoinQuizTimeoutTask run in that order to fill it, announce
 * the question and arm its timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        // 主动冒泡定时器：每30秒检查各群是否符合冒泡条件
        private void ProactiveChatTimer_Tick(object? sender, EventArgs e)
        {
            // Every switch must be on and the AI reply service must exist before any group is
            // considered; the later call through _aiReply! relies on this null check.
            if (!_botRunning || !_config.AIProactiveChatEnabled || _aiReply == null
                || !_config.AIReplyEnabled) return;
            // Proactive messages are text replies, so they are also off whenever plain text
            // replies are disabled.
            if (!_config.AITextReplyEnabled) return;
            // 勿扰时段内不主动冒泡（保持静默）
            if (_config.IsInAIReplyQuietHours(DateTime.Now)) return;

            // A single timestamp is taken so every group in this pass is measured against the same
            // moment.
            var now = DateTime.Now;
            // Both settings are raised to at least 1 minute, so a zero or negative setting cannot
            // make every group qualify on each tick.
            var quietMinutes = Math.Max(1, _config.AIProactiveChatQuietMinutes);
            var cooldownMinutes = Math.Max(1, _config.AIProactiveChatCooldownMinutes);

            // Walks groups by their last-seen message time; groups that never sent a message have
            // no entry and are never chosen.
            foreach (var (groupId, lastMsgTime) in _lastGroupMessageTime)
            {
                // 沉默时长至少达到 AIProactiveChatQuietMinutes，才允许插话。
                if ((now - lastMsgTime).TotalMinutes < quietMinutes) continue;

                // 检查该群上次冒泡时间是否已过冷却期
                if (_lastProactiveChatTime.TryGetValue(groupId, out var lastChatTime))
                {
                    // A group with no earlier proactive message has no entry in
                    // _lastProactiveChatTime and skips this cooldown check.
                    if ((now - lastChatTime).TotalMinutes < cooldownMinutes) continue;
                }

                // 按概率决定是否冒泡
                var pct = Math.Clamp(_config.AIProactiveChatProbability, 0, 100);
                // Next(100) returns 0 to 99, so with pct = 30 only the 30 values 0 to 29 pass; 100
                // always passes and 0 never passes.
                if (pct < 100 && System.Random.Shared.Next(100) >= pct) continue;

                // 符合冒泡条件，执行主动冒泡（Task.Run 脱离 UI 线程，避免 blocking IO 冻结界面）
                _lastProactiveChatTime[groupId] = now;
                // The send time is recorded before the task starts, so the next tick sees the
                // cooldown even if the send is still running or later fails.
                _ = Task.Run(() => SendProactiveChatAsync(groupId));
                // Stopping at the first qualifying group limits output to one group per tick;
                // later groups in the loop wait for a later tick.
                break; // 每轮最多冒泡一个群，避免集中发
            }
        }

        // 主动冒泡：向指定群发送一条 AI 生成的闲聊消息
        private async Task SendProactiveChatAsync(string groupId)
        {
            // Runs on a thread-pool task started by the timer, so every failure is caught here and
            // logged instead of being lost.
            try
            {
                // The prompt is built for the group without a specific user, so the null arguments
                // leave out the member-specific parts.
                var systemPrompt = BuildAiSystemPrompt(groupId, null, "当前和你对话的群成员昵称", null);
                var result = await _aiReply!.GetProactiveChatReplyAsync(groupId, systemPrompt);
                // An unsuccessful or blank AI result ends the attempt silently, and the cooldown
                // already recorded by the tick still applies.
                if (!result.Success || string.IsNullOrWhiteSpace(result.Content)) return;

                // An empty user id and false are passed because no member triggered this message.
                await SendAiTextReplyAsync(groupId, "", result.Content, false, null);

                // The bot's own line is added to the group's context as an "assistant" turn, so
                // later AI replies can see what it said.
                if (_config.AIContextMemoryEnabled)
                {
                    ChatContextManager.Append(groupId, "assistant", result.Content, null, "");
                }

                // Logging goes through the Dispatcher because this runs off the UI thread; the
                // preview is cut to the first 50 characters.
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = "[主动冒泡] " + result.Content.Substring(0, Math.Min(50, result.Content.Length)),
                    Timestamp = DateTime.Now,
                    GroupId = groupId
                }));
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        // 尝试发送表情包回复（AI 文本回复时，按概率异步触发）
        private async Task TrySendStickerReplyAsync(string groupId, string userId, string aiText, string? msgId = null)
        {
            // Every exception, including ones from sticker matching or sending, ends in an error
            // log entry and never reaches the caller.
            try
            {
                // Same percentage rule as proactive chat: with a value of 25, only the draws 0 to
                // 24 continue.
                int pct = Math.Clamp(_config.StickerProbabilityPercent, 0, 100);
                if (pct < 100 && _stickerRandom.Next(100) >= pct) return;

                // 冷却时间检查
                if (_config.StickerCooldownSeconds > 0 && (DateTime.Now - _lastStickerSentTime).TotalSeconds < _config.StickerCooldownSeconds)
                {
                    // A cooldown of 0 or less turns this check off; otherwise, if the last sticker
                    // was sent fewer seconds ago than the setting, nothing is sent.
                    return;
                }

                // When repeat avoidance is off the count is 0, and a negative setting is raised to
                // 0.
                var avoidRepeatCount = _config.StickerAvoidRepeat ? Math.Max(0, _config.StickerAvoidRepeatCount) : 0;
                // Matching uses the AI reply text and can be limited to GIF files.
                var picked = await _stickerReply.FindBestMatchAsync(aiText, _config.StickerOnlyGif, avoidRepeatCount);
                var filePath = picked.MatchedFile;
                var fileName = picked.MatchedName;
                // When debug logging is on, both outcomes are logged, no match and the chosen
                // file, with the source the matcher reports.
                if (_config.StickerDebugLog)
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = filePath == null
                            ? $"[图库选择] 无匹配图片，来源={_stickerReply.LastSelectSource}"
                            : $"[图库选择] 来源={_stickerReply.LastSelectSource}，文件={fileName}",
                        Timestamp = DateTime.Now,
                        GroupId = groupId
                    }));
                }
                // A match whose file no longer exists on disk is skipped without any log entry.
                if (filePath != null && File.Exists(filePath))
                {
                    // 随机延迟（如配置开启）
                    if (_config.StickerRandomDelay)
                    {
                        // Both bounds are clamped to 0 to 60 seconds, and the maximum is never
                        // allowed below the minimum.
                        int minSec = Math.Clamp(_config.StickerDelayMinSeconds, 0, 60);
                        int maxSec = Math.Clamp(_config.StickerDelayMaxSeconds, minSec, 60);
                        // Next excludes its upper bound, so min 2 and max 5 give a delay of 2000
                        // to 4999 ms.
                        if (maxSec > minSec)
                        {
                            // Equal bounds fall through to the next branch and wait exactly
                            // minSec; with both at 0 there is no delay.
                            var delayValue = _stickerRandom.Next(minSec * 1000, maxSec * 1000);
                            await Task.Delay(delayValue);
                        }
                        else if (minSec > 0)
                        {
                            // Reached only when min equals max, including the case where a
                            // configured max below min was clamped up to min.
                            await Task.Delay(minSec * 1000);
                        }
                    }

                    // 记录发送时间
                    _lastStickerSentTime = DateTime.Now;

                    // 发送图库回复
                    await SendAiStickerReplyAsync(groupId, userId, filePath, fileName, msgId);
                }
            }
            catch (Exception ex)
            {
                // The error entry has no group id because the exception may come from any stage.
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Error,
                    Message = $"[图库回复] 异常：{ex.Message}",
                    Timestamp = DateTime.Now
                }));
            }
        }

        // 发送 AI 图库表情包回复（官方 QQ 群通道，发送本地 base64 图片）
        private async Task SendAiStickerReplyAsync(string groupId, string userId, string imagePath, string fileName, string? msgId = null)
        {
            // The local file path goes straight into a CQ image code, and _sender is left to turn
            // it into an upload.
            var cqMessage = $"[CQ:image,file={imagePath}]";
            // Passing msgId lets the sticker go out tied to the message it answers; only the
            // success flag of the result is used.
            var (sent, _) = await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, cqMessage);
            if (sent)
            {
                // The counter and log entry change only on a confirmed send, so failed sends leave
                // the statistics alone.
                _aiStickerReplyCount++;
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[图库回复] {fileName}",
                    Timestamp = DateTime.Now,
                    GroupId = groupId
                }));
            }
        }

        /// <summary>
        /// As an async void event handler it must catch everything itself, because an escaping
        /// exception would not return to the event source.
        /// </summary>
        private async void QQOfficialService_OnGroupMemberJoin(object? sender, QQOfficialMemberEventArgs e)
        {
            try
            {
                // Every join event is logged before any filtering, so events dropped because the
                // bot is stopped still show up.
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[入群事件] 收到 GROUP_MEMBER_ADD: 群={e.GroupId}, 用户={e.UserId}, Bot运行中={_botRunning}",
                    Timestamp = DateTime.Now,
                    GroupId = e.GroupId,
                    UserId = e.UserId
                }));

                // After the log entry, events that arrive while the bot is stopped are dropped.
                if (!_botRunning) return;

                // Groups outside the monitored list get a log entry and no welcome, card or quiz.
                if (!IsGroupMonitored(e.GroupId))
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群事件] 群 {e.GroupId} 不在监控列表中，跳过",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId
                    }));
                    return;
                }

                // This inner handler reports welcome, card and quiz failures with context, and the
                // outer one catches only what escapes it.
                try
                {
                    // The raw user id is the fallback name; later code compares against it to tell
                    // whether a real nickname was found.
                    string displayName = e.UserId;

                    try
                    {
                        // A live member lookup comes first; if it returns nothing usable, the
                        // cached nickname for this group and then for any group is tried.
                        var memberInfo = await _qqOfficial!.GetGroupMemberInfoAsync(e.GroupId, e.UserId);
                        var nickname = memberInfo?["nickname"]?.ToString();
                        if (string.IsNullOrWhiteSpace(nickname))
                        {
                            if (IdentityCacheService.Instance.TryGetNick(e.GroupId, e.UserId, out var cachedNick)
                                || IdentityCacheService.Instance.TryGetNickAny(e.UserId, out cachedNick))
                            {
                                nickname = cachedNick;
                            }
                        }
                        // Any nickname found replaces the user id; if none is found, displayName
                        // stays equal to e.UserId.
                        if (!string.IsNullOrWhiteSpace(nickname))
                        {
                            displayName = nickname;
                        }
                    }
                    catch
                    {
                    }

                    // The quiz counts as pending only if it is enabled, the question list exists
                    // and at least one question applies to this group; this check also keeps
                    // GetAvailableJoinQuizQuestions from reading a null list.
                    bool quizPendingForGroup = _config.JoinQuizEnabled && _config.JoinQuizQuestions != null
                        && GetAvailableJoinQuizQuestions(e.GroupId).Count > 0;

                    // When a quiz is pending, the immediate welcome is skipped and the member gets
                    // the quiz instead.
                    if (_config.WelcomeEnabled && !string.IsNullOrEmpty(_config.WelcomeMessage) && !quizPendingForGroup)
                    {
                        // The per-group welcome text is resolved first, then {nickname} and
                        // {group} are filled in, and the new member is @-mentioned in front of it.
                        var welcomeMsg = ResolveWelcomeMessage(e.GroupId, _config.WelcomeMessage);
                        var welcome = welcomeMsg
                            .Replace("{nickname}", displayName)
                            .Replace("{group}", ResolveGroupDisplayName(e.GroupId));
                        var atCq = $"[CQ:at,qq={e.UserId}] {welcome}";
                        await _sender.SendAsync(new SendContext { GroupId = e.GroupId, UserId = e.UserId }, atCq);
                        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                        {
                            Type = LogType.Info,
                            Message = $"[入群欢迎] 欢迎 {displayName}({e.UserId}) 入群",
                            Timestamp = DateTime.Now,
                            GroupId = e.GroupId
                        }));
                    }
                    else if (_config.WelcomeEnabled && quizPendingForGroup)
                    {
                        // Only logs the deferral; the welcome itself is sent elsewhere after the
                        // member answers correctly.
                        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                        {
                            Type = LogType.Info,
                            Message = $"[入群欢迎] 答题已开启，{displayName}({e.UserId}) 的欢迎语延迟到答题正确后发送",
                            Timestamp = DateTime.Now,
                            GroupId = e.GroupId
                        }));
                    }

                    if (_config.JoinCardEnabled)
                    {
                        // An ordinal comparison with the user id tells whether a real nickname was
                        // found; if not, the card is parked.
                        var hasRealName = !string.Equals(displayName, e.UserId, StringComparison.Ordinal);
                        if (hasRealName)
                        {
                            await SendJoinCardAsync(e.GroupId, e.UserId, null, displayName, e.OpUserId, e.Timestamp);
                        }
                        else
                        {
                            // The pending entry keeps the time it was parked, the operator id and
                            // the event timestamp, so a later send can still show how and when the
                            // member joined.
                            _joinCardPending[e.GroupId + "_" + e.UserId] = (DateTime.Now, e.OpUserId, e.Timestamp);
                            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                            {
                                Type = LogType.Info,
                                Message = $"[入群卡片] 暂未获取到 {e.UserId} 的昵称，卡片延迟到其首次发言时发送",
                                Timestamp = DateTime.Now,
                                GroupId = e.GroupId
                            }));
                        }
                    }

                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 准备启动: 开关={_config.JoinQuizEnabled}, 题库数={_config.JoinQuizQuestions?.Count ?? 0}",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId,
                        UserId = e.UserId
                    }));
                    // Uses the quiz decision made before the welcome step, so welcome and quiz
                    // always agree on whether a quiz runs.
                    if (quizPendingForGroup)
                    {
                        await StartJoinQuizAsync(e.GroupId, e.UserId, displayName);
                    }
                    else
                    {
                        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                        {
                            Type = LogType.Info,
                            Message = $"[入群答题] 未启动: 开关关闭或题库为空",
                            Timestamp = DateTime.Now,
                            GroupId = e.GroupId,
                            UserId = e.UserId
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Error,
                        Message = $"[入群/入群卡片] 异常: {ex.Message}",
                        Timestamp = DateTime.Now
                    }));
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        // 通知事件：成员退群（仅处理答题期间退群）
        private async void QQOfficialService_OnGroupMemberLeave(object? sender, QQOfficialMemberEventArgs e)
        {
            // Also async void, so every exception is caught and logged here.
            try
            {
                if (!_botRunning) return;
                // Blank ids cannot form a valid state key, so such events are ignored.
                if (string.IsNullOrWhiteSpace(e.GroupId) || string.IsNullOrWhiteSpace(e.UserId)) return;

                var stateKey = $"{e.GroupId}_{e.UserId}";
                // Only members with a pending quiz are handled; any other leave is just logged.
                if (!_joinQuizPending.TryGetValue(stateKey, out var state))
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {e.GroupId} 用户 {e.UserId} 退群（非答题期间，不处理）",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId,
                        UserId = e.UserId
                    }));
                    return;
                }

                bool removed = false;
                // The per-state lock stops this cleanup from running at the same time as answer
                // checking or the timeout on the same state.
                await state.Lock.WaitAsync();
                try
                {
                    // The state is looked up again under the lock and compared by reference,
                    // because the quiz may have ended, or been replaced by a new one for the same
                    // key, while this handler waited.
                    if (_joinQuizPending.TryGetValue(stateKey, out var current) && ReferenceEquals(current, state))
                    {
                        // Both the timeout and the re-prompt tokens are cancelled before removal,
                        // so no delayed task acts on a member who has left.
                        state.TimeoutCts?.Cancel();
                        state.RePromptCts?.Cancel();
                        _joinQuizPending.TryRemove(stateKey, out _);
                        removed = true;
                    }
                }
                finally
                {
                    state.Lock.Release();
                }

                // The quiz finished between the first lookup and the lock, so no leave notice is
                // sent.
                if (!removed)
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {e.GroupId} 用户 {e.UserId} 退群时验证已结束，不处理",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId,
                        UserId = e.UserId
                    }));
                    return;
                }

                // A card parked for this member under the same key is dropped, since they will
                // never speak in the group.
                _joinCardPending.TryRemove(stateKey, out _);

                // The name saved with the quiz is used unless it is blank or only the user id;
                // then the cross-group cache is tried, and the raw id is the last fallback.
                var displayName = string.IsNullOrWhiteSpace(state.DisplayName) || state.DisplayName == state.UserId
                    ? (IdentityCacheService.Instance.TryGetNickAny(state.UserId, out var cachedNick) ? cachedNick! : state.UserId)
                    : state.DisplayName;

                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[入群答题] 群 {e.GroupId} 用户 {displayName}({e.UserId}) 答题期间退群，已取消待验证状态",
                    Timestamp = DateTime.Now,
                    GroupId = e.GroupId,
                    UserId = e.UserId
                }));

                // An empty or blank leave text setting means no notice is sent; the cancellation
                // above still stands.
                var leaveTemplate = _config.JoinQuizLeaveText;
                if (string.IsNullOrWhiteSpace(leaveTemplate))
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 未配置退群提示文案，跳过发送",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId,
                        UserId = e.UserId
                    }));
                    return;
                }

                // A failed notice is logged with its own message and does not undo the state
                // removal.
                try
                {
                    var notice = leaveTemplate
                        .Replace("{nickname}", displayName)
                        .Replace("{group}", ResolveGroupDisplayName(e.GroupId));
                    await _sender.SendAsync(new SendContext { GroupId = e.GroupId, UserId = e.UserId }, notice);
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 已发送答题期间退群提示（群 {e.GroupId}）",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId,
                        UserId = e.UserId
                    }));
                }
                catch (Exception sendEx)
                {
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Error,
                        Message = $"[入群答题] 退群提示发送失败: {sendEx.Message}",
                        Timestamp = DateTime.Now,
                        GroupId = e.GroupId,
                        UserId = e.UserId
                    }));
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }
        // 发送入群卡片（卡片内容 + 按钮键盘）
        // displayName 未传则从昵称缓存查询；允许传已知昵称避免重复查询
        private async Task SendJoinCardAsync(string groupId, string userId, string? msgId, string? displayName = null, string? opUserId = null, long joinTimestamp = 0)
        {
            // A missing name is looked up in the nickname cache, first for this group and then for
            // any group, and falls back to the user id.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                if (IdentityCacheService.Instance.TryGetNick(groupId, userId, out var cachedNick)
                    || IdentityCacheService.Instance.TryGetNickAny(userId, out cachedNick))
                {
                    displayName = cachedNick;
                }
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = userId;
            }

            var joinMethod = "";
            var inviterNick = "";
            var joinTimeStr = "";

            // With operator id X and user id Y where X ≠ Y, the join is shown as an invitation and
            // the inviter's cached nickname, if any, is added; X = Y means the member joined on
            // their own.
            if (_config.JoinCardShowJoinMethod)
            {
                if (!string.IsNullOrEmpty(opUserId) && opUserId != userId)
                {
                    joinMethod = "邀请入群";
                    if (IdentityCacheService.Instance.TryGetNickAny(opUserId, out var inviter))
                        inviterNick = inviter!;
                }
                else
                {
                    if (!string.IsNullOrEmpty(opUserId))
                    {
                        joinMethod = "自行入群";
                    }
                    else
                    {
                        // With no operator, a join request recorded for this member within the
                        // last 48 hours marks it as an application; TryRemove uses up that record
                        // either way.
                        if (_recentJoinRequests.TryRemove($"{groupId}_{userId}", out var ts) && (DateTime.Now - ts).TotalHours <= 48)
                            joinMethod = "申请入群";
                        else
                            joinMethod = "加入群聊";
                    }
                }
            }

            if (_config.JoinCardShowJoinTime)
            {
                // A positive Unix-seconds timestamp from the event is turned into local time; 0
                // means unknown and the current time is used.
                var joinTime = joinTimestamp > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(joinTimestamp).LocalDateTime
                    : DateTime.Now;
                joinTimeStr = joinTime.ToString("yyyy-MM-dd HH:mm");
            }

            string userIdDisplay = "";
            if (_config.JoinCardShowQQ)
            {
                // Long ids that are not numbers are shortened: a 32-character id becomes its first
                // 6 characters, "…", and its last 4, for 11 characters in all.
                if (userId.Length > 15 && !long.TryParse(userId, out _))
                    userIdDisplay = "ID " + userId[..6] + "…" + userId[^4..];
                else
                    userIdDisplay = $"QQ {userId}";
            }

            // The card page is built block by block, and the settings decide which fields appear.
            var page = new CardPage
            {
                Icon = "users",
                Title = _config.JoinCardShowTitle ? "新成员入群资料" : "入群资料",
                HeadRight = joinTimeStr,
            };

            if (_config.JoinCardShowNickname)
            {
                page.Blocks.Add(new PairBlock
                {
                    LeftAva = CardCanvas.AvaText(displayName),
                    LeftK = "新成员",
                    LeftN = displayName,
                    Badge = string.IsNullOrEmpty(joinMethod) ? null : joinMethod
                });
            }
            if (_config.JoinCardShowQQ && userIdDisplay.Length > 0)
                page.Blocks.Add(new KvBlock("成员 ID", userIdDisplay));
            if (!string.IsNullOrEmpty(joinTimeStr))
                page.Blocks.Add(new KvBlock("入群时间", joinTimeStr));
            // The join method goes into the nickname pair as a badge; it gets its own row only
            // when the pair is hidden.
            if (!_config.JoinCardShowNickname && !string.IsNullOrEmpty(joinMethod))
                page.Blocks.Add(new KvBlock("加入方式", joinMethod));
            if (!string.IsNullOrEmpty(inviterNick))
                page.Blocks.Add(new KvBlock("邀请人", inviterNick));

            page.Blocks.Add(new NoteBlock("发送「菜单」可查看本群全部功能", "info"));

            // A single button is attached that sends the menu command back as a message.
            var keyboard = CardKeyboard.Of(new CardButton("功能菜单", "菜单", false));

            // A plain-text summary is built from the same fields and passed with the card; when
            // every field is hidden, it is empty after Trim.
            var sb = new StringBuilder();
            if (_config.JoinCardShowTitle) sb.AppendLine("--- 新成员入群资料 ---");
            if (_config.JoinCardShowQQ) sb.AppendLine($"用户ID: {userId}");
            if (_config.JoinCardShowNickname) sb.AppendLine($"昵称: {displayName}");
            if (!string.IsNullOrEmpty(joinTimeStr)) sb.AppendLine($"入群时间: {joinTimeStr}");
            if (!string.IsNullOrEmpty(joinMethod)) sb.AppendLine($"加入方式: {joinMethod}");
            if (!string.IsNullOrEmpty(inviterNick)) sb.AppendLine($"邀请人: {inviterNick}");
            if (_config.JoinCardShowSeparator) sb.AppendLine("----------------------");
            var summary = sb.ToString().Trim();

            // Only the Success flag of the send result is used to pick the log level and message.
            bool cardSent = (await _sender.SendCardAsync(
                    new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId },
                    page, "joincard", keyboard, summary)).Success;

            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = cardSent ? LogType.Info : LogType.Error,
                Message = cardSent
                    ? $"[入群卡片] 已发送 {displayName} 的资料卡片"
                    : $"[入群卡片] 发送失败：{displayName}",
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));
        }
        // 发起入群答题
        private async Task StartJoinQuizAsync(string groupId, string userId, string displayName, string groupName = "")
        {
            // The question list is read again here, so a question list changed since the join
            // event is taken into account.
            var availableQuestions = GetAvailableJoinQuizQuestions(groupId);
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[入群答题] 群 {groupId} 可用题目数: {availableQuestions.Count}",
                GroupId = groupId,
                UserId = userId
            }));

            // Returns quietly when no question applies; the member then gets neither quiz nor
            // pending state.
            if (availableQuestions.Count == 0) return;

            var stateKey = $"{groupId}_{userId}";
            // A new state starts with no attempts, not muted, and its own timeout token that the
            // leave handler and the timeout task share later.
            var state = new JoinQuizPendingState
            {
                GroupId = groupId,
                UserId = userId,
                AttemptCount = 0,
                IsMuted = false,
                TimeoutCts = new CancellationTokenSource(),
                DisplayName = displayName,
                GroupName = groupName
            };

            // TryAdd allows only one pending quiz per group and member, so a repeated join event
            // cannot send a second question or arm a second timeout.
            if (!_joinQuizPending.TryAdd(stateKey, state))
            {
                // 已存在待验证状态：新建状态的 TimeoutCts 不会再被使用
                // 显式 Dispose 防泄漏（CTS 内部持有 timer / handles，Dispose 会释放后台计时）
                state.TimeoutCts.Dispose();
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[入群答题] 群 {groupId} 用户 {userId} 已有待验证状态，忽略重复入群事件",
                    Timestamp = DateTime.Now,
                    GroupId = groupId,
                    UserId = userId
                }));
                return;
            }

            // The state is already registered before the question is sent, so an answer that
            // arrives right after the send finds it.
            await SendJoinQuizQuestionAsync(state, availableQuestions, displayName);
        }
        // 检查该题库条目是否适用于当前群（无 GroupIds 则适用于全部群）
        private List<JoinQuizItem> GetAvailableJoinQuizQuestions(string groupId)
        {
            // Decided once per call: for groups whose id looks like an open id, plain group
            // numbers that are not mapped to any group also count as matches.
            bool isOpenIdGroup = AppConfig.LooksLikeGroupOpenId(groupId);
            // The list is dereferenced without a null check, so callers must make sure
            // JoinQuizQuestions is set; the join handler checks this first.
            return _config.JoinQuizQuestions!
                .Where(q => string.IsNullOrWhiteSpace(q.GroupIds)
                     || q.GroupIds.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                         .Any(g => _config.GroupMatches(g, groupId)
                              || (isOpenIdGroup && AppConfig.LooksLikeQqGroupNumber(g)
                                  && !_config.IsMappedGroupNumber(g))))
                .Where(q => !string.IsNullOrWhiteSpace(q.Question) && !string.IsNullOrWhiteSpace(q.Answer))
                .ToList();
        }

        // 随机抽题并发送，随后启动超时任务
        private async Task SendJoinQuizQuestionAsync(JoinQuizPendingState state, List<JoinQuizItem> availableQuestions, string? displayName = null)
        {
            // Random.Shared.Next(count) picks a uniform index from 0 to count - 1; callers pass a
            // non-empty list.
            var question = availableQuestions[System.Random.Shared.Next(availableQuestions.Count)];

            // Any brace in question or answer routes both through template rendering, and such
            // questions are checked by exact match.
            bool hasTemplates = question.Question.Contains('{') || question.Answer.Contains('{');
            string questionText, correctAnswer;
            if (hasTemplates)
            {
                (questionText, correctAnswer) = ResolveJoinQuizTemplates(question.Question, question.Answer);
            }
            else
            {
                questionText = question.Question;
                correctAnswer = question.Answer;
            }
            // Answers are split only on the ASCII comma and trimmed, with empties dropped; "42,
            // forty-two" gives two accepted answers.
            var answers = correctAnswer.Split(',')
                .Select(a => a.Trim())
                .Where(a => !string.IsNullOrEmpty(a))
                .ToList();

            // A timeout of 0 or less falls back to 120 seconds, and the deadline is measured from
            // now.
            var timeout = _config.JoinQuizTimeoutSeconds > 0 ? _config.JoinQuizTimeoutSeconds : 120;
            var deadline = DateTime.Now.AddSeconds(timeout);

            // The question, answers, match mode and deadline are stored on the state before
            // sending, so answer checks against this state use the new question.
            state.Question = questionText;
            state.Answers = answers;
            state.ExactMatch = hasTemplates;
            state.Deadline = deadline;
            state.QuestionSentTime = DateTime.Now;

            var promptTemplate = _config.JoinQuizPromptText ?? "欢迎入群！请回答以下验证问题，超过 {0} 秒或答错会被禁言。";
            // string.Format is used only when the template contains "{0}"; other templates are
            // sent unchanged.
            var prompt = promptTemplate.Contains("{0}") ? string.Format(promptTemplate, timeout) : promptTemplate;

            // The limit falls back to 3 when not set; with a limit of 3 and AttemptCount 1, two
            // attempts remain.
            var remaining = (_config.JoinQuizMaxAttempts > 0 ? _config.JoinQuizMaxAttempts : 3) - state.AttemptCount;
            // The remaining-attempts hint appears only on a retry that still has attempts left,
            // never on the first question.
            if (state.AttemptCount > 0 && remaining > 0)
            {
                var attemptHintTemplate = _config.JoinQuizRemainingAttemptsText ?? "（剩余 {0} 次机会，用完后将被移出群聊）";
                var attemptHint = attemptHintTemplate.Contains("{0}") ? string.Format(attemptHintTemplate, remaining) : attemptHintTemplate;
                prompt += "\n" + attemptHint;
            }

            // The member is @-mentioned, followed by the prompt and then the question on a new
            // line.
            var questionCq = $"[CQ:at,qq={state.UserId}] {prompt}\n{questionText}";
            await _sender.SendAsync(new SendContext { GroupId = state.GroupId, UserId = state.UserId }, questionCq);
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[入群答题] 群 {state.GroupId} 向 {displayName ?? state.UserId}({state.UserId}) 出题：{questionText}",
                Timestamp = DateTime.Now,
                GroupId = state.GroupId,
                UserId = state.UserId
            }));

            // 启动超时任务：到期（含容忍窗口）仍未通过则按超时失败处理
            StartJoinQuizTimeoutTask(state, timeout);
        }

        // 解析题库中的变量模板，生成本题的实际题目和答案
        private static (string question, string answer) ResolveJoinQuizTemplates(string question, string answer)
        {
            // Next excludes its upper bound, so a and b are two-digit numbers from 10 to 99 and
            // code has five digits from 10000 to 99999.
            int a = System.Random.Shared.Next(10, 100);
            int b = System.Random.Shared.Next(10, 100);
            string code = System.Random.Shared.Next(10000, 100000).ToString();
            // Question and answer use the same values: a = 42 and b = 17 give {a+b} = 59, {a-b} =
            // 25 and {a*b} = 714; {a-b} is negative when b > a, for example 12 − 45 = −33.
            string Render(string s) => s
                .Replace("{code}", code)
                .Replace("{a+b}", (a + b).ToString())
                .Replace("{a-b}", (a - b).ToString())
                .Replace("{a*b}", (a * b).ToString())
                .Replace("{a}", a.ToString())
                .Replace("{b}", b.ToString());
            // Placeholders not listed in Render are left as they are.
            return (Render(question), Render(answer));
        }
        // 超时任务：超时加容忍窗口后仍处于待验证状态，则按超时失败处理
        private void StartJoinQuizTimeoutTask(JoinQuizPendingState state, int timeoutSeconds)
        {
            var stateKey = $"{state.GroupId}_{state.UserId}";
            // The token is read once; a state without one gets no timeout task.
            var cts = state.TimeoutCts;
            if (cts is null) return;

            // Fire-and-forget background wait; it does not block the caller or the UI thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The wait adds JoinQuizAnswerGraceSeconds to the timeout, so an answer sent
                    // right at the deadline still has time to be processed before the quiz fails.
                    await Task.Delay(TimeSpan.FromSeconds(timeoutSeconds + JoinQuizAnswerGraceSeconds), cts.Token);
                }
                catch (OperationCanceledException) { return; }

                // Only a state still pending under the same key after the wait is failed; an
                // answered quiz or a member who left has been removed already or cancelled the
                // token.
                if (_joinQuizPending.TryGetValue(stateKey, out var current))
                {
                    // The true argument marks this as a timeout failure; what happens to the
                    // member is decided in HandleJoinQuizFailureAsync.
                    await HandleJoinQuizFailureAsync(current, true, null);
                }
            });
        }
    }
}
