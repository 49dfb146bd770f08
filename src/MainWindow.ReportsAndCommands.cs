/*
 * Runs two daily scheduled reports and several chat command handlers. The reports are an essence
 * report and a message-stats leaderboard, each driven by a DispatcherTimer that re-arms itself for
 * the next configured time of day on every tick. The command handlers cover keyword Q&A replies,
 * meme captioning and text-to-image, and they share cleaning and image-extraction helpers.
 * Multi-step commands keep per-member state keyed by group and user: a trigger message opens a
 * session, and a later message from the same member completes it or cancels it. Interlocked flags
 * stop a report from running twice when its ticks overlap.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelreRix.Models;
using MelreRix.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parses the configured time of day, falling back to 22:00 when it does not parse, and
        /// returns the time left until its next occurrence. For example, at 23:10 with "22:00"
        /// today's target has passed, so the target moves to tomorrow 22:00 and the interval is
        /// 22h50m.
        /// </summary>
        private System.TimeSpan GetNextEssenceReportInterval()
        {
            var now = DateTime.Now;
            if (!TimeSpan.TryParse(_config.EssenceReportTime, out var timeOfDay))
                timeOfDay = TimeSpan.FromHours(22);
            var target = now.Date + timeOfDay;
            // Using <= instead of < means a tick landing exactly on the target gets a full day
            // rather than a zero interval.
            if (target <= now)
                target = target.AddDays(1);
            return target - now;
        }

        /// <summary>
        /// The handler is async void, so a slow send could still be running when the next tick
        /// fires; the flag below serialises ticks.
        /// </summary>
        private async void EssenceReportTimer_Tick(object? sender, EventArgs e)
        {
            // Exchange returns the old value, so a result of 1 means another tick still holds the
            // flag. This return sits before the try, so the finally does not clear the flag that
            // the running tick owns.
            if (Interlocked.Exchange(ref _essenceReportTickInFlight, 1) == 1) return;
            try
            {
                var interval = GetNextEssenceReportInterval();
                // The timer is re-armed before any early exit, so it keeps firing daily even while
                // the bot is stopped.
                if (_essenceReportTimer != null) _essenceReportTimer.Interval = interval;
                // An interval under a minute means the timer fired just before the target. For
                // example, at 21:59:30 the interval is 30 seconds, so nothing is sent and the
                // timer fires again at 22:00:00. At that point target <= now pushes the interval
                // to about 24 hours, and the send proceeds.
                if (interval.TotalMinutes < 1) return;
                if (!_botRunning) return;
                var groups = await ResolveScheduledTargetGroupsAsync(_config.EssenceReportTargetGroups, "精华日报");
                foreach (var gid in groups)
                {
                    // Groups listed in ScheduledGoneGroups are skipped, so the remaining groups
                    // still get the report.
                    if (ScheduledGoneGroups.ContainsKey(gid))
                    {
                        continue;
                    }
                    // Each send is awaited in turn, so groups receive the report one after another
                    // rather than in parallel.
                    await SendEssenceDailyReportAsync(gid);
                }
            }
            finally { Interlocked.Exchange(ref _essenceReportTickInFlight, 0); }
        }

        /// <summary>
        /// Does nothing unless auto-send is enabled. An existing timer is stopped and unhooked
        /// first, so calling this again does not leave two timers firing the same handler.
        /// </summary>
        private void StartStatsReportTimer()
        {
            if (!_config.MessageStatsAutoSendEnabled) return;
            if (_statsReportTimer != null) { _statsReportTimer.Stop(); _statsReportTimer.Tick -= StatsReportTimer_Tick; }
            _statsReportTimer = new DispatcherTimer();
            _statsReportTimer.Tick += StatsReportTimer_Tick;
            _statsReportTimer.Interval = GetNextStatsReportInterval();
            _statsReportTimer.Start();
            AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"发言排行榜定时发送已启动，下次发送：{DateTime.Now + _statsReportTimer.Interval:yyyy-MM-dd HH:mm:ss}" });
        }

        /// <summary>
        /// Safe to call repeatedly: once the field is null, later calls return at once.
        /// </summary>
        private void StopStatsReportTimer()
        {
            if (_statsReportTimer == null) return;
            _statsReportTimer.Stop();
            _statsReportTimer.Tick -= StatsReportTimer_Tick;
            _statsReportTimer = null;
        }

        /// <summary>
        /// Same next-occurrence calculation as the essence report, but it reads
        /// MessageStatsReportTime and also defaults to 22:00.
        /// </summary>
        private System.TimeSpan GetNextStatsReportInterval()
        {
            var now = DateTime.Now;
            if (!TimeSpan.TryParse(_config.MessageStatsReportTime, out var timeOfDay))
                timeOfDay = TimeSpan.FromHours(22);
            var target = now.Date + timeOfDay;
            if (target <= now)
                target = target.AddDays(1);
            return target - now;
        }

        private async void StatsReportTimer_Tick(object? sender, EventArgs e)
        {
            if (Interlocked.Exchange(ref _statsReportTickInFlight, 1) == 1) return;
            try
            {
                var interval = GetNextStatsReportInterval();
                if (_statsReportTimer != null) _statsReportTimer.Interval = interval;
                // Same early-fire guard as the essence tick: under one minute to the target means
                // the send waits for the re-armed tick.
                if (interval.TotalMinutes < 1) return;
                if (!_botRunning) return;
                var groups = await ResolveScheduledTargetGroupsAsync(_config.MessageStatsReportTargetGroups, "发言排行榜");
                foreach (var gid in groups)
                {
                    if (ScheduledGoneGroups.ContainsKey(gid))
                    {
                        continue;
                    }
                    // Math.Max keeps the leaderboard at least one entry long; a configured TopN of
                    // 0 or a negative value becomes 1.
                    await HandleMessageStatsAsync(gid, Math.Max(1, _config.MessageStatsTopN), null, isTimerReport: true);
                }
            }
            finally { Interlocked.Exchange(ref _statsReportTickInFlight, 0); }
        }

        /// <summary>
        /// A scheduled timer action captures the generation number when it is scheduled. A mismatch
        /// means the schedule has since been rebuilt, so the stale action should not run.
        /// Volatile.Read makes sure a change made on another thread is seen.
        /// </summary>
        private bool IsTimerSystemScheduleCurrent(int generation)
        {
            return Volatile.Read(ref _timerSystemGeneration) == generation && _botRunning && _config.TimerSystemEnabled;
        }

        private async Task<List<string>> GetTimerTargetGroupsAsync()
        {
            return await ResolveScheduledTargetGroupsAsync(_config.TimerTargetGroups, "定时消息");
        }

        /// <summary>判断群是否在监控白名单里（规则见 AppConfig.IsGroupMonitored）；白名单无可识别条目时在日志里提醒一次。</summary>
        private bool IsGroupMonitored(string groupId)
        {
            // whitelistIgnored is set when the whitelist has no usable entry. In that case the
            // returned flag treats every group as monitored, and _monitorWhitelistWarned limits
            // the warning to a single log entry.
            bool monitored = _config.IsGroupMonitored(groupId, out var whitelistIgnored);
            // 白名单里没有任何*可识别*的群时按全部监控处理，只提醒一次
            if (whitelistIgnored && !_monitorWhitelistWarned)
            {
                _monitorWhitelistWarned = true;
                AddLogEntry(new MonitorLog { Type = LogType.Warning, Message = "监控群白名单里没有可识别的群：QQ 群号需先在「配群号」里配对（或直接填 32 位群ID），已临时按监控全部群处理", Timestamp = DateTime.Now });
            }
            return monitored;
        }

        /// <summary>从多行欢迎词配置里取出适用于本群的那一行。行格式：「群ID：欢迎词」或「群号：欢迎词」；无冒号的行作为全局兜底。</summary>
        private string ResolveWelcomeMessage(string? groupId, string? welcomeSetting)
        {
            // An empty or null setting yields an empty welcome rather than null.
            if (string.IsNullOrEmpty(welcomeSetting)) return "";
            string? fallback = null;
            // CR and LF are both split points and empty entries are dropped, so CRLF text and
            // blank lines produce no empty lines.
            foreach (var raw in welcomeSetting.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                // Both the ASCII and the full-width colon act as separators. The first keyed line
                // that GroupMatches accepts wins, while the last unkeyed line becomes the
                // fallback. For example, "123：Hi\nWelcome" gives "Hi" where key 123 matches and
                // "Welcome" elsewhere.
                var sep = line.IndexOfAny(new[] { ':', '：' });
                // sep > 0 requires a non-empty key; a line that starts with a colon is kept whole
                // as the fallback.
                if (sep > 0)
                {
                    var key = line.Substring(0, sep).Trim();
                    if (_config.GroupMatches(key, groupId))
                        return line[(sep + 1)..].Trim();
                }
                else fallback = line;
            }
            return fallback ?? "";
        }

        /// <summary>显示名取值链：运行时缓存（openid → 群昵称）→ 配置里的群别名 →「本群」兜底。</summary>
        private string ResolveGroupDisplayName(string? groupId)
        {
            string? cachedName;
            // A cached name is used only when it is non-empty; an empty cached name falls through
            // to the configured alias and then to the default label.
            var name = (RuntimeGroupRegistry.TryGetName(groupId, out cachedName) && cachedName.Length > 0) ? cachedName : null;
            if (name == null)
                name = _config.TryGetGroupAlias(groupId) ?? "本群";
            return name;
        }

        /// <summary>移除消息中的 CQ 码及"@泡芙"(含机器人前缀和富文本@)前缀，返回清理后的纯文本。</summary>
        private string CleanCqCodes(string? rawMessage)
        {
            // Null or empty input is returned as it is, so no regex runs on it.
            if (string.IsNullOrEmpty(rawMessage)) return rawMessage;
            // CQ segments are removed everywhere first, so a mention placed after a leading reply
            // segment becomes leading and the later patterns can strip it. For example,
            // "[CQ:reply,id=1]@123 hi" becomes "@123 hi" and then "hi".
            var result = Regex.Replace(rawMessage, @"\[CQ:[^\]]+\]", string.Empty);
            // Only a leading plain-text mention is stripped: the bot's name or a numeric id, plus
            // the whitespace after it.
            result = Regex.Replace(result, @"^@(泡芙|\d+)\s*", string.Empty);
            // Strips a leading rich-text mention of the form <@id> or <@!id>, where the id is
            // hexadecimal.
            result = Regex.Replace(result, @"^<@!?[0-9A-Fa-f]+>\s*", string.Empty);
            return result.Trim();
        }

        /// <summary>扫描「问一问」题库里按群号指定、却没有任何一个已配对的群号，一次性警告（明确告诉用户去配群号）。</summary>
        private void WarnWenYiWenUnpairedGroups()
        {
            // Gathers group numbers from every question's GroupIds, splitting on ASCII or
            // full-width commas. Only entries that look like QQ group numbers and are not mapped
            // are kept, with duplicates removed.
            var boundGroups = (_config.WenYiWenQuestions ?? new List<WenYiWenItem>())
                .Where(q => !string.IsNullOrWhiteSpace(q.GroupIds))
                .SelectMany(q => q.GroupIds.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(g => g.Trim())
                .Where(g => AppConfig.LooksLikeQqGroupNumber(g) && !_config.IsMappedGroupNumber(g))
                .Distinct()
                .ToList();

            if (boundGroups.Count == 0) return;

            // 用群号集合做去重 key（而不是"有没有警告过"），这样题库里又新增了一个未配对的群号时仍会提示
            var key = string.Join(",", boundGroups);
            // HashSet.Add returns false for a key already seen, so the same unpaired set is
            // reported only once.
            if (!_wenYiWenUnpairedWarned.Add(key)) return;
            // Dispatcher.Invoke runs the log call on the UI thread and waits for it, so the method
            // can be called from a background thread.
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Warning,
                Message = $"[问一问] 题库中的群号 {key} 尚未配对，按群号限定的题目对所有群都不生效；打开「配群号」给对应群填上群号即可生效",
                Timestamp = DateTime.Now
            }));
        }

        /// <summary>
        /// 按关键词匹配「问一问」题库并回复命中题目的答案。
        /// </summary>
        private async Task<bool> HandleWenYiWenAsync(string groupId, string userId, string rawMessage, string? msgId = null)
        {
            // The result reports whether an answer was sent; missing user or message text returns
            // false at once.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(rawMessage)) return false;

            var trimmedMsg = rawMessage.Trim();
            var questions = GetQuestionsForGroup(groupId);
            // With no questions for this group, the unpaired-group check runs, because unmapped
            // group numbers are one way a group ends up with no questions.
            if (questions.Count == 0) { WarnWenYiWenUnpairedGroups(); return false; }

            var matchedQuestions = GetMatchedWenYiWenQuestions(trimmedMsg, questions);
            if (matchedQuestions.Count == 0) return false;

            var titleText  = string.IsNullOrWhiteSpace(_config.WenYiWenTitleText)  ? "Q&A问一问" : _config.WenYiWenTitleText.Trim();
            var answerText = string.IsNullOrWhiteSpace(_config.WenYiWenAnswerText) ? "答案"       : _config.WenYiWenAnswerText.Trim();
            // Each matched question becomes its own section with a heading, separated by blank
            // lines. Two matches therefore give two "## title" blocks in one markdown message.
            var responseMarkdown = string.Join("\n\n", matchedQuestions.Select(q => $"## {titleText}\n**{q.Question}**\n{answerText}：{q.Answer}"));

            await _sender.SendMarkdownAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, responseMarkdown);
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[问一问] {userId} 消息命中 {matchedQuestions.Count} 个问题关键词（{trimmedMsg}），已发送对应答案",
                Timestamp = DateTime.Now,
                GroupId = groupId,
                UserId = userId
            }));
            return true;
        }

        /// <summary>
        /// Returns true whenever the message was consumed by the caption flow, including reminder
        /// and error replies, and false only when neither a session nor the trigger applies.
        /// </summary>
        private async Task<bool> HandleMemeCaptionAsync(QQOfficialMessageEventArgs args)
        {
            var groupId = args.GroupId;
            var userId = args.UserId;
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId)) return false;

            // A null configured trigger word falls back to "配文"; the comparison later ignores
            // case.
            var triggerWord = (_config.MemeCaptionTriggerWord ?? "配文").Trim();
            var cleanedMessage = CleanCqCodes(args.Content ?? "").Trim();
            var msgId = args.MessageId;

            // 检查是否在等待状态
            if (_memeCaption.HasSession(groupId, userId))
            {
                var stage = _memeCaption.GetStage(groupId, userId);
                if (stage == MemeCaptionStage.WaitingImage)
                {
                    // 期待用户发图片
                    var imageUrl = ExtractImageUrlFromMessage(args);
                    // A missing image keeps the session open and asks again, so the member can
                    // retry without sending the trigger word again.
                    if (string.IsNullOrEmpty(imageUrl))
                    {
                        await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 没有收到图片哦，请发送一张图片~");
                        return true;
                    }
                    var result = await _memeCaption.SetImageAsync(groupId, userId, imageUrl);
                    if (!result.Success)
                    {
                        // A failed image step ends the session, so the member must send the
                        // trigger word again to start over.
                        _memeCaption.RemoveSession(groupId, userId);
                        await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {_config.MemeCaptionErrorText}");
                        AddLogEntry(new MonitorLog { Type = LogType.Error, Message = $"[表情包配文] {userId} 图片处理失败：{result.Message}", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                        return true;
                    }
                    // On success the service's own message is relayed as the prompt for the text
                    // step.
                    await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {result.Message}");
                    AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[表情包配文] {userId} 已收到图片，等待文字", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                    return true;
                }
                if (stage == MemeCaptionStage.WaitingText)
                {
                    // 期待用户发文字随便什么都行，触发词在等待阶段不特殊处理
                    var text = CleanCqCodes(args.Content ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 文字内容不能为空，请重新回复~");
                        return true;
                    }
                    var renderResult = await _memeCaption.RenderAsync(groupId, userId, text);
                    // A render counts as failed when it reports failure or gives no output path,
                    // and either case ends the session.
                    if (!renderResult.Success || string.IsNullOrEmpty(renderResult.OutputPath))
                    {
                        _memeCaption.RemoveSession(groupId, userId);
                        await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {_config.MemeCaptionErrorText}");
                        AddLogEntry(new MonitorLog { Type = LogType.Error, Message = $"[表情包配文] {userId} 合成失败：{renderResult.Message}", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                        return true;
                    }
                    var imageSeg = $"[CQ:image,file={renderResult.OutputPath}]";
                    // The rendered file path is sent as a CQ image segment. Only the log level
                    // depends on whether sending worked; the method returns true either way.
                    var sent = await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {imageSeg}");
                    AddLogEntry(new MonitorLog { Type = sent.Success ? LogType.Info : LogType.Warning, Message = sent.Success ? $"[表情包配文] {userId} 配文完成：{renderResult.OutputPath}" : $"[表情包配文] {userId} 配文图片发送失败", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                    return true;
                }
            }

            // 检查是否是触发词
            if (string.Equals(cleanedMessage, triggerWord, StringComparison.OrdinalIgnoreCase))
            {
                _memeCaption.StartSession(groupId, userId);
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {_config.MemeCaptionPromptText}");
                AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[表情包配文] {userId} 触发配文流程", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                return true;
            }

            return false;
        }

        private async Task<bool> HandleTextToImageCommandAsync(QQOfficialMessageEventArgs args)
        {
            var groupId = args.GroupId;
            var userId = args.UserId;
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId)) return false;

            // Sessions and cancel handles are keyed per member per group, so the same user in two
            // groups has independent state.
            var stateKey = groupId + "_" + userId;
            var rawMessage = CleanCqCodes(args.Content ?? "").Trim();
            if (string.IsNullOrWhiteSpace(rawMessage)) return false;

            // ── 取消生图指令 ──
            var cancelCommand = (_config.TextToImageCancelCommand ?? "").Trim();
            // The cancel command is checked before anything else and is off when configured empty.
            // It is compared against the whole cleaned message, ignoring case.
            if (cancelCommand.Length > 0 && string.Equals(rawMessage, cancelCommand, StringComparison.OrdinalIgnoreCase))
            {
                // A member still in the waiting stage (after 「文生图」 alone) has no job yet; ending the session cancels it.
                bool wasWaiting = _textToImageSessions.TryRemove(stateKey, out _);
                // When only a waiting session existed, TryGetValue leaves cts null and the
                // null-conditional skips Cancel; removing the session was the cancellation.
                if (_imageGenCancels.TryGetValue(stateKey, out var cts) || wasWaiting)
                {
                    cts?.Cancel();
                    AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[文生图] {userId} 已请求取消本次生图", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                }
                else await _sender.SendAsync(new SendContext { MsgId = args.MessageId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 当前没有进行中的生图任务哦~");
                return true;
            }

            var isExactCommand = string.Equals(rawMessage, "文生图", StringComparison.OrdinalIgnoreCase);
            var isSpaceSeparated = rawMessage.StartsWith("文生图 ", StringComparison.OrdinalIgnoreCase) || rawMessage.StartsWith("文生图　", StringComparison.OrdinalIgnoreCase);
            // A stored session counts only until its deadline; after that it is treated as absent
            // even if the timeout has not yet removed it.
            var hasActiveSession = _textToImageSessions.TryGetValue(stateKey, out var sessionState) && DateTime.Now <= sessionState.Deadline;

            // Ordinary chat ends here with false, and any expired session left for this member is
            // cleared along the way.
            if (!isExactCommand && !isSpaceSeparated && !hasActiveSession)
            {
                _textToImageSessions.TryRemove(stateKey, out _);
                return false;
            }

            var msgId = args.MessageId;
            // Only the on/off part of the group override is used here.
            var (cmdOn, _) = _config.GetAIImageGroupOverride(groupId);
            if (!cmdOn)
            {
                // In a disabled group only explicit commands get a reply. A follow-up to an old
                // session is swallowed silently but still returns true.
                if (isExactCommand || isSpaceSeparated)
                    await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 本群未开放文生图功能哦~");
                return true;
            }

            // ── 检测是否附带参考图 ──
            string? referenceUrl = null;
            if (_config.AIImageRefEnabled)
            {
                // 提取消息里当前引用/夹带的图片 URL
                referenceUrl = ExtractImageUrlFromMessage(args);
                // 消息确实含图片但提取失败——提示用户并中止，避免静默退化成文生图
                if (referenceUrl == null && MessageHasImage(args, out var imgDiag))
                {
                    AddLogEntry(new MonitorLog { Type = LogType.Warning, Message = "[文生图] 参考图提取失败：消息含图片但无可用下载地址（" + imgDiag + "）", Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                    await _sender.SendAsync(new SendContext { MsgId = args.MessageId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 🖼 检测到图片但无法获取下载地址，图生图失败。请重新发送图片再试一次~");
                    return true;
                }
            }

            // 有效 session 且非触发词 → 用户正在等待补充描述，把参考图传过去
            if (hasActiveSession && !isExactCommand)
            {
                _textToImageSessions.TryRemove(stateKey, out _);
                // Substring(4) drops the three-character command and its one separator. For
                // example, "文生图 猫" gives "猫".
                var prompt = isSpaceSeparated ? rawMessage.Substring(4).Trim() : rawMessage;
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 描述词不能为空哦，请重新发送~");
                    return true;
                }
                // 优先用本次消息附带的参考图，fallback 到 session 保存的原始参考图
                await GenerateAndSendTextToImageAsync(groupId, userId, prompt, msgId, referenceUrl ?? sessionState.ReferenceUrl);
                return true;
            }

            // 清掉可能残留的旧 session
            _textToImageSessions.TryRemove(stateKey, out _);

            if (isExactCommand || isSpaceSeparated)
            {
                var spacePrompt = isSpaceSeparated ? rawMessage.Substring(4).Trim() : "";

                if (string.IsNullOrWhiteSpace(spacePrompt))
                {
                    // 直接发"文生图"或"文生图"后空格无内容 → 开启 session 等待补充描述
                    _textToImageSessions[stateKey] = new TextToImageSessionState { Deadline = DateTime.Now.AddMinutes(5), ReferenceUrl = referenceUrl };
                    var guideText = !string.IsNullOrWhiteSpace(_config.TextToImageGuideText) ? _config.TextToImageGuideText : "请发送你要生成的图片描述词，例如：一只可爱的猫咪~";
                    var refHint = referenceUrl != null ? "（已锁定你发送的参考图）" : "";
                    await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {guideText}{refHint}");
                    AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[文生图] {userId} 触发文生图流程" + (referenceUrl != null ? "（带参考图）" : ""), Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                    // session 超时（5分钟无回复自动清理）
                    ScheduleSessionTimeout(stateKey, TimeSpan.FromMinutes(5), () => { _textToImageSessions.TryRemove(stateKey, out _); return; });
                    return true;
                }
                else
                {
                    // "文生图 飞机机"直接带词 → 无 session，直接生成
                    await GenerateAndSendTextToImageAsync(groupId, userId, spacePrompt, msgId, referenceUrl);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reference images for text-to-image use the same extractor as every other image input.
        /// </summary>
        private string? ExtractReferenceImageUrl(QQOfficialMessageEventArgs args)
        {
            // 文生图输入侧参考图也走统一提取器
            return ExtractImageUrlFromMessage(args);
        }

        /// <summary>
        /// Repeatedly finds the next match of InlineTokenAll, passes capture group 1 to
        /// ApplyInlineToken and removes the matched text, until nothing matches. It returns the
        /// remaining trimmed description and the collected parameters; a later token overwrites an
        /// earlier one for the same field.
        /// </summary>
        private static (string Description, AiImageGenParams Params) StripInlineParams(string prompt)
        {
            var p = new AiImageGenParams();
            var desc = prompt.TrimStart();
            while (true)
            {
                var m = InlineTokenAll.Match(desc);
                if (!m.Success) break;
                ApplyInlineToken(p, m.Groups[1].Value);
                desc = desc.Remove(m.Index, m.Length);
            }
            return (desc.Trim(), p);
        }

        private static void ApplyInlineToken(AiImageGenParams p, string token)
        {
            // Tokens are trimmed and lowercased first, so "2K" and "Quality=HIGH" match the
            // lowercase checks below.
            var t = token.Trim().ToLowerInvariant();
            // 画幅
            if (t == "横屏" || t == "横图") { p.Size = "1792x1024"; p.SizeFromInline = true; return; }
            if (t == "竖屏" || t == "竖图") { p.Size = "1024x1792"; p.SizeFromInline = true; return; }
            if (t == "方图") { p.Size = "1024x1024"; p.SizeFromInline = true; return; }
            // 背景
            if (t == "透明背景") { p.Background = "transparent"; return; }
            if (t == "不透明背景") { p.Background = "opaque"; return; }
            // 张数
            var countMatch = Regex.Match(t, @"^([1-4一二三四])张$");
            // Accepts 1–4 as a digit or a Chinese numeral followed by 张. For example, "三张" gives 3
            // and "2张" gives 2.
            if (countMatch.Success) { p.Count = countMatch.Groups[1].Value switch { "一" => 1, "二" => 2, "三" => 3, "四" => 4, _ => int.Parse(countMatch.Groups[1].Value) }; return; }
            // 比例
            var ratio = t.Replace('：', ':');
            if (ratio is "16:9" or "9:16" or "4:3" or "3:4" or "1:1") { p.Aspect = ratio; return; }
            // 清晰度，如 2k → 2K
            var resolutionMatch = Regex.Match(t, @"^([1-4])k$");
            // For example, "2k" becomes "2K"; only 1K to 4K are accepted.
            if (resolutionMatch.Success) { p.ImageSize = resolutionMatch.Groups[1].Value + "K"; return; }
            // ── name=value 形式的进阶参数 ──
            var advancedMatch = Regex.Match(t, @"^(品质|质量|quality|背景|background|步数|steps|引导|guidance|重绘|强度|strength)[=＝:：](.+)$");
            if (advancedMatch.Success)
            {
                var key = advancedMatch.Groups[1].Value.ToLowerInvariant();
                var val = advancedMatch.Groups[2].Value.Trim().ToLowerInvariant();
                switch (key)
                {
                    case "品质": case "质量": case "quality":
                        // Quality values outside this list are ignored, leaving Quality unset.
                        if (val is "low" or "max" or "medium" or "high" or "auto" or "xhigh" or "hd" or "standard")
                            p.Quality = val;
                        break;
                    case "背景": case "background":
                        if (val == "透明" || val == "transparent") p.Background = "transparent";
                        else if (val == "不透明" || val == "opaque") p.Background = "opaque";
                        else if (val == "自动" || val == "auto") p.Background = "auto";
                        break;
                    case "步数": case "steps":
                        // Steps are clamped to 1–50, so "steps=80" becomes 50.
                        if (int.TryParse(val, out var sv)) p.Steps = Math.Clamp(sv, 1, 50);
                        break;
                    case "引导": case "guidance":
                        // Invariant-culture parsing makes "7.5" read the same on every system
                        // locale; guidance is clamped to 1–20.
                        if (double.TryParse(val, System.Globalization.CultureInfo.InvariantCulture, out var gv))
                            p.Guidance = Math.Clamp(gv, 1, 20);
                        break;
                    case "重绘": case "强度": case "strength":
                        if (double.TryParse(val, System.Globalization.CultureInfo.InvariantCulture, out var stv))
                            p.Strength = stv > 1 ? Math.Clamp(stv / 100.0, 0.05, 1.0) : Math.Clamp(stv, 0.05, 1.0);
                        break;
                }
            }
        }

        /// <summary>
        /// Lists only the advanced extras that were set, joined by "/" after a leading comma; with
        /// none set it returns empty. For example, quality high with 30 steps gives ",品质high/步数30".
        /// Size, aspect and count are not included.
        /// </summary>
        private static string DescribeInlineExtras(AiImageGenParams p)
        {
            var bits = new List<string>();
            if (p.Quality != null) bits.Add("品质" + p.Quality);
            if (p.Background != null) bits.Add("背景" + p.Background);
            if (p.ImageSize != null) bits.Add(p.ImageSize);
            if (p.Steps != null) bits.Add($"步数{p.Steps}");
            if (p.Guidance != null) bits.Add($"引导{p.Guidance}");
            if (p.Strength != null) bits.Add($"重绘{p.Strength}");
            return bits.Count > 0 ? "," + string.Join("/", bits) : "";
        }

        private string BuildImageProgressSummary(AiImageGenParams? p, bool hasRef)
        {
            // Any provider other than openai or gemini, including an empty one, is labelled as the
            // default service, with Kolors as the model when none is configured.
            var provider = (_config.AIImageProvider ?? "").Trim().ToLowerInvariant();
            var parts = new List<string>();

            // 模型
            var model = provider == "openai" ? "OpenAI·" + _config.AIImageOpenaiModelId
                      : provider == "gemini" ? "Gemini·" + _config.AIImageGeminiModelId
                      : "硅基流动·" + (_config.AIImageModelId ?? "Kolors");
            parts.Add(model);

            // 规格：inline 显式 size > 各引擎原生规格/比例 > 全局默认
            var specText = p != null && p.SizeFromInline ? p.Size switch {
                "1792x1024" => "横屏", "1024x1792" => "竖屏", "1024x1024" => "方图", _ => p.Size
            } : null;
            // Inline resolution, aspect and preset label are joined with spaces after blanks and
            // duplicates are dropped. For example, "2k 16:9" shows as "2K 16:9".
            var specs = string.Join(" ", new[] { p?.ImageSize, p?.Aspect, specText }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
            string? spec = null;
            // With no inline spec, the provider's configured native setting is shown only if it
            // has the expected form. Otherwise the global default size is shown with a 默认 prefix.
            if (string.IsNullOrWhiteSpace(specs))
            {
                var openaiNative = (_config.AIImageOpenaiSize ?? "").Trim();
                var gemRatio = (_config.AIImageGeminiAspectRatio ?? "").Trim();
                switch (provider)
                {
                    case "openai" when System.Text.RegularExpressions.Regex.IsMatch(openaiNative, @"^\d{3,4}x\d{3,4}$"):
                        spec = openaiNative; break;
                    case "gemini" when gemRatio is "16:9" or "9:16" or "4:3" or "3:4" or "1:1":
                        spec = gemRatio; break;
                    default:
                        spec = "默认 " + _config.AIImageDefaultSize; break;
                }
                specs = spec;
            }
            parts.Add("规格:" + specs);

            // 张数
            parts.Add($"张数:" + (p?.Count ?? _config.AIImageDefaultCount));

            // OpenAI 品质
            if (provider == "openai")
            {
                // An inline quality overrides the configured OpenAI quality; a blank result adds
                // no quality part.
                var q = p?.Quality ?? _config.AIImageOpenaiQuality;
                if (!string.IsNullOrWhiteSpace(q)) parts.Add("质量:" + q);
            }

            // 参考图
            if (hasRef) parts.Add("图生图模式");

            // Parts are joined with " | ", for example "OpenAI·model | 规格:横屏 | 张数:2 | 质量:high".
            return string.Join(" | ", parts);
        }
    }
}
