using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix;

public partial class MainWindow : Window
{
    /// <summary>
    /// 群消息分发：监控群先记发言统计、聊天积分、精华与最后发言时间，再按触发词交给各功能处理，
    /// 都不接手时最后交给 AI 回复（受免打扰时段、不回复用户与回复概率约束）。内容审核由 MonitorService 自己订阅 OnMessage 完成。
    /// </summary>
    private async Task HandleOfficialGroupMessageAsync(QQOfficialMessageEventArgs args)
    {
        if (!_botRunning) return;
        var groupId = args.GroupId;
        var userId = args.UserId;
        if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId)) return;
        var msgId = args.MessageId;
        var raw = args.Content ?? "";
        var msg = CleanCqCodes(raw).Trim();
        var monitored = IsGroupMonitored(groupId);

        if (monitored)
        {
            _lastGroupMessageTime[groupId] = DateTime.Now;
            if (_config.MessageStatsEnabled) RecordMessageStat(groupId, userId);
            if (_config.EssenceManagerEnabled) TryCollectEssence(groupId, userId, msgId, raw);
            if (_config.ChatPointsEnabled)
            {
                var reward = RecordChatActivity(groupId, userId);
                if (reward > 0) await SendChatPointsRewardAsync(groupId, userId, reward, msgId);
            }
            // A join card waiting for the member's nickname goes out on their first message.
            if (_joinCardPending.TryRemove(groupId + "_" + userId, out var pendingCard))
                await SendJoinCardAsync(groupId, userId, msgId, args.NickName, pendingCard.OpUserId, pendingCard.JoinTimestamp);
        }

        // A member in the join quiz answers first; their messages reach nothing else until it ends.
        if (await HandleJoinQuizAnswerAsync(groupId, userId, msg, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), msgId)) return;
        if (await HandleMasterCommandAsync(groupId, userId, raw, msgId)) return;

        if (msg == "菜单" || msg.StartsWith("菜单 "))
        {
            if (IsMenuEnabledFor(groupId)) { await HandleMenuAsync(groupId, userId, msgId, msg.Length > 2 ? msg[2..].Trim() : null); return; }
        }
        if (_config.CheckInEnabled && msg == _config.TriggerCheckIn) { await HandleCheckInAsync(groupId, userId, msgId); return; }
        if (_config.BankEnabled)
        {
            if (msg == _config.TriggerBankDeposit && await HandleBankDepositAsync(groupId, userId, args, msgId)) return;
            if (msg.StartsWith(_config.TriggerBankWithdraw) && await HandleBankWithdrawAsync(groupId, userId, msg, msgId)) return;
            if (msg == _config.TriggerBankQuery) { await HandleBankQueryAsync(groupId, userId, msgId); return; }
        }
        if (msg.StartsWith("合并账号") && await HandleAccountMergeAsync(groupId, userId, args, msgId)) return;
        if (await HandleQQBindCommandAsync(args.NickName, userId, groupId, msg, msgId)) return;
        if (_config.GroupWifeEnabled && msg == _config.TriggerGroupWife && await HandleGroupWifeAsync(groupId, userId, msgId)) return;
        if (_config.GroupHandsomeEnabled && msg == _config.TriggerGroupHandsome && await HandleGroupHandsomeAsync(groupId, userId, msgId)) return;

        if (await HandleGomokuMoveAsync(args)) return;
        if (IsGomokuEndCommand(msg) && await HandleGomokuEndAsync(args)) return;
        if (msg.StartsWith("五子棋难度") && await HandleGomokuDifficultyCommandAsync(args)) return;
        if (msg.StartsWith("五子棋") && await HandleGomokuStartAsync(args)) return;

        if (_config.MessageStatsEnabled && TryParseStatsCommand(msg, out var topN)
            && await HandleMessageStatsAsync(groupId, topN, msgId, isTimerReport: false)) return;
        if (_config.EssenceManagerEnabled && msg == _config.TriggerEssenceReport && monitored)
        {
            await PublishDailyEssenceReportAsync(groupId, userId, msgId);
            return;
        }
        if (_config.MemeCaptionEnabled && monitored && await HandleMemeCaptionAsync(args)) return;
        // The handler applies the per-group override (AIImageGroupSettings) over the global switch itself.
        if (monitored && await HandleTextToImageCommandAsync(args)) return;
        // The duel fires on any message containing its word and 问一问 on any keyword inside a message,
        // so both come after the explicit commands and running sessions above, which they would swallow.
        if (_config.RobberyEnabled && msg.Contains(_config.TriggerRobbery) && await HandleRobberyAsync(groupId, userId, args, msgId)) return;
        if (_config.WenYiWenEnabled && monitored && await HandleWenYiWenAsync(groupId, userId, msg, msgId)) return;

        // Images and videos go into the AI context (and sticker learning) before the reply, which
        // then skips re-adding the same message.
        await HandleGroupAIMessage(args);
        // Gallery stickers matched on the member's own words; not awaited, so its random delay
        // does not hold back the AI reply (which may add its own sticker matched on the reply).
        if (_config.StickerReplyEnabled && _config.StickerMatchUserMessage && monitored && msg.Length > 0)
            _ = TrySendStickerReplyAsync(groupId, userId, msg, msgId);

        if (!_config.AIReplyEnabled || msg.Length == 0 || _config.IsInAIReplyQuietHours(DateTime.Now) || IsAIReplyBlockedUser(userId, args.NickName)) return;
        if (ShouldSkipAIReply(args, out var skipReason)) { LogAiSkip(skipReason, groupId); return; }
        await HandleGroupMessageForAIAsync(args);
    }

    /// <summary>「不回复的用户」：每行一个 QQ 号或昵称，与成员 openid、昵称或其绑定的 QQ 号比对。</summary>
    private bool IsAIReplyBlockedUser(string userId, string? nick)
    {
        _coinData.QqBinds.TryGetValue(userId, out var qq);
        foreach (var line in (_config.AIReplyBlockedUsers ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (line == userId || line == nick || line == qq) return true;
        return false;
    }

    /// <summary>解析「发言排行」或「发言排行榜」指令：可带 +N 或 N 指定名次数，未指定时取默认条数。</summary>
    private bool TryParseStatsCommand(string msg, out int topN)
    {
        topN = Math.Max(1, _config.MessageStatsTopN);
        var word = _config.TriggerMessageStats;
        if (!msg.StartsWith(word)) return false;
        var rest = msg[word.Length..];
        // The feature's own name 「发言排行榜」 is the default word plus 「榜」.
        if (rest.StartsWith('榜')) rest = rest[1..];
        rest = rest.Trim().TrimStart('+', '＋').Trim();
        if (rest.Length == 0) return true;
        if (!int.TryParse(rest, out var n) || n <= 0) return false;
        topN = n;
        return true;
    }

    /// <summary>菜单开关按群覆盖：MenuGroupSettings 每行「群号|on」或「群号|off」，未配置的群跟随全局。</summary>
    private bool IsMenuEnabledFor(string groupId)
    {
        foreach (var line in (_config.MenuGroupSettings ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && _config.GroupMatches(parts[0], groupId))
                return parts[1].Equals("on", StringComparison.OrdinalIgnoreCase);
        }
        return _config.MenuEnabled;
    }

    /// <summary>发言排行榜：指令与定时发送共用；定时发送时当日无记录的群静默跳过。</summary>
    private Task<bool> HandleMessageStatsAsync(string groupId, int topN, string? msgId, bool isTimerReport)
        => SendTodayMessageRankingAsync(groupId, isTimerReport, msgId, topN);

    /// <summary>定时器发送精华日报（不 @ 任何人，主动消息）。</summary>
    private Task SendEssenceDailyReportAsync(string groupId)
        => PublishDailyEssenceReportAsync(groupId, null, null);

    /// <summary>
    /// 已被登记为失效的群（机器人被踢或群解散）从本地运行时群登记里移除，
    /// 定时推送的兜底目标群列表就不再包含它。
    /// </summary>
    private void MarkGroupGoneLocally(string groupId, string featureLabel)
    {
        if (!ScheduledGoneGroups.ContainsKey(groupId)) return;
        RuntimeGroupRegistry.Remove(groupId);
        AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[{featureLabel}] 已从本地群列表移除失效群 {groupId}", GroupId = groupId, Timestamp = DateTime.Now });
    }

    /// <summary>积分数据变动后刷新界面：主窗口不列出积分，只在日志里记下当前账户数。</summary>
    private void RefreshCoinList()
        => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[积分] 积分数据已更新（{_coinData.Coins.Count} 个账户）", Timestamp = DateTime.Now });

    /// <summary>构造函数里接好的服务事件：监控日志与统计、资源占用。</summary>
    private void SetupEventHandlers()
    {
        // AddLogEntry marshals to the UI thread itself, and the resource monitor raises from a
        // DispatcherTimer built on the UI thread; only the stats need the hop.
        _monitor.OnLogAdded += (_, log) => AddLogEntry(log);
        _monitor.OnStatsUpdated += (_, stats) => Dispatcher.Invoke(() => UpdateStats(stats));
        _resourceMonitor.OnResourceUpdated += (_, _) =>
            StatResource.Text = $"{_resourceMonitor.CpuUsage:0}% / {_resourceMonitor.MemoryPercent:0}%";
    }

    /// <summary>停止 Bot：断开官方通道，停掉运行期定时器，状态与界面复位。</summary>
    private void StopBotCore()
    {
        // Logged before the flag drops: AddLogEntry shows rows only while the bot runs or starts.
        AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[Bot] 已停止", Timestamp = DateTime.Now });
        _botRunning = false;
        try { _qqOfficial.Stop(); } catch (Exception ex) { LogError(ex); }
        StopRunTimers();
        BotButton.Content = "启动 Bot";
        UpdateBotStatusVisual();
    }

    /// <summary>停掉运行期定时器（定时消息、整点报时、主动聊天）；各自单独兜底，一个失败不影响其余。</summary>
    private void StopRunTimers()
    {
        try { StopTimerSystem(); } catch (Exception ex) { LogError(ex); }
        try { StopHourlyChime(); } catch (Exception ex) { LogError(ex); }
        try { StopProactiveChatTimer(); } catch (Exception ex) { LogError(ex); }
    }

    /// <summary>会员定时复检：每 10 分钟查一次，到期前提醒，会员失效时停止 Bot。</summary>
    private void StartVipCheckTimer()
    {
        _vipCheckTimer?.Stop();
        _vipCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _vipCheckTimer.Tick += async (_, _) => await CheckVipAsync();
        _vipCheckTimer.Start();
    }

    private async Task CheckVipAsync()
    {
        if (_autoReloginBusy || string.IsNullOrEmpty(_config.UserToken)) return;
        _autoReloginBusy = true;
        try
        {
            var (ok, isVip, remaining, message, _) = await new ApiService().CheckMembershipDetailedAsync(_config.UserToken);
            // A network failure says nothing about the membership, so the current state stands.
            if (!ok) return;
            if (isVip)
            {
                // 1 = under 3 days left, 2 = under 1 day; each level is announced once.
                int level = remaining <= 1 ? 2 : remaining <= 3 ? 1 : 0;
                if (level > _vipWarningShown)
                    ToastService.Show($"会员剩余 {ApiService.FormatRemaining(remaining)}，请及时续费", ToastType.Warning);
                _vipWarningShown = level;
                return;
            }
            _vipWarningShown = 0;
            ShowVipBadge(isVip, remaining);
            if (_botRunning || _isBotStarting)
            {
                _config.MasterSwitch = false;
                _config.Save();
                var reason = string.IsNullOrEmpty(message) ? "会员已到期" : message;
                // Logged before stopping, while AddLogEntry still shows rows.
                AddLogEntry(new MonitorLog { Type = LogType.Warning, Message = $"[会员] {reason}，Bot 已停止", Timestamp = DateTime.Now });
                RequestCancelBotStartup();
                ToastService.Show($"{reason}，Bot 已停止", ToastType.Error);
            }
        }
        finally { _autoReloginBusy = false; }
    }
}
