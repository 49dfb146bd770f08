/*
 * Runs the entry quiz that new group members must pass, records and announces join requests, shows
 * AI reply counters, loads feature switches into the window and filters the visible log. Quiz
 * state lives in _joinQuizPending under the key "groupId_userId". The answer path and the failure
 * path each take that state's Lock and then check that the key is still present. Whichever path
 * removes the key first settles the user's result, and the other path only logs or returns.
 * LoadConfigToUI sets every toggle's IsChecked before it subscribes that toggle's handlers, so
 * loading the saved values fires no handler.
 */
#pragma warning disable CS8618
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Linq.Expressions;
using System.Reflection.Metadata;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using MelreRix.Models;
using Timer = System.Timers.Timer;
using WpfListView = System.Windows.Controls.ListView;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false when the user has no pending quiz, answers after the grace period, or sent
        /// the message before the current question was sent. Returns true when the message was
        /// used: a muted hint, a correct answer, a wrong answer, or a correct answer that the
        /// failure path had already settled.
        /// </summary>
        private async Task<bool> HandleJoinQuizAnswerAsync(string groupId, string userId, string answer, long messageTimeUnix, string? msgId = null)
        {
            JoinQuizPendingState? state;
            string stateKey = $"{groupId}_{userId}";

            // The state is read here without its lock, so it can be removed before the
            // correct-answer branch runs; that branch checks the key again under the lock.
            if (!_joinQuizPending.TryGetValue(stateKey, out state))
            {
                return false;
            }

            // 禁言期间的消息直接忽略
            if (state.IsMuted)
            {
                // A muted user gets this hint and true, so the message counts as handled. The hint
                // does not add an attempt, because no failure handling runs.
                var mutedText = _config.JoinQuizMutedHintText ?? "你还在禁言中，请等禁言结束后再回答~";
                await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {mutedText}");
                return true;
            }

            // 超过截止时间宽限期的答案直接丢弃
            if (DateTime.Now > state.Deadline.AddSeconds(JoinQuizAnswerGraceSeconds))
            {
                // AddLogEntry is wrapped in Dispatcher.Invoke because this code can continue on a
                // thread-pool thread after an await. The check above rejects any answer later than
                // Deadline plus JoinQuizAnswerGraceSeconds; with a grace of 10, a deadline of
                // 12:00:00 accepts answers until 12:00:10. Returning false leaves the state
                // pending.
                base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = $"[入群答题] 群 {groupId} 用户 {userId} 的答案超过宽限期被丢弃（可能管道延迟/严重迟到）：{answer}",
                    Timestamp = DateTime.Now,
                    GroupId = groupId,
                    UserId = userId
                }));
                return false;
            }

            // 消息时间戳早于本题下发时间 → 上一题的回答，忽略
            if (messageTimeUnix > 0)
            {
                // The Unix seconds are converted to local time so they can be compared with
                // QuestionSentTime. A timestamp of zero or less skips this check.
                var msgTime = DateTimeOffset.FromUnixTimeSeconds(messageTimeUnix).LocalDateTime;
                // The check allows 2 seconds of clock skew. A message 1 s before the question
                // passes; one 3 s before it is treated as an answer to the previous question.
                if (msgTime < state.QuestionSentTime.AddSeconds(-2))
                {
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {groupId} 用户 {userId} 的消息早于验证问题，忽略：{answer}",
                        Timestamp = DateTime.Now,
                        GroupId = groupId,
                        UserId = userId
                    }));
                    return false;
                }
            }

            // 验证答案
            string trimmedAnswer = answer.Trim();
            if (System.Linq.Enumerable.Any(state.Answers.Where(a => !string.IsNullOrWhiteSpace(a)), a => state.ExactMatch ? (trimmedAnswer == a) : trimmedAnswer.Contains(a, StringComparison.OrdinalIgnoreCase)))
            {
                bool removed = false;
                // Checking the key and removing it under the state's Lock stops a timeout or
                // wrong-answer failure from running at the same time. Cancelling both token
                // sources stops the pending timeout and the post-mute re-prompt.
                await state.Lock.WaitAsync();
                try
                {
                    if (_joinQuizPending.ContainsKey(stateKey))
                    {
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

                // Another path already removed the state. No success or welcome message is sent,
                // but true still marks the message as consumed.
                if (!removed)
                {
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {groupId} 用户 {userId} 回答正确但验证已被超时处理，忽略",
                        Timestamp = DateTime.Now,
                        GroupId = groupId,
                        UserId = userId
                    }));
                    return true;
                }

                // 回答正确
                string successText = _config.JoinQuizCorrectText ?? "回答正确，欢迎加入本群！";
                // The success reply is sent only after the state is removed, so a later message
                // from this user returns false at the first lookup.
                await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {successText}");

                // The welcome goes out only when it is enabled and has text. "{nickname}" falls
                // back to the user id and "{group}" falls back to the resolved group name when the
                // state has none.
                if (_config.WelcomeEnabled && !string.IsNullOrEmpty(_config.WelcomeMessage))
                {
                    var displayName = string.IsNullOrEmpty(state.DisplayName) ? userId : state.DisplayName;
                    var groupName = string.IsNullOrEmpty(state.GroupName) ? ResolveGroupDisplayName(groupId) : state.GroupName;
                    var welcome = ResolveWelcomeMessage(groupId, _config.WelcomeMessage).Replace("{nickname}", displayName).Replace("{group}", groupName);
                    await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {welcome}");
                }

                // Only a correct answer that actually removed the state reaches this log.
                base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[入群答题] 群 {groupId} 用户 {userId} 回答正确",
                    Timestamp = DateTime.Now,
                    GroupId = groupId,
                    UserId = userId
                }));
            }
            else
            {
                // 回答错误
                await HandleJoinQuizFailureAsync(state, false, msgId);
            }

            // Wrong answers also return true, because HandleJoinQuizFailureAsync has already
            // replied to them.
            return true;
        }

        /// <summary>
        /// Applies one failure, either a wrong answer or (when isTimeout is true) a timeout, while
        /// holding the state's Lock. It returns at once if the state is already gone or the user is
        /// muted, so a failure never counts twice during a mute. The attempt limit is checked
        /// before the configured action, so reaching the limit always kicks the user.
        /// </summary>
        private async Task HandleJoinQuizFailureAsync(JoinQuizPendingState state, bool isTimeout, string? msgId = null)
        {
            string stateKey = $"{state.GroupId}_{state.UserId}";
            await state.Lock.WaitAsync();
            try
            {
                if (!_joinQuizPending.ContainsKey(stateKey) || state.IsMuted) return;
                // The current timer is cancelled first so it cannot start another failure while
                // this one is still awaiting sends.
                state.TimeoutCts?.Cancel();

                // The action is lowercased, and null becomes "mute". Any value other than "kick"
                // or "prompt" also ends in the final mute branch.
                string action = _config.JoinQuizWrongAction?.ToLowerInvariant() ?? "mute";
                // A limit of zero or less falls back to 3.
                int maxAttempts = _config.JoinQuizMaxAttempts > 0 ? _config.JoinQuizMaxAttempts : 3;

                state.AttemptCount++;
                // AttemptCount is increased before this comparison. With a limit of 3, the first
                // two failures get the configured action and the third removes the state and kicks
                // the user. The max-attempts text is the same for timeouts and wrong answers.
                if (state.AttemptCount >= maxAttempts)
                {
                    _joinQuizPending.TryRemove(stateKey, out _);
                    string maxAttemptsText = _config.JoinQuizMaxAttemptsText ?? "连续多次验证失败，已被移出群聊。";
                    await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = state.GroupId, UserId = state.UserId }, $"[CQ:at,qq={state.UserId}] {maxAttemptsText}");
                    await _qqOfficial.KickGroupMemberAsync(state.GroupId, state.UserId);
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {state.GroupId} 用户 {state.UserId} 连续 {state.AttemptCount} 次失败，已踢出",
                        Timestamp = DateTime.Now,
                        GroupId = state.GroupId,
                        UserId = state.UserId
                    }));
                }
                else if (action == "kick")
                {
                    _joinQuizPending.TryRemove(stateKey, out _);
                    var failureKick = isTimeout ? _config.JoinQuizTimeoutText : _config.JoinQuizWrongText;
                    // Configured text has "{0}" removed and is trimmed. Blank or missing text uses
                    // a default chosen by isTimeout.
                    string kickText = string.IsNullOrWhiteSpace(failureKick) ? (isTimeout ? "答题超时，已被移出群聊。" : "回答错误，已被移出群聊。") : failureKick.Replace("{0}", "").Trim();

                    await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = state.GroupId, UserId = state.UserId }, $"[CQ:at,qq={state.UserId}] {kickText}");
                    await _qqOfficial.KickGroupMemberAsync(state.GroupId, state.UserId);
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {state.GroupId} 用户 {state.UserId} {(isTimeout ? "答题超时" : "回答错误")}，已踢出",
                        Timestamp = DateTime.Now,
                        GroupId = state.GroupId,
                        UserId = state.UserId
                    }));
                }
                else if (action == "prompt")
                {
                    var failure = isTimeout ? _config.JoinQuizTimeoutText : _config.JoinQuizWrongText;
                    string promptText;
                    if (string.IsNullOrWhiteSpace(failure))
                    {
                        promptText = isTimeout ? "答题超时，请继续回答下一题~" : "回答错误，请继续回答下一题~";
                    }
                    else if (failure.Contains("{0}"))
                    {
                        // Formatting with an empty argument turns "{0}" into nothing. Text without
                        // a placeholder is sent as written.
                        promptText = string.Format(failure, "");
                    }
                    else
                    {
                        promptText = failure;
                    }

                    await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = state.GroupId, UserId = state.UserId }, $"[CQ:at,qq={state.UserId}] {promptText}");

                    // 取消当前超时计时器，确保只有一个计时器运行
                    state.TimeoutCts?.Cancel();
                    // A new token source replaces the cancelled one before the next question is
                    // sent with this state. If the group has no available questions, no question
                    // is sent and the state stays pending with that new source.
                    state.TimeoutCts = new CancellationTokenSource();
                    var resetQuestions = GetAvailableJoinQuizQuestions(state.GroupId);
                    if (resetQuestions.Count > 0)
                    {
                        await SendJoinQuizQuestionAsync(state, resetQuestions);
                    }

                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[入群答题] 群 {state.GroupId} 用户 {state.UserId} {(isTimeout ? "答题超时" : "回答错误")}，已提示并重试",
                        Timestamp = DateTime.Now,
                        GroupId = state.GroupId,
                        UserId = state.UserId
                    }));
                }
                else
                {
                    // The mute length falls back to 5 minutes. A "{0}" in the text is replaced
                    // with that number of minutes, and SetGroupBanAsync receives seconds, so 5
                    // minutes becomes 300.
                    int muteMinutes = _config.JoinQuizMuteDurationMinutes > 0 ? _config.JoinQuizMuteDurationMinutes : 5;
                    var failureMute = isTimeout ? _config.JoinQuizTimeoutText : _config.JoinQuizWrongText;
                    string muteText;
                    if (string.IsNullOrWhiteSpace(failureMute))
                    {
                        muteText = isTimeout ? $"答题超时，已被禁言 {muteMinutes} 分钟，解除禁言后请继续回答~" : $"回答错误，已被禁言 {muteMinutes} 分钟，解除禁言后请继续回答~";
                    }
                    else if (failureMute.Contains("{0}"))
                    {
                        muteText = string.Format(failureMute, muteMinutes);
                    }
                    else
                    {
                        muteText = failureMute;
                    }

                    await _sender.SendAsync(new MelreRix.Services.SendContext { MsgId = msgId, GroupId = state.GroupId, UserId = state.UserId }, $"[CQ:at,qq={state.UserId}] {muteText}");

                    await _qqOfficial.SetGroupBanAsync(state.GroupId, state.UserId, muteMinutes * 60);
                    // IsMuted makes HandleJoinQuizAnswerAsync reply with the mute hint and makes
                    // this method return early. MuteEndTime records when the mute should end.
                    state.IsMuted = true;
                    state.MuteEndTime = DateTime.Now.AddMinutes(muteMinutes);

                    // A background task waits for the mute length and can be cancelled through
                    // RePromptCts, which the correct-answer path and CancelJoinQuizVerification
                    // cancel. It runs outside the state's Lock.
                    var reCts = new CancellationTokenSource();
                    state.RePromptCts = reCts;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(TimeSpan.FromMinutes(muteMinutes), reCts.Token);
                        }
                        catch (OperationCanceledException) { return; }
                        // After the wait, the state is looked up again by key. If it was removed
                        // or is no longer muted, nothing more happens.
                        if (!_joinQuizPending.TryGetValue(stateKey, out var s)) return;
                        if (!s.IsMuted) return;
                        var reQuestions = GetAvailableJoinQuizQuestions(s.GroupId);
                        // If no questions are available, the task returns with IsMuted still true,
                        // so later answers keep getting the mute hint.
                        if (reQuestions.Count == 0) return;
                        s.IsMuted = false;
                        s.TimeoutCts?.Cancel();
                        s.TimeoutCts = new CancellationTokenSource();
                        // The user is unmuted and a new timeout token is created just before the
                        // fresh question is sent.
                        await SendJoinQuizQuestionAsync(s, reQuestions);
                    });
                }
            }
            finally
            {
                state.Lock.Release();
            }
        }

        /// <summary>
        /// Removes every pending quiz whose key starts with "groupId_" and cancels both of its
        /// timers. It returns how many were removed; for keys g1_u1, g1_u2 and g2_u1 with groupId
        /// "g1", it returns 2.
        /// </summary>
        private int CancelJoinQuizVerification(string groupId)
        {
            var prefix = groupId + "_";
            // The matching keys are copied to a list before any removal, so removing entries does
            // not change what is being looked through.
            var keys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_joinQuizPending.Keys, k => k.StartsWith(prefix)));
            int count = 0;
            foreach (var key in keys)
            {
                if (_joinQuizPending.TryRemove(key, out var state))
                {
                    state.TimeoutCts?.Cancel();
                    state.RePromptCts?.Cancel();
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Drops any recorded join request older than 7 days. The handler below calls this after
        /// every new record, so the collection only holds about a week of requests.
        /// </summary>
        private void PruneRecentJoinRequests()
        {
            foreach (var kv in _recentJoinRequests)
            {
                if ((DateTime.Now - kv.Value).TotalDays > 7)
                    _recentJoinRequests.TryRemove(kv.Key, out _);
            }
        }

        /// <summary>
        /// An async void event handler. The outer try/catch sends any exception to LogError so it
        /// does not escape the handler.
        /// </summary>
        private async void QQOfficialService_OnGroupJoinRequest(object? sender, MelreRix.Services.QQOfficialGroupRequestEventArgs e)
        {
            try
            {
                // Always record recent join requests for admin status checking regardless of config
                if (!string.IsNullOrWhiteSpace(e.GroupId) && !string.IsNullOrWhiteSpace(e.UserId))
                {
                    // The request is recorded under "groupId_userId" with the current time before
                    // the feature and whitelist checks. A request that is then ignored is still
                    // recorded.
                    _recentJoinRequests[$"{e.GroupId}_{e.UserId}"] = DateTime.Now;
                    PruneRecentJoinRequests();
                }

                // 加群通知功能关闭或Bot未运行时跳过
                if (!_botRunning || !_config.JoinNotifyEnabled)
                {
                    // Requests are ignored when the bot is stopped or join notices are off; only a
                    // log line is written.
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[加群申请] 已忽略（功能未开启）: " + e.UserId, Timestamp = DateTime.Now, GroupId = e.GroupId }));
                    return;
                }
                if (!IsGroupMonitored(e.GroupId))
                {
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[加群申请] 已忽略（群 " + e.GroupId + " 不在监控白名单）: " + e.UserId, Timestamp = DateTime.Now, GroupId = e.GroupId }));
                    return;
                }
                try
                {
                    // The key is only the group id, so a second request in the same group replaces
                    // the first.
                    _pendingJoinRequests[e.GroupId] = (e.UserId, e.RequestId);
                    var timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var msg = new System.Text.StringBuilder();
                    msg.AppendLine("--- 新加群申请 ---");
                    msg.AppendLine($"申请人ID: {e.UserId}");
                    msg.AppendLine(string.IsNullOrEmpty(e.Description) ? "申请理由: (未填写)" : "申请理由: " + e.Description);
                    msg.AppendLine($"申请时间: {timeStr}");
                    msg.Append("主人可发送\"同意加群\"或\"拒绝加群\"处理本申请");
                    var finalMsg = msg.ToString();
                    // The notice goes to the group with no MsgId. The applicant's id goes in the
                    // SendContext.
                    await _sender.SendAsync(new MelreRix.Services.SendContext { GroupId = e.GroupId, UserId = e.UserId }, finalMsg);
                    base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[加群提示] 收到 " + e.UserId + " 的加群申请，已发送到群内", Timestamp = DateTime.Now, GroupId = e.GroupId }));
                }
                catch (Exception ex) { base.Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Error, Message = "[加群申请] 异常: " + ex.Message, Timestamp = DateTime.Now })); }
            }
            catch (Exception ex) { LogError(ex); }
        }

        /// <summary>
        /// The total adds all four counters, and the image figure includes stickers. With 3 text, 2
        /// image, 1 voice and 4 sticker replies, the total shows 10 and the image figure shows 6.
        /// </summary>
        private void UpdateAIStats()
        {
            StatAIReplyTotal.Text = (_aiTextReplyCount + _aiImageReplyCount + _aiVoiceReplyCount + _aiStickerReplyCount).ToString();
            StatTextReply.Text = _aiTextReplyCount.ToString();
            StatImageReply.Text = (_aiImageReplyCount + _aiStickerReplyCount).ToString();
            StatVoiceReply.Text = _aiVoiceReplyCount.ToString();
        }

        /// <summary>
        /// 将内存中 _config 的所有功能开关值推送到 UI 元件上。
        /// 不碰任何事件处理器，纯粹为了初始化显示状态。
        /// </summary>
        private void ApplyConfigToToggleStates()
        {
            // Setting IsChecked raises Checked or Unchecked when the value changes. LoadConfigToUI
            // calls this before subscribing, and RefreshTogglesFromConfig calls it with
            // _isUpdatingToggles set.
            ImageToggle.IsChecked = _config.ImageMonitorEnabled;
            TextToggle.IsChecked = _config.TextMonitorEnabled;
            ImageTextMonitorToggle.IsChecked = _config.ImageTextMonitorEnabled;
            WordLibraryToggle.IsChecked = _config.WordLibraryEnabled;
            AITextReplyToggle.IsChecked = _config.AITextReplyEnabled;
            AIVoiceReplyToggle.IsChecked = _config.AIVoiceReplyEnabled;
            AIContextMemoryToggle.IsChecked = _config.AIContextMemoryEnabled;
            WenYiWenToggle.IsChecked = _config.WenYiWenEnabled;
            MenuToggle.IsChecked = _config.MenuEnabled;
            CheckInToggle.IsChecked = _config.CheckInEnabled;
            RobberyToggle.IsChecked = _config.RobberyEnabled;
            BankToggle.IsChecked = _config.BankEnabled;
            VideoMonitorToggle.IsChecked = _config.VideoMonitorEnabled;
            VoiceMonitorToggle.IsChecked = _config.VoiceMonitorEnabled;
            ForwardTextMonitorToggle.IsChecked = _config.ForwardTextMonitorEnabled;
            ForwardImageMonitorToggle.IsChecked = _config.ForwardImageMonitorEnabled;
            ForwardVideoMonitorToggle.IsChecked = _config.ForwardVideoMonitorEnabled;
            ForwardVoiceMonitorToggle.IsChecked = _config.ForwardVoiceMonitorEnabled;
            ForwardImageTextMonitorToggle.IsChecked = _config.ForwardImageTextMonitorEnabled;
            ForwardWordLibraryToggle.IsChecked = _config.ForwardWordLibraryEnabled;
            ForwardQrCodeRecallToggle.IsChecked = _config.ForwardQrCodeRecallEnabled;
            ForwardAllQrCodeRecallToggle.IsChecked = _config.ForwardAllQrCodeRecallEnabled;
            ForwardGroupCardRecallToggle.IsChecked = _config.ForwardGroupCardRecallEnabled;
            QrCodeRecallToggle.IsChecked = _config.QrCodeRecallEnabled;
            AllQrCodeRecallToggle.IsChecked = _config.AllQrCodeRecallEnabled;
            GroupCardRecallToggle.IsChecked = _config.GroupCardRecallEnabled;
            AmnesiaToggle.IsChecked = _config.AmnesiaEnabled;
            GroupWifeToggle.IsChecked = _config.GroupWifeEnabled;
            GroupHandsomeToggle.IsChecked = _config.GroupHandsomeEnabled;
            GomokuToggle.IsChecked = _config.GomokuEnabled;
        }

        /// 一键全开/全关功能后刷新按钮的视觉状态，
        /// 使用抑制标志避免连动事件级联触发。
        private void RefreshTogglesFromConfig()
        {
            // The finally block clears the flag even if a setter or handler throws, so later user
            // clicks are not ignored.
            _isUpdatingToggles = true;
            try { ApplyConfigToToggleStates(); }
            finally { _isUpdatingToggles = false; }
        }

        /// <summary>
        /// Subscribes handlers only after ApplyConfigToToggleStates has set the values. Each call
        /// adds the handlers again, so calling it a second time would run every toggle handler
        /// twice per event.
        /// </summary>
        private void LoadConfigToUI()
        {
            ApplyConfigToToggleStates();

            TextToggle.Checked += TextToggle_Checked;
            TextToggle.Unchecked += TextToggle_Unchecked;

            ImageTextMonitorToggle.Checked += ImageTextMonitorToggle_Checked;
            ImageTextMonitorToggle.Unchecked += ImageTextMonitorToggle_Unchecked;

            WordLibraryToggle.Checked += WordLibraryToggle_Checked;
            WordLibraryToggle.Unchecked += WordLibraryToggle_Unchecked;

            QrCodeRecallToggle.Checked += QrCodeRecallToggle_Checked;
            QrCodeRecallToggle.Unchecked += QrCodeRecallToggle_Unchecked;

            AllQrCodeRecallToggle.Checked += AllQrCodeRecallToggle_Checked;
            AllQrCodeRecallToggle.Unchecked += AllQrCodeRecallToggle_Unchecked;

            GroupCardRecallToggle.Checked += GroupCardRecallToggle_Checked;
            GroupCardRecallToggle.Unchecked += GroupCardRecallToggle_Unchecked;

            AITextReplyToggle.Checked += AITextReplyToggle_Checked;
            AITextReplyToggle.Unchecked += AITextReplyToggle_Unchecked;

            AIVoiceReplyToggle.Checked += AIVoiceReplyToggle_Checked;
            AIVoiceReplyToggle.Unchecked += AIVoiceReplyToggle_Unchecked;

            AIContextMemoryToggle.Checked += AIContextMemoryToggle_Checked;
            AIContextMemoryToggle.Unchecked += AIContextMemoryToggle_Unchecked;

            WenYiWenToggle.Checked += WenYiWenToggle_Checked;
            WenYiWenToggle.Unchecked += WenYiWenToggle_Unchecked;

            MenuToggle.Checked += MenuToggle_Checked;
            MenuToggle.Unchecked += MenuToggle_Unchecked;

            AmnesiaToggle.Checked += AmnesiaToggle_Checked;
            AmnesiaToggle.Unchecked += AmnesiaToggle_Unchecked;

            VideoMonitorToggle.Checked += VideoMonitorToggle_Checked;
            VideoMonitorToggle.Unchecked += VideoMonitorToggle_Unchecked;

            VoiceMonitorToggle.Checked += VoiceMonitorToggle_Checked;
            VoiceMonitorToggle.Unchecked += VoiceMonitorToggle_Unchecked;

            // 图片
            ImageToggle.Checked += ImageToggle_Checked;
            ImageToggle.Unchecked += ImageToggle_Unchecked;

            // 转发开关
            ForwardTextMonitorToggle.Checked += ForwardSubToggle_Changed;
            // One handler, ForwardSubToggle_Changed, receives both Checked and Unchecked from all
            // nine forward toggles.
            ForwardTextMonitorToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardImageMonitorToggle.Checked += ForwardSubToggle_Changed;
            ForwardImageMonitorToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardVideoMonitorToggle.Checked += ForwardSubToggle_Changed;
            ForwardVideoMonitorToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardVoiceMonitorToggle.Checked += ForwardSubToggle_Changed;
            ForwardVoiceMonitorToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardImageTextMonitorToggle.Checked += ForwardSubToggle_Changed;
            ForwardImageTextMonitorToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardWordLibraryToggle.Checked += ForwardSubToggle_Changed;
            ForwardWordLibraryToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardQrCodeRecallToggle.Checked += ForwardSubToggle_Changed;
            ForwardQrCodeRecallToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardAllQrCodeRecallToggle.Checked += ForwardSubToggle_Changed;
            ForwardAllQrCodeRecallToggle.Unchecked += ForwardSubToggle_Changed;
            ForwardGroupCardRecallToggle.Checked += ForwardSubToggle_Changed;
            ForwardGroupCardRecallToggle.Unchecked += ForwardSubToggle_Changed;

            // 娱乐小游戏开关
            GroupWifeToggle.Checked += GroupWifeToggle_Checked;
            GroupWifeToggle.Unchecked += GroupWifeToggle_Unchecked;
            GroupHandsomeToggle.Checked += GroupHandsomeToggle_Checked;
            GroupHandsomeToggle.Unchecked += GroupHandsomeToggle_Unchecked;
            GomokuToggle.Checked += GomokuToggle_Checked;
            GomokuToggle.Unchecked += GomokuToggle_Unchecked;

            // 进群欢迎
            WelcomeToggle.IsChecked = _config.WelcomeEnabled;
            // 入群审批卡片解析
            JoinCardToggle.IsChecked = _config.JoinCardEnabled;
            // 入群人员变动通知
            JoinNotifyToggle.IsChecked = _config.JoinNotifyEnabled;
            // 图片回复
            AIImageReplyToggle.IsChecked = _config.AIImageReplyEnabled;
            // 聊天计分
            ChatPointsToggle.IsChecked = _config.ChatPointsEnabled;
            // 消息统计
            MessageStatsToggle.IsChecked = _config.MessageStatsEnabled;
            // 入群答题
            JoinQuizToggle.IsChecked = _config.JoinQuizEnabled;
            // 精华管理
            EssenceManagerToggle.IsChecked = _config.EssenceManagerEnabled;
            // 表情包配字
            MemeCaptionToggle.IsChecked = _config.MemeCaptionEnabled;

            // 进群欢迎 Checked/Unchecked
            WelcomeToggle.Checked += WelcomeToggle_Checked;
            // These toggles are not set in ApplyConfigToToggleStates, so their values are assigned
            // here before subscribing. RefreshTogglesFromConfig does not update them.
            WelcomeToggle.Unchecked += WelcomeToggle_Unchecked;
            // 入群审批卡片解析 Checked/Unchecked
            JoinCardToggle.Checked += JoinCardToggle_Checked;
            JoinCardToggle.Unchecked += JoinCardToggle_Unchecked;
            // 入群人员变动通知 Checked/Unchecked
            JoinNotifyToggle.Checked += JoinNotifyToggle_Checked;
            JoinNotifyToggle.Unchecked += JoinNotifyToggle_Unchecked;
            // 图片回复 Checked/Unchecked
            AIImageReplyToggle.Checked += AIImageReplyToggle_Checked;
            AIImageReplyToggle.Unchecked += AIImageReplyToggle_Unchecked;
            // 聊天计分 Checked/Unchecked
            ChatPointsToggle.Checked += ChatPointsToggle_Checked;
            ChatPointsToggle.Unchecked += ChatPointsToggle_Unchecked;
            // 消息统计 Checked/Unchecked
            MessageStatsToggle.Checked += MessageStatsToggle_Checked;
            MessageStatsToggle.Unchecked += MessageStatsToggle_Unchecked;
            // 入群答题 Checked/Unchecked
            JoinQuizToggle.Checked += JoinQuizToggle_Checked;
            JoinQuizToggle.Unchecked += JoinQuizToggle_Unchecked;
            // 精华管理 Checked/Unchecked
            EssenceManagerToggle.Checked += EssenceManagerToggle_Checked;
            EssenceManagerToggle.Unchecked += EssenceManagerToggle_Unchecked;
            // 表情包配字 Checked/Unchecked
            MemeCaptionToggle.Checked += MemeCaptionToggle_Checked;
            MemeCaptionToggle.Unchecked += MemeCaptionToggle_Unchecked;
            // 趣味游戏 Checked/Unchecked
            RobberyToggle.Checked += RobberyToggle_Checked;
            RobberyToggle.Unchecked += RobberyToggle_Unchecked;
            BankToggle.Checked += BankToggle_Checked;
            BankToggle.Unchecked += BankToggle_Unchecked;
            CheckInToggle.Checked += CheckInToggle_Checked;
            CheckInToggle.Unchecked += CheckInToggle_Unchecked;
            // 定时任务系统
            TimerSystemToggle.IsChecked = _config.TimerSystemEnabled;
            // The timer-system and hourly-chime toggles follow the same order in place: set the
            // value first, then subscribe.
            TimerSystemToggle.Checked += TimerSystemToggle_Checked;
            TimerSystemToggle.Unchecked += TimerSystemToggle_Unchecked;
            // 整点报时
            HourlyChimeToggle.IsChecked = _config.HourlyChimeEnabled;
            HourlyChimeToggle.Checked += HourlyChimeToggle_Checked;
            HourlyChimeToggle.Unchecked += HourlyChimeToggle_Unchecked;
        }

        /// <summary>
        /// Each read creates a new brush: blue at alpha 64 out of 255, about 25% opacity.
        /// </summary>
        private System.Windows.Media.Brush SelectedBgBrush
        {
            get => new SolidColorBrush(Color.FromArgb(64, 0, 128, 255));
        }

        /// <summary>
        /// An empty Category is treated as "监控". "normal" hides the API and 调试 categories, "warn"
        /// keeps only warnings and errors, and "error" keeps only errors. Any other filter value
        /// passes every level.
        /// </summary>
        private bool MatchesLogFilter(MonitorLog log)
        {
            var cat = string.IsNullOrEmpty(log.Category) ? "监控" : log.Category;
            switch (_logFilter)
            {
                case "normal":
                    if (cat == "API" || cat == "调试") return false;
                    break;
                case "warn":
                    if (!(log.Type == LogType.Warning || log.Type == LogType.Error)) return false;
                    break;
                case "error":
                    if (log.Type != LogType.Error) return false;
                    break;
            }
            // The trimmed search text is matched without regard to case against the message,
            // group, user, content and category together. A null box or an empty search matches
            // everything, and searching "123" matches a log whose GroupId is 123.
            var keyword = LogSearchBox?.Text?.Trim();
            if (!string.IsNullOrEmpty(keyword))
            {
                var haystack = $"{log.Message} {log.GroupId} {log.UserId} {log.Content} {cat}";
                if (haystack.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Entries are hidden by collapsing their Border rather than being removed, so they show
        /// again when the filter changes. This touches WPF elements, so it must run on the UI
        /// thread.
        /// </summary>
        private void ApplyLogFilter()
        {
            foreach (var entry in _logEntries)
            {
                entry.Border.Visibility = MatchesLogFilter(entry.Log) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
