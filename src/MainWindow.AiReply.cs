/*
 * Decides whether and how the bot answers official-bot messages with AI replies, and sends each
 * result as text, image or voice. SetupOfficialBotHandlers sends private messages to
 * HandleOfficialPrivateMessageAsync and group messages to HandleOfficialGroupMessageAsync. On the
 * group AI path, HandleGroupMessageForAIAsync checks the run state and config, builds a system
 * prompt from persona, mood, a per-group extra prompt and memory, asks the reply service, then
 * dispatches by reply type, possibly turning text into voice. Per-group counters in concurrent
 * dictionaries carry skip and voice streaks from one message to the next. Audio and image bytes
 * are written to temp files that a background task deletes a minute later.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using MelreRix.Services;
using MelreRix.Models;

namespace MelreRix;

public partial class MainWindow : Window
{
    /// <summary>
    /// 递归收集 element 对象里所有可识别文本。
    /// </summary>
    private static void CollectElementText(Newtonsoft.Json.Linq.JToken token, System.Text.StringBuilder sb)
    {
        // Arrays recurse into every item. Objects add each string-valued property named "text"
        // (any case) as a line and recurse into all other properties. Bare scalars add nothing.
        // Example: {type:"text",data:{text:"hi"}} gives only "hi", because "type" holds a plain
        // value rather than an object or array.
        if (token is Newtonsoft.Json.Linq.JArray arr)
        {
            foreach (var item in arr)
                CollectElementText(item, sb);
        }
        else if (token is Newtonsoft.Json.Linq.JObject obj)
        {
            // 处理 {type:"text", data:{text:"..."}} 格式
            foreach (var prop in obj.Properties())
            {
                // A "text" property whose value is an object or array is not appended; it is
                // recursed into through the else branch instead.
                if (prop.Name.Equals("text", StringComparison.OrdinalIgnoreCase) &&
                    prop.Value.Type == Newtonsoft.Json.Linq.JTokenType.String)
                {
                    sb.AppendLine(prop.Value.Value<string>());
                }
                else
                {
                    CollectElementText(prop.Value, sb);
                }
            }
        }
    }

    /// <summary>
    /// Returns true to stay silent, with a reason for the log. Checks run in a fixed order: an @
    /// message with zero probability, then the smoothing override, then the percent roll. Every
    /// path either resets or increments the group's consecutive-skip count.
    /// </summary>
    private bool ShouldSkipAIReply(QQOfficialMessageEventArgs args, out string skipReason)
    {
        skipReason = "";

        // 动态读取此刻有效概率，热更新时能立即生效
        var (atProb, unatProb) = _config.GetAIReplyProb(args.GroupId);
        bool isAt = args.IsAtMessage;
        var baseProb = isAt ? atProb : unatProb;

        // 被@且概率=0 → 永远静默
        if (isAt && baseProb <= 0)
        {
            // A deliberate silence resets the streak, so it can never build up toward the
            // smoothing override.
            _aiReplyConsecutiveSkips[args.GroupId] = 0;
            skipReason = "被@回复概率 0%（完全静默）";
            return true;
        }

        // 智能连贯：概率>0 时，连续跳过超阈值则强制回复一次
        var groupKey = args.GroupId;
        // The threshold is at least 1, so a configured value of 0 or below still needs one skip
        // first. Example: with a threshold of 3, after three missed rolls in a row the fourth
        // message gets a reply no matter what the roll says.
        var threshold = Math.Max(1, _config.AIReplySmoothingSkipCount);
        // Requiring baseProb > 0 means an unmentioned message with 0% keeps adding to the streak
        // but is never forced to reply.
        if (baseProb > 0 && _config.AIReplySmoothingEnabled
            && _aiReplyConsecutiveSkips.TryGetValue(groupKey, out var streak)
            && streak >= threshold)
        {
            _aiReplyConsecutiveSkips[groupKey] = 0;
            return false;  // 强制回复，免跳过
        }

        // 概率100%必回；概率>0按概率判定；概率0不回（被@且非0已处理）
        if (baseProb >= 100)
        {
            _aiReplyConsecutiveSkips[groupKey] = 0;
            return false;
        }
        else if (baseProb <= 0 || Random.Shared.Next(100) >= baseProb)
        {
            // Next(100) yields 0–99 and the message is skipped when the roll is >= baseProb. So at
            // 30% it replies on rolls 0–29, which is 30 of the 100 values. The 0% non-@ case also
            // lands here and increments the streak.
            _aiReplyConsecutiveSkips.AddOrUpdate(groupKey, 1, (_, v) => v + 1);
            skipReason = isAt ? $"被@回复概率 {baseProb}% 未掷中" : $"未被@回复概率 {baseProb}% 未掷中";
            return true;
        }

        // 命中，重置连续跳过计数
        _aiReplyConsecutiveSkips[groupKey] = 0;
        return false;
    }

    // 本地跳过 AI 回复日志限频（30秒内最多记一条）
    private void LogAiSkip(string reason, string groupId)
    {
        // A single _lastAiSkipLogTime is shared by all groups, so a skip logged in one group hides
        // skip logs from every group for the next 30 seconds.
        var now = DateTime.Now;
        if ((now - _lastAiSkipLogTime).TotalSeconds < 30) return;
        _lastAiSkipLogTime = now;

        // Dispatcher.Invoke runs the log append on the window's dispatcher thread and waits for
        // it, because this method is reached from async message handling.
        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[AI回复] {reason}，已跳过（{groupId}）",
            Timestamp = now,
            GroupId = groupId
        }));
    }

    /// <summary>判断 AI 回复是否改用语音发送。被@策略、明确要语音、深夜、长度上限、连续语音上限、概率共同约束。</summary>
    private bool ShouldSendAsVoice(string groupId, bool mentioned, bool voiceIntent, int incomingLength, string replyText, out string reason)
    {
        // Voice outcomes increment the group's _voiceReplyStreak. Text outcomes from night hours,
        // the length cap, the streak cap or a missed roll reset it to 0. The "text" @ policy
        // returns without touching it.
        reason = "";
        if (mentioned)
        {
            // 被@时：策略用"@时语音策略"字段
            var atPolicy = _config.AIAtVoicePolicy;
            if (atPolicy == "text") { reason = "被@时策略=必用文字"; return false; }
            if (atPolicy == "voice") { _voiceReplyStreak.AddOrUpdate(groupId, 1, (_, v) => v + 1); reason = "被@时策略=必用语音"; return true; }
            // 其它策略继续走下面的判断
        }
        // An explicit request for voice skips the night-hours, length and streak-cap checks that
        // follow.
        if (voiceIntent)
        {
            _voiceReplyStreak.AddOrUpdate(groupId, 1, (_, v) => v + 1);
            reason = "消息明确要求语音";
            return true;
        }
        if (_config.AIVoiceNightTextEnabled && _config.IsInVoiceNightHours(DateTime.Now))
        {
            _voiceReplyStreak[groupId] = 0;
            reason = "深夜时段自动转文字";
            return false;
        }
        var maxLength = _config.AIVoiceMaxTextLength;
        // A limit of 0 or below turns this check off. Example: a 120-character reply with a limit
        // of 100 is sent as text and the streak resets.
        if (maxLength > 0 && replyText.Length > maxLength)
        {
            _voiceReplyStreak[groupId] = 0;
            reason = $"回复{replyText.Length}字超过语音上限{maxLength}字";
            return false;
        }
        var maxStreak = _config.AIVoiceMaxStreak;
        // Example: with a cap of 3 and a streak of 3, this reply becomes text and the streak goes
        // back to 0, so the next reply may be voice again.
        if (maxStreak > 0 && _voiceReplyStreak.TryGetValue(groupId, out var streak) && streak >= maxStreak)
        {
            _voiceReplyStreak[groupId] = 0;
            reason = $"已连续发{streak}条语音达上限{maxStreak}";
            return false;
        }
        var prob = _config.GetVoiceReplyProb(groupId);
        var shortMsgMax = _config.AIVoiceShortMsgMaxLength;
        // Short incoming messages replace the group probability with the clamped short-message
        // percent. Example: with a cap of 5 and a percent of 80, a 4-character message rolls
        // against 80. The group value is not clamped, but anything at or above 100 always passes
        // and anything at or below 0 never does.
        if (shortMsgMax > 0 && incomingLength <= shortMsgMax)
            prob = Math.Clamp(_config.AIVoiceShortMsgProbPercent, 0, 100);
        bool decided = prob >= 100 || (prob > 0 && Random.Shared.Next(100) < prob);
        if (decided) _voiceReplyStreak.AddOrUpdate(groupId, 1, (_, v) => v + 1);
        else _voiceReplyStreak[groupId] = 0;
        reason = decided ? $"语音概率{prob}%掷中" : $"语音概率{prob}%未掷中";
        return decided;
    }

    /// <summary>
    /// Returns true once the voice path has taken over the reply; the caller then sends no text.
    /// SendAiVoiceReplyAsync itself falls back to text if the voice send fails. It returns false
    /// when voice is off, the text is blank, the decision is text, or synthesis fails.
    /// </summary>
    private async Task<bool> TryConvertTextReplyToVoiceAsync(string groupId, string userId, bool mentioned, bool voiceIntent, int incomingLength, string text, string? msgId = null)
    {
        // 主开关关闭则走文字
        if (!_config.AIVoiceReplyEnabled || string.IsNullOrWhiteSpace(text)) return false;

        // The decision runs before synthesis, so the voice streak is already incremented when
        // synthesis later fails.
        if (!ShouldSendAsVoice(groupId, mentioned, voiceIntent, incomingLength, text, out var reason))
        {
            return false;
        }

        // _aiReply is non-null here because HandleGroupMessageForAIAsync returns early when it is
        // null.
        var (success, audio, err) = await _aiReply!.SynthesizeVoiceAsync(text);
        if (!success || audio == null)
        {
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Warning,
                Message = "[AI语音] 文字转语音失败，已回退文字: " + err,
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));
            return false;
        }

        await _config.ApplyVoiceReplyDelayAsync();
        // Whether to @ the sender is rolled on its own, separately from the voice decision.
        await SendAiVoiceReplyAsync(groupId, userId, text, audio, msgId, ShouldAtUserWhenReplying(mentioned));
        return true;
    }

    private bool ShouldAtUserWhenReplying(bool mentioned)
    {
        // The percent is clamped to 0–100. Example: 150 always mentions, -5 never mentions, and 40
        // mentions when Next(100) returns 0–39.
        int prob = Math.Clamp(mentioned ? _config.AIReplyAtProbWhenAtMentioned : _config.AIReplyAtProbOthers, 0, 100);
        return prob >= 100 || (prob > 0 && Random.Shared.Next(100) < prob);
    }

    private void SetupOfficialBotHandlers()
    {
        // The try/catch keeps any exception inside this async lambda, where it becomes an error
        // log entry and does not escape the event handler.
        _qqOfficial!.OnMessage += async (s, args) =>
        {
            try
            {
                if (args.IsPrivate)
                {
                    await HandleOfficialPrivateMessageAsync(args);
                    return;
                }
                await HandleOfficialGroupMessageAsync(args);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Error,
                    Message = "[官方机器人] 处理消息异常: " + ex.Message,
                    Timestamp = DateTime.Now
                }));
            }
        };
        // Member-join, leave and join-request events go to named handlers. Status, error and
        // API-log events below only produce monitor log entries.
        _qqOfficial.OnGroupMemberJoin += QQOfficialService_OnGroupMemberJoin;
        _qqOfficial.OnGroupMemberLeave += QQOfficialService_OnGroupMemberLeave;
        _qqOfficial.OnGroupJoinRequest += QQOfficialService_OnGroupJoinRequest;
        _qqOfficial.OnStatusChanged += (s, status) => Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = "[官方机器人] " + status,
            Timestamp = DateTime.Now
        }));
        _qqOfficial.OnError += (s, msg) => Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Error,
            Message = msg,
            Timestamp = DateTime.Now
        }));
        _qqOfficial.OnApiLog += (s, msg) => Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = msg,
            Timestamp = DateTime.Now
        }));
    }

    /// <summary>云配置应用后调用：persona 跟随云端时强制刷新一次（跳过 TTL），否则静默。</summary>
    private void OnRemoteConfigAppliedRefreshPersona()
    {
        // Passing TimeSpan.Zero as the cache age makes the refresh ignore the TTL. The task is
        // discarded, so this method returns immediately.
        if (!_config.AIPersonaFollowCloud) return;
        _ = PersonaService.RefreshCacheAsync(_config, TimeSpan.Zero);  // 强制刷新
    }

    /// <summary>云配置含定时消息更新时重排定时器。</summary>
    private void OnRemoteConfigAppliedRestartTimerSystem()
    {
        // Exceptions are logged here and not passed back to the code that applied the cloud
        // config.
        try { RefreshTimerSystemSchedule("[云同步] 定时消息配置已更新"); } catch (Exception ex) { LogError(ex); }
    }
    /// <summary>
    /// groupId is also the default memory key. The private path passes a null groupId, its own
    /// speaker label and a "c2c_"-prefixed session key.
    /// </summary>
    private string BuildAiSystemPrompt(string groupId, string? speakerNick = null, string speakerLabel = "当前和你对话的群成员昵称", string? memorySessionKey = null)
    {
        // 拉取最新 persona 云端缓存。注意：用 fire-and-forget 让 LLM 调用不阻塞
        // —— 缓存里多半已是上次拉过的版本，下一次调用就会用上最新版本。
        MelreRix.Services.PersonaService.RefreshCacheAsync(_config,
            _config.AIPersonaFollowCloud ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(30));

        string? baseSystemPrompt;
        bool useBuiltin = false;
        var personaId = _config.AIPersonaId;

        // This id selects the built-in prompt: ComposePrompt receives a null base prompt with
        // useBuiltin set to true.
        if (string.Equals(personaId, "official_bridavex", StringComparison.OrdinalIgnoreCase))
        {
            useBuiltin = true;
            baseSystemPrompt = null;
        }
        else if (!string.IsNullOrWhiteSpace(personaId))
        {
            // 优先取云端缓存，fallback 本地 SystemPrompt
            baseSystemPrompt = MelreRix.Services.PersonaService.ResolvePrompt(personaId, _config.AIPersonaCache)
                               ?? _config.SystemPrompt;
        }
        else
        {
            baseSystemPrompt = _config.SystemPrompt;
        }

        var composed = MelreRix.Services.MoodEngine.ComposePrompt(
            baseSystemPrompt,
            useBuiltin,
            GetGroupExtraPrompt(groupId),
            _config.AIMoodEngineEnabled,
            _config.AIMoodManualMode,
            groupId,
            speakerNick,
            speakerLabel);
        // Memory text is appended after a blank line, or stands alone when the composed prompt is
        // blank. The key falls back from the session key to groupId, then to "".
        var memoryInject = MelreRix.Services.MemoryService.BuildMemoryInjection(memorySessionKey ?? groupId ?? "");
        if (memoryInject != null)
            composed = string.IsNullOrWhiteSpace(composed) ? memoryInject : composed + "\n\n" + memoryInject;
        return composed;
    }

    private string? GetGroupExtraPrompt(string groupId)
    {
        // AIGroupExtraPrompts holds one rule per line in the form "pattern|text", using an ASCII
        // or full-width bar. Matching follows GroupMatches. Example: the line "123|Be brief"
        // returns "Be brief" when GroupMatches accepts "123" for the group.
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(_config.AIGroupExtraPrompts))
            return null;
        var lines = _config.AIGroupExtraPrompts.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            int sep = line.IndexOfAny(['|', '｜']);
            // sep > 0 skips lines that have no bar or that start with one, since a pattern must
            // come before the separator.
            if (sep > 0 && _config.GroupMatches(line[..sep], groupId))
            {
                var text = line[(sep + 1)..].Trim();
                // The first matching line ends the search even when its text is empty, and null is
                // returned in that case.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks run first: private message, bot running, official bot enabled, AI and text replies
    /// on, outside quiet hours. Then an optional transcription step. The user turn goes into
    /// context before the AI call; the assistant turn is added only after a successful send.
    /// </summary>
    private async Task HandleOfficialPrivateMessageAsync(QQOfficialMessageEventArgs args)
    {
        if (!args.IsPrivate) return;
        // 总开关（运行中 / 官方机器人启用 / AI 启用 / 文字通道启用）+ 静默时段
        if (!_botRunning || !_config.QQOfficialEnabled) return;
        if (!_config.AIReplyEnabled || !_config.AITextReplyEnabled) return;
        if (_config.IsInAIReplyQuietHours(DateTime.Now)) return;

        // 1. 语音自动转文字（开启时）
        try
        {
            // Transcription may append text to args.Content, so it must run before the
            // blank-content check below. That lets a voice-only message with empty text still get
            // a reply.
            await TryTranscribeVoiceAsync(args);
        }
        catch
        {
            // 转文字失败不影响文字回复
        }

        if (_aiReply == null || string.IsNullOrWhiteSpace(args.Content) || string.IsNullOrWhiteSpace(args.MessageId))
        {
            return;
        }

        try
        {
            // These ChatContextManager settings are static, so they are re-applied from config on
            // every message so that config changes take effect.
            ChatContextManager.MaxRounds = Math.Clamp(_config.AIContextMaxRounds, 1, 100);
            ChatContextManager.MaxEntries = Math.Clamp(_config.AIContextMaxEntries, 1, 500);
            ChatContextManager.Mode = string.Equals(_config.AIContextMemoryMode, "entries", StringComparison.OrdinalIgnoreCase)
                ? "entries" : "rounds";
            // 私聊没有群，用 user openid 查昵称缓存，再用 nick 拼 speakerLabel
            _ = MelreRix.Services.IdentityCacheService.Instance.TryGetNick("_c2c_", args.UserId, out var privNick);
            var privSessionKey = "c2c_" + args.UserId;
            // A null groupId makes GetGroupExtraPrompt return null, so no group extra prompt is
            // applied. Memory is keyed by the private session key.
            var systemPrompt = BuildAiSystemPrompt(null, privNick, "当前和你私聊的用户昵称", memorySessionKey: privSessionKey);
            if (_config.AIContextMemoryEnabled && !string.IsNullOrWhiteSpace(privSessionKey))
                ChatContextManager.Append(privSessionKey, "user", args.Content);
            var result = await _aiReply.GetReplyAsync(args.Content, privSessionKey, systemPrompt, true, false, false);
            if (!result.Success || string.IsNullOrWhiteSpace(result.Content)) return;
            // 私聊回复统一走 SendOrchestrator
            var sendCtx = new SendContext { MsgId = args.MessageId, UserId = args.UserId, IsPrivate = true };
            // IsPrivate on the send context sends this reply down the private channel; the context
            // carries no group id.
            var (privSendOk, privSendErr) = await _sender.SendAsync(sendCtx, result.Content);
            if (privSendOk)
            {
                if (_config.AIContextMemoryEnabled && !string.IsNullOrWhiteSpace(privSessionKey))
                    ChatContextManager.Append(privSessionKey, "assistant", result.Content);
            }
            else
            {
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = "[官方机器人] 回复发送失败: " + privSendErr,
                    Timestamp = DateTime.Now,
                    GroupId = args.GroupId
                }));
            }
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Error,
                Message = "[官方机器人] AI回复异常: " + ex.Message,
                Timestamp = DateTime.Now,
                GroupId = args.GroupId
            }));
        }
    }

    /// <summary>
    /// The group path continues when either the text or the voice channel is enabled. With text
    /// off, the reply service is asked for voice directly.
    /// </summary>
    private async Task HandleGroupMessageForAIAsync(QQOfficialMessageEventArgs args)
    {
        if (!_botRunning) return;
        if (!_config.AIReplyEnabled) return;
        // 文字/语音只要有一个开就继续；不强求非得开文字
        if (!_config.AITextReplyEnabled && !_config.AIVoiceReplyEnabled) return;
        if (_aiReply == null)
        {
            // _hasWarnedNoApiKey makes the missing-key toast appear only once while the flag stays
            // set. Every later message returns silently.
            if (!_hasWarnedNoApiKey)
            {
                _hasWarnedNoApiKey = true;
                Dispatcher.Invoke(() => ToastService.Show("AI回复不可用：请先在设置中配置 API Key", ToastType.Warning));
            }
            return;
        }

        try
        {
            // 走 IdentityCacheService 统一接口；miss 时 fallback 到 QQOfficialService.TryGetMemberNick
            if (!MelreRix.Services.IdentityCacheService.Instance.TryGetNick(args.GroupId, args.UserId, out var speakerNick)
                && !(string.IsNullOrEmpty(speakerNick) && MelreRix.Services.QQOfficialService.TryGetMemberNick(args.UserId, out speakerNick)))
            {
                speakerNick = null;
            }

            // CleanCqCodes strips embedded message codes. A message made only of codes ends up
            // blank and gets no reply.
            var cleanMessage = CleanCqCodes(args.Content ?? "");
            if (string.IsNullOrWhiteSpace(cleanMessage)) return;

            // 情绪引擎：先于 AI 调用分析消息，让本轮 prompt 就带上最新情绪
            if (_config.AIMoodEngineEnabled)
            {
                MelreRix.Services.MoodEngine.ProcessMessage(
                    args.GroupId, cleanMessage, _config.AIMoodManualMode, _config.AIMoodDecayMinutes);
            }
            var systemPrompt = BuildAiSystemPrompt(args.GroupId, speakerNick);

            // 配置客户端参数
            ChatContextManager.MaxRounds = Math.Clamp(_config.AIContextMaxRounds, 1, 100);
            ChatContextManager.MaxEntries = Math.Clamp(_config.AIContextMaxEntries, 1, 500);
            ChatContextManager.Mode = string.Equals(_config.AIContextMemoryMode, "entries", StringComparison.OrdinalIgnoreCase)
                ? "entries" : "rounds";

            bool mentioned = args.IsAtMessage;
            // voiceIntent is detected only when both channels are on and smart priority is
            // enabled. When text is off, effectiveVoiceMode already asks the service for voice.
            bool voiceIntent = _config.AIVoiceReplyEnabled && _config.AITextReplyEnabled
                && _config.AIVoiceProbSmartPriority && _aiReply.IsVoiceIntent(cleanMessage);
            bool effectiveVoiceMode = !_config.AITextReplyEnabled;

            var result = await _aiReply.GetReplyAsync(cleanMessage, args.GroupId, systemPrompt, !effectiveVoiceMode, false, effectiveVoiceMode);

            // 1. 语音路径失败但带有文本时，降级为文字回复
            if (!result.Success && result.Type == ReplyType.Voice && !string.IsNullOrWhiteSpace(result.Content))
            {
                // A voice result that failed but still carries text is sent as plain text without
                // an @, and is recorded in context. It returns before the generic failure branch
                // below.
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = "[AI语音] 语音合成失败，已降级为文字回复: " + result.Error,
                    Timestamp = DateTime.Now,
                    GroupId = args.GroupId
                }));
                await _config.ApplyReplyDelayAsync();
                await SendAiTextReplyAsync(args.GroupId, args.UserId, result.Content, msgId: args.MessageId);
                // Context is recorded here without checking whether the text send succeeded.
                if (_config.AIContextMemoryEnabled && !string.IsNullOrWhiteSpace(args.GroupId) && !string.IsNullOrWhiteSpace(result.Content))
                {
                    // IsMessageContextRecorded stops the user turn from being added twice when
                    // this message id is already in _aiContextRecordedMsgIds.
                    if (!IsMessageContextRecorded(args.MessageId) && !string.IsNullOrWhiteSpace(cleanMessage))
                        ChatContextManager.Append(args.GroupId, "user", cleanMessage);
                    ChatContextManager.Append(args.GroupId, "assistant", result.Content);
                }
                // UpdateAIStats runs on the dispatcher thread after the fallback text send.
                Dispatcher.Invoke(UpdateAIStats);
                return;
            }

            if (!result.Success)
            {
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = "AI回复失败: " + result.Error,
                    Timestamp = DateTime.Now,
                    GroupId = args.GroupId
                }));
                return;
            }

            // 2. 按最终类型分流发送
            switch (result.Type)
            {
                case ReplyType.Text:
                    // Text replies first try the voice conversion. Only if that returns false are
                    // they sent as text with a rolled @, followed by an optional sticker that
                    // matches the reply content.
                    if (!await TryConvertTextReplyToVoiceAsync(args.GroupId, args.UserId, mentioned, voiceIntent, cleanMessage.Length, result.Content!, args.MessageId))
                    {
                        await _config.ApplyReplyDelayAsync();
                        await SendAiTextReplyAsync(args.GroupId, args.UserId, result.Content!, ShouldAtUserWhenReplying(mentioned), args.MessageId);
                        if (_config.StickerReplyEnabled && _config.StickerMatchAiReply && !string.IsNullOrWhiteSpace(result.Content))
                            await TrySendStickerReplyAsync(args.GroupId, args.UserId, result.Content!, args.MessageId);
                    }
                    break;
                case ReplyType.Image:
                    // Image replies always @ the sender and pass result.Content as the image URL.
                    // No bytes are passed, so a blank URL sends nothing.
                    await SendAiImageReplyAsync(args.GroupId, args.UserId, result.Content!, atUser: true, msgId: args.MessageId);
                    break;
                case ReplyType.Voice:
                    // 语音 payload 已由 AiReplyService 合成，这里直接用 AudioData
                    await _config.ApplyVoiceReplyDelayAsync();
                    // If AudioData is null or empty, SendAiVoiceReplyAsync logs a warning and
                    // sends the text instead.
                    await SendAiVoiceReplyAsync(args.GroupId, args.UserId, result.Content!, result.AudioData, args.MessageId, ShouldAtUserWhenReplying(mentioned));
                    break;
            }

            // AI 上下文记忆
            if (_config.AIContextMemoryEnabled && !string.IsNullOrWhiteSpace(args.GroupId))
            {
                // Image replies are never written to context memory. A text reply that was turned
                // into voice is still recorded, because its type stays Text.
                if (result.Type == ReplyType.Text || result.Type == ReplyType.Voice)
                {
                    if (!string.IsNullOrWhiteSpace(result.Content))
                    {
                        if (!IsMessageContextRecorded(args.MessageId) && !string.IsNullOrWhiteSpace(cleanMessage))
                            ChatContextManager.Append(args.GroupId, "user", cleanMessage);
                        ChatContextManager.Append(args.GroupId, "assistant", result.Content);
                    }
                }
            }

            Dispatcher.Invoke(UpdateAIStats);
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Error,
                Message = "AI回复异常: " + ex.Message,
                Timestamp = DateTime.Now,
                GroupId = args.GroupId
            }));
        }
    }

    private bool IsMessageContextRecorded(string? messageId)
    {
        // A null or empty message id never counts as already recorded.
        return !string.IsNullOrEmpty(messageId) && _aiContextRecordedMsgIds.ContainsKey(messageId);
    }

    private async Task TryTranscribeVoiceAsync(QQOfficialMessageEventArgs args)
    {
        try
        {
            // All exceptions in this method are swallowed. On any failure args.Content stays
            // unchanged and the caller carries on.
            if (!_config.AIVoiceAsrEnabled) return;
            // 找语音附件
            var audioAtt = args.Attachments?.FirstOrDefault(a => (a?.ContentType ?? "").StartsWith("audio", StringComparison.OrdinalIgnoreCase)
                                                                  || (a?.ContentType ?? "").StartsWith("voice", StringComparison.OrdinalIgnoreCase));
            // Only the first attachment whose content type starts with "audio" or "voice" is used.
            // Its URL must start with "http", which also covers https.
            if (audioAtt == null || string.IsNullOrWhiteSpace(audioAtt.Url) || !audioAtt.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            // 用硅基 key
            var apiKey = !string.IsNullOrWhiteSpace(_config.SiliconFlowApiKey) ? _config.SiliconFlowApiKey : _config.AIImageApiKey;
            if (string.IsNullOrWhiteSpace(apiKey)) return;

            // 复用 ContextMediaStore 的下载
            var audioPath = await ContextMediaStore.DownloadAudioAsync(audioAtt.Url);
            if (audioPath == null) return;

            // The transcription request uses the image API base URL and the configured ASR model.
            var (success, text, err) = await SiliconFlowAsrService.TranscribeFileAsync(apiKey, _config.AIImageApiBaseUrl, audioPath, _config.AsrModel);
            if (!success)
            {
                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Warning, Message = "[ASR] 语音转写失败: " + err, Timestamp = DateTime.Now, GroupId = args.GroupId }));
                return;
            }
            // 把转写文本拼到 Content 后面，后续流程直接用
            args.Content = string.IsNullOrWhiteSpace(args.Content) ? "（语音）" + text : args.Content + "（语音）" + text;
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[ASR] 语音已转写: " + text.Substring(0, Math.Min(50, text.Length)), Timestamp = DateTime.Now, GroupId = args.GroupId }));
        }
        catch { }
    }

    /// <summary>
    /// The @ prefix is added only when atUser is true and userId is not blank. The counter and the
    /// log change only on success; a failed send is not logged here.
    /// </summary>
    private async Task SendAiTextReplyAsync(string groupId, string userId, string message, bool atUser = false, string? msgId = null)
    {
        // 自动 @ 发送者（仅 atUser=true 时）
        var withAt = atUser && !string.IsNullOrWhiteSpace(userId)
            ? $"[CQ:at,qq={userId}] " + message
            : message;
        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        var (success, _) = await _sender.SendAsync(ctx, withAt);
        if (success)
        {
            _aiTextReplyCount++;
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = "[AI文字] " + message.Substring(0, Math.Min(50, message.Length)) + "...",
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));
        }
    }

    private async Task SendAiImageReplyAsync(string groupId, string userId, string imageUrl, byte[]? imageData = null, bool atUser = true, string? msgId = null)
    {
        // 把 CQ:image 单独构造后再统一过 SendOrchestrator
        string cq;
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            cq = $"[CQ:image,file={imageUrl}]";
        }
        else if (imageData != null && imageData.Length > 0)
        {
            // imageData 形式先落临时目录，用 file:// CQ:image 统一过 orchestrator
            var tempPath = Path.Combine(Path.GetTempPath(), $"ai_image_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.png");
            await File.WriteAllBytesAsync(tempPath, imageData);
            cq = $"[CQ:image,file=file://{tempPath.Replace("\\", "/")}]";
            // A background task deletes the temp file after 60 seconds, which is well after the
            // send call has returned. Deletion errors are ignored.
            _ = Task.Run(async () => { try { await Task.Delay(60000); if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } });
        }
        else
        {
            return;
        }
        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        // Unlike the text path, the @ prefix here is added without checking userId.
        var (success, _) = await _sender.SendAsync(ctx, atUser ? $"[CQ:at,qq={userId}] {cq}" : cq);
        if (success)
        {
            _aiImageReplyCount++;
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = "[AI图片] 已发送图片",
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));
        }
    }

    /// <summary>
    /// The voice counter is incremented before the send and rolled back on failure. Any failure, or
    /// missing audio, falls back to a text reply without an @.
    /// </summary>
    private async Task SendAiVoiceReplyAsync(string groupId, string userId, string text, byte[]? audioData, string? msgId = null, bool atUser = false)
    {
        if (audioData != null && audioData.Length > 0)
        {
            _aiVoiceReplyCount++;
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"tts_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.mp3");
            // The temp mp3 is written synchronously, before the record code that refers to it is
            // built.
            File.WriteAllBytes(tempPath, audioData);

            // 语音消息允许 @ 发送者
            var recMsgBody = "[CQ:record,file=file://" + tempPath.Replace("\\", "/") + "]";
            // The @ prefix is added only for group sends, so a private voice reply is never
            // prefixed.
            if (atUser && !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(groupId))
            {
                // CQ:record 可以跟 at 共存，两段格式 [CQ:at,qq=x] [CQ:record,...] 合法
                recMsgBody = $"[CQ:at,qq={userId}] " + recMsgBody;
            }
            // 用 msg_id 走 orchestrator，图/语音/文一致
            var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
            var (success, _) = await _sender.SendAsync(ctx, recMsgBody);
            _ = Task.Run(async () => { try { await Task.Delay(60000); if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } });

            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = success ? LogType.Info : LogType.Error,
                Message = success ? "[AI语音] " + text.Substring(0, Math.Min(30, text.Length)) + "..."
                                  : "[AI语音] 发送失败: " + text.Substring(0, Math.Min(30, text.Length)) + "...",
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));

            // 语音发送失败降级为文字回复，避免 AI 调用浪费
            if (!success)
            {
                // Math.Max keeps the counter from going below zero when it is rolled back.
                _aiVoiceReplyCount = Math.Max(0, _aiVoiceReplyCount - 1);
                await SendAiTextReplyAsync(groupId, userId, text, atUser: false);
            }
        }
        else
        {
            // 没有音频数据，回退到文字
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Warning,
                Message = "[AI语音] 音频数据为空，回退到文字: " + text,
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));
            await SendAiTextReplyAsync(groupId, userId, text, atUser: false);
        }
    }

    // ==================== AI功能 ====================

    private void StartProactiveChatTimer()
    {
        // Stopping first ensures a restart never leaves two timers running or a double Tick
        // subscription.
        StopProactiveChatTimer();
        // A DispatcherTimer raises Tick on the dispatcher thread once a minute.
        _proactiveChatTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _proactiveChatTimer.Tick += ProactiveChatTimer_Tick;
        _proactiveChatTimer.Start();
    }

    private void StopProactiveChatTimer()
    {
        if (_proactiveChatTimer == null) return;
        _proactiveChatTimer.Stop();
        // Unsubscribing and clearing the field releases the old timer and makes a second Stop call
        // a no-op.
        _proactiveChatTimer.Tick -= ProactiveChatTimer_Tick;
        _proactiveChatTimer = null;
    }
}
