/*
 * Runs the group chat commands for a points economy and for gomoku game control. The points
 * commands are daily check-in, taking points from another member, bank deposit and withdrawal,
 * balance query and admin account merge. Each points handler reads and changes the shared
 * _coinData dictionaries under the key from CoinKeyOf, or the merged union id for merge, and calls
 * Save after a change. It replies through _sender, usually as a card with a plain-text fallback,
 * and most handlers log through Dispatcher.Invoke. Check-in and robbery reject overlapping
 * requests from one user with TryBeginUserOp/EndUserOp, while robbery, deposit and withdrawal
 * serialize balance changes on per-key semaphores from GetCoinLock. The gomoku handlers work on
 * the per-group _gomokuStates map and the saved AI difficulty in _config.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix;

public partial class MainWindow
{
    /// <summary>
    /// Grants the daily check-in reward, or shows an "already checked in" card if today's date is
    /// already recorded. The points reward grows with the streak of consecutive days.
    /// </summary>
    private async Task HandleCheckInAsync(string groupId, string userId, string? msgId = null)
    {
        if (!IsGroupMonitored(groupId)) return;

        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        string opKey = $"checkin:{groupId}:{userId}";
        // The op key is per group and user, so a second request still in flight is refused with a
        // "too fast" reply; the finally below releases the key even if sending throws.
        if (!TryBeginUserOp(opKey))
        {
            await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 操作太快啦，休息一下再试~");
            return;
        }
        try
        {

        // Dates are local-time "yyyy-MM-dd" strings, so a day rolls over at local midnight and
        // comparing dates is a plain string equality.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // The check-in record is keyed per group and user, while coins and streak days use the
        // user's coin key alone, so a check-in in each monitored group adds to the same balance
        // and streak.
        string checkInKey = $"checkin_{groupId}_{userId}";
        string coinKey = CoinKeyOf(userId);

        // 检查是否已签到
        if (_coinData.CheckInRecords.TryGetValue(checkInKey, out var lastDate) && lastDate == today)
        {
            // GetOrAdd inserts a zero entry for a user who has none, so the card can always show a
            // number.
            var currentCoins = _coinData.Coins.GetOrAdd(coinKey, 0L);
            var doneStreakDays = _coinData.StreakDays.GetOrAdd(coinKey, 0);
            var doneDisplayName = await GetGroupMemberDisplayNameAsync(groupId, userId);
            var alreadyCard = new CardPage { Icon = "cal", Title = "今日已签到", HeadRight = DateTime.Now.ToString("HH:mm") };
            alreadyCard.Blocks.Add(new PairBlock {
                LeftAva = CardCanvas.AvaText(doneDisplayName), LeftK = "群成员", LeftN = doneDisplayName });
            alreadyCard.Blocks.Add(new BigBlock(currentCoins.ToString("N0"), "当前积分",
                doneStreakDays > 0 ? $"已连签 {doneStreakDays} 天" : null));
            if (doneStreakDays > 0)
                alreadyCard.Blocks.Add(new ProgressBlock(Math.Min(doneStreakDays, 5) * 20f));
            alreadyCard.Blocks.Add(new MutedBlock(doneStreakDays >= 5 ? "连签加成已拿满 +800" :
                doneStreakDays > 0 ? $"连签加成 +200/天，最高 +800 · 再签 {5 - doneStreakDays} 天拿满"
                : "连续签到有额外加成，别断签哦~"));
            alreadyCard.Blocks.Add(new NoteBlock("每天 0 点重置，明天再来吧！", "cal"));
            var doneKb = CardKeyboard.Of(
                new CardButton("小金库", _config.TriggerBankQuery),
                new CardButton("发言排行榜", _config.MessageStatsTriggerCommand));
            await _sender.SendCardAsync(ctx, alreadyCard, "checkin_done", doneKb,
                $"[CQ:at,qq={userId}] 今天已经签过到了哦~ 明天再来吧！\n当前积分：{currentCoins}");
            return;
        }

        // 计算连续签到天数
        var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        // The streak restarts at 1 unless the last recorded date is exactly yesterday; in that
        // case the stored streak is incremented, e.g. a stored 4 becomes 5, and a gap of two days
        // resets it to 1.
        int streakDays = 1;
        if (_coinData.CheckInRecords.TryGetValue(checkInKey, out var lastRecordDate) && lastRecordDate == yesterday)
        {
            // 昨天签过到，连续签到
            streakDays = _coinData.StreakDays.GetOrAdd(coinKey, 0) + 1;
        }

        // 更新连续签到天数
        _coinData.StreakDays.AddOrUpdate(coinKey, streakDays, (_, _) => streakDays);

        // 计算奖励（基础1000 + 连续签到奖励）
        long baseReward = 1000;
        // The bonus is 200 per day beyond the first, capped at 4 extra days: day 1 gives 0, day 3
        // gives 400 and day 5 or later gives 800.
        int streakBonus = Math.Min(streakDays - 1, 4) * 200; // 最多额外增加800
        // Rewards therefore range from 1000 on a first day to 1800 from the fifth consecutive day
        // on.
        long totalReward = baseReward + streakBonus;

        // 累加积分
        _coinData.Coins.AddOrUpdate(coinKey, totalReward, (_, old) => old + totalReward);

        // 记录签到
        _coinData.CheckInRecords[checkInKey] = today;
        // Save runs only after the streak, coins and check-in date are all updated, so the
        // persisted state holds all three changes together.
        _coinData.Save();

        // The indexer is used here because the AddOrUpdate above guarantees the key exists; the
        // value already includes today's reward.
        var coinTotal = _coinData.Coins[coinKey];
        var displayName = await GetGroupMemberDisplayNameAsync(groupId, userId);
        var okCard = new CardPage { Icon = "cal", Title = "签到成功", HeadRight = DateTime.Now.ToString("HH:mm") };
        okCard.Blocks.Add(new PairBlock {
            LeftAva = CardCanvas.AvaText(displayName), LeftK = "今日签到", LeftN = displayName });
        okCard.Blocks.Add(new BigBlock($"+{totalReward:N0}", "积分",
            streakDays > 1 ? $"连签 {streakDays} 天" : null));
        okCard.Blocks.Add(new ProgressBlock(Math.Min(streakDays, 5) * 20f));
        // The remaining-days text counts down to 5, e.g. a streak of 3 shows "再签 2 天".
        okCard.Blocks.Add(new MutedBlock(streakDays >= 5 ? "连签加成已拿满 +800" :
            $"连签加成 +200/天，最高 +800 · 再签 {5 - streakDays} 天可拿满"));
        okCard.Blocks.Add(new NoteBlock("每天 0 点重置，连续签到有额外加成", "info"));
        var okKb = CardKeyboard.Of(
            new CardButton("小金库", _config.TriggerBankQuery),
            new CardButton("发言排行榜", _config.MessageStatsTriggerCommand));

        // The streak line is added only from day 2, when streakBonus is above zero.
        var streakMsg = streakDays > 1 ? $"\n已连续签到 {streakDays} 天！额外奖励 +{streakBonus}" : "";
        string message = $"[CQ:at,qq={userId}] 恭喜，签到成功获得积分 {totalReward}！{streakMsg}\n当前总积分：{coinTotal}";
        await _sender.SendCardAsync(ctx, okCard, "checkin", okKb, message);

        // AddLogEntry is marshalled to the UI thread with Dispatcher.Invoke because the handler
        // runs on an async continuation.
        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[签到] {userId} 在群 {groupId} 签到成功，获得{totalReward}积分（连签{streakDays}天），余额{coinTotal}",
            Timestamp = DateTime.Now, GroupId = groupId, UserId = userId
        }));
        }
        finally { EndUserOp(opKey); }
    }

    /// <summary>
    /// Builds a one-quote card with a leaderboard button for the robbery hint and error replies,
    /// and sends the given fallback text alongside.
    /// </summary>
    private async Task SendRobberyHintCardAsync(SendContext ctx, string title, string configText, string fallback)
    {
        var page = new CardPage { Icon = "sword", Title = title, HeadRight = DateTime.Now.ToString("HH:mm") };
        page.Blocks.Add(new QuoteBlock(configText));
        var keyboard = CardKeyboard.Of(new CardButton("排行榜", _config.MessageStatsTriggerCommand));
        await _sender.SendCardAsync(ctx, page, "robhint", keyboard, fallback);
    }

    /// <summary>
    /// Returns false only when the group is not monitored; every other path, including a duplicate
    /// request, returns true to mark the message as handled.
    /// </summary>
    private async Task<bool> HandleRobberyAsync(string groupId, string userId, QQOfficialMessageEventArgs args, string? msgId = null)
    {
        if (!IsGroupMonitored(groupId)) return false;

        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        string opKey = $"rob:{groupId}:{userId}";
        // Unlike check-in, a request that overlaps one already in flight is dropped without any
        // reply.
        if (!TryBeginUserOp(opKey)) return true; // 重复请求，静默忽略
        try
        {

        // CQ codes are stripped before comparing, so a message that is exactly the trigger word
        // with no @ gets the usage hint.
        var msg = CleanCqCodes(args.Content ?? "").Trim();
        if (msg == _config.TriggerRobbery)
        {
            await SendRobberyHintCardAsync(ctx, "切磋用法", _config.RobberyHintText,
                $"[CQ:at,qq={userId}] {_config.RobberyHintText}");
            return true;
        }

        var targets = ExtractAtTargets(msg, args.Elements, groupId);
        // The sender is skipped among the @ targets, so "@self @other" picks the other member, and
        // a message that only @s the sender ends up with no target.
        var targetUserId = targets.FirstOrDefault(id => id != userId);
        if (string.IsNullOrEmpty(targetUserId))
        {
            await SendRobberyHintCardAsync(ctx, "未找到目标", _config.RobberyNoTargetText,
                $"[CQ:at,qq={userId}] {_config.RobberyNoTargetText}");
            return true;
        }
        if (targetUserId == userId)
        {
            await SendRobberyHintCardAsync(ctx, "不能切磋自己", _config.RobberySelfText,
                $"[CQ:at,qq={userId}] {_config.RobberySelfText}");
            return true;
        }

        // 按"积分"判胜负（排行榜按积分）
        string targetKey = CoinKeyOf(targetUserId);
        string robberKey = CoinKeyOf(userId);

        var targetLock = GetCoinLock(targetKey);
        var robberLock = GetCoinLock(robberKey);
        SemaphoreSlim firstLock, secondLock;
        // Both semaphores are always taken in ordinal order of their keys, so two users taking
        // from each other at the same time lock in the same order rather than each holding one
        // lock and waiting for the other.
        if (string.CompareOrdinal(targetKey, robberKey) < 0)
        {
            firstLock = targetLock;
            secondLock = robberLock;
        }
        else
        {
            firstLock = robberLock;
            secondLock = targetLock;
        }

        await firstLock.WaitAsync();
        try
        {
            await secondLock.WaitAsync();
            try
            {
                // The target's balance is read only after both locks are held, so it cannot change
                // between this check and the deduction from any path that uses these locks.
                var targetCoinsNow = _coinData.Coins.GetOrAdd(targetKey, 0L);
                if (targetCoinsNow <= 0)
                {
                    await SendRobberyHintCardAsync(ctx, "对方没有积分", _config.RobberyBrokeText,
                        $"[CQ:at,qq={userId}] {_config.RobberyBrokeText}");
                    Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"[切磋] {userId} 尝试切磋 {targetUserId} 失败，目标积分为0",
                        Timestamp = DateTime.Now, GroupId = groupId, UserId = userId
                    }));
                    return true;
                }

                // 抢夺 10-30%
                double rate = 0.1 + Random.Shared.NextDouble() * (0.3 - 0.1);
                // The cast truncates, e.g. 1000 points at rate 0.257 gives 257; a target with 3
                // points at rate 0.1 gives 0, which is raised to the minimum of 1 below.
                long robbedAmount = (long)(targetCoinsNow * rate);
                if (robbedAmount <= 0) robbedAmount = 1;

                // 扣目标积分（钳位不低于0，防止并发打成负数）
                _coinData.Coins.AddOrUpdate(targetKey, 0L, (_, old) => Math.Max(0L, old - robbedAmount));

                // 加自己积分
                _coinData.Coins.AddOrUpdate(robberKey, robbedAmount, (_, old) => old + robbedAmount);
                _coinData.Save();

                // {target} and {amount} in the configured success text are replaced with an @ code
                // and the amount.
                var successMsg = _config.RobberySuccessText
                    .Replace("{target}", $"[CQ:at,qq={targetUserId}]")
                    .Replace("{amount}", robbedAmount.ToString());

                // The display-name lookups and the card send below run while both coin locks are
                // still held, so other balance changes for these two users wait until the reply is
                // sent.
                var robberName = await GetGroupMemberDisplayNameAsync(groupId, userId);
                var targetName = await GetGroupMemberDisplayNameAsync(groupId, targetUserId);
                var robberCoins = _coinData.Coins.GetOrAdd(robberKey, 0L);
                var warCard = new CardPage { Icon = "sword", Title = "切磋战报", HeadRight = DateTime.Now.ToString("HH:mm") };
                warCard.Blocks.Add(new PairBlock {
                    LeftAva = CardCanvas.AvaText(robberName), LeftK = "发起者", LeftN = robberName,
                    Center = "胜", RightK = "目标", RightN = targetName, RightAva = CardCanvas.AvaText(targetName) });
                // The percentage shown is the rate rounded to a whole percent, e.g. 0.257 shows as
                // 26%.
                warCard.Blocks.Add(new BigBlock($"+{robbedAmount:N0}", "积分", $"抢走 {Math.Round(rate * 100)}%"));
                // "对方积分" shows the target's balance from before the deduction, while "我的积分" is
                // read after the gain.
                warCard.Blocks.Add(new Stat2Block("我的积分", robberCoins.ToString("N0"), true,
                    "对方积分", targetCoinsNow.ToString("N0")));
                warCard.Blocks.Add(new NoteBlock("败方仅损失现金积分，小金库不受影响", "wallet"));
                var warKb = CardKeyboard.Of(new CardButton("排行榜", _config.MessageStatsTriggerCommand));
                await _sender.SendCardAsync(ctx, warCard, "robbery", warKb, $"[CQ:at,qq={userId}] {successMsg}");

                Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[切磋] {userId} 切磋 {targetUserId} 获胜，赢得{robbedAmount}积分（目标剩余{_coinData.Coins[targetKey]}）",
                    Timestamp = DateTime.Now, GroupId = groupId, UserId = userId
                }));
                return true;
            }
            finally
            {
                // The locks are released in reverse order of acquisition, inner first.
                secondLock.Release();
            }
        }
        finally
        {
            firstLock.Release();
        }
        }
        finally { EndUserOp(opKey); }
    }

    /// <summary>存入小金库</summary>
    private async Task<bool> HandleBankDepositAsync(string groupId, string userId, QQOfficialMessageEventArgs args, string? msgId = null)
    {
        // Returns false for unmonitored groups so the caller can treat the message as not handled.
        if (!IsGroupMonitored(groupId)) return false;

        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        string coinKey = CoinKeyOf(userId);
        var coinLock = GetCoinLock(coinKey);
        long depositAmount;
        long totalBankAfter;
        // The per-user coin lock makes the read, zeroing and bank credit one step with respect to
        // robbery and withdrawal on the same key.
        await coinLock.WaitAsync();
        try
        {
            var coins = _coinData.Coins.GetOrAdd(coinKey, 0L);
            // Zero or negative carried points gives the no-money reply; the finally still releases
            // the lock.
            if (coins <= 0)
            {
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] {_config.BankNoMoneyText}");
                return true;
            }

            // A deposit always moves the whole carried balance, e.g. 1,500 carried points leave 0
            // carried and add 1,500 to the bank.
            depositAmount = coins;
            // 扣除随身积分
            _coinData.Coins.AddOrUpdate(coinKey, _ => 0L, (_, _) => 0L);
            // 存入小金库
            _coinData.BankBalance.AddOrUpdate(coinKey, depositAmount, (_, old) => old + depositAmount);
            _coinData.Save();

            // The bank total is read inside the lock so the reply reflects this deposit and not a
            // later change.
            totalBankAfter = _coinData.BankBalance[coinKey];
        }
        finally
        {
            coinLock.Release();
        }
        // The name lookup and reply happen after the lock is released, using the values captured
        // inside it.
        var displayName = await GetGroupMemberDisplayNameAsync(groupId, userId);
        var depCard = new CardPage { Icon = "wallet", Title = "存入成功", HeadRight = DateTime.Now.ToString("MM-dd HH:mm") };
        depCard.Blocks.Add(new PairBlock {
            LeftAva = CardCanvas.AvaText(displayName), LeftK = "小金库存入", LeftN = displayName });
        depCard.Blocks.Add(new BigBlock($"+{depositAmount:N0}", "积分", "已入金库"));
        // Carried points are shown as a fixed "0" because the deposit just emptied them.
        depCard.Blocks.Add(new Stat2Block("小金库余额", totalBankAfter.ToString("N0"), true, "随身积分", "0"));
        depCard.Blocks.Add(new NoteBlock("发送「存积分」全部存入，「取积分+金额」按数取出", "info"));
        var depKb = CardKeyboard.Of(new CardButton("发言排行榜", _config.MessageStatsTriggerCommand));

        string message = _config.BankDepositText
            .Replace("{amount}", depositAmount.ToString())
            .Replace("{total}", totalBankAfter.ToString());
        await _sender.SendCardAsync(ctx, depCard, "bank", depKb, $"[CQ:at,qq={userId}] {message}");

        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[小金库] {userId} 存入{depositAmount}积分到小金库，小金库余额{totalBankAfter}",
            Timestamp = DateTime.Now, GroupId = groupId, UserId = userId
        }));
        return true;
    }

    /// <summary>从小金库取出（"取积分+金额"）</summary>
    private async Task<bool> HandleBankWithdrawAsync(string groupId, string userId, string rawMessage, string? msgId = null)
    {
        if (!IsGroupMonitored(groupId)) return false;

        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };

        // 解析金额：去掉触发词和前后空白，按数取出
        var withdrawWord = _config.TriggerBankWithdraw;
        // The caller must pass a message that starts with the withdraw trigger word; the amount is
        // the rest, e.g. "取积分+500" leaves "+500".
        var amountRaw = rawMessage.Substring(withdrawWord.Length).Trim();
        // long.TryParse accepts surrounding whitespace and a leading sign, so "+500" parses as
        // 500; text that is not a number, zero and negative amounts all get the invalid-amount
        // reply.
        if (!long.TryParse(amountRaw, out long amount) || amount <= 0)
        {
            await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] {_config.BankWithdrawInvalidText}");
            return true;
        }

        string coinKey = CoinKeyOf(userId);
        var coinLock = GetCoinLock(coinKey);
        long remainingBank;
        long newCoins;
        // The balance check and the transfer run under the same per-user lock as deposits and
        // robbery, so the check still holds when the bank balance is reduced.
        await coinLock.WaitAsync();
        try
        {
            var balance = _coinData.BankBalance.GetOrAdd(coinKey, 0L);

            // Withdrawing exactly the whole balance is allowed; only an amount larger than the
            // balance is refused, with the amount placed into the configured text.
            if (balance < amount)
            {
                var msg = _config.BankWithdrawNoMoneyText.Replace("{amount}", amount.ToString());
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] {msg}");
                return true;
            }

            // The key already exists from the GetOrAdd above, so the update lambda runs and the 0L
            // add value is not used.
            _coinData.BankBalance.AddOrUpdate(coinKey, 0L, (_, old) => old - amount);
            _coinData.Coins.AddOrUpdate(coinKey, amount, (_, old) => old + amount);
            _coinData.Save();

            remainingBank = _coinData.BankBalance[coinKey];
            newCoins = _coinData.Coins[coinKey];
        }
        finally
        {
            coinLock.Release();
        }

        var displayName = await GetGroupMemberDisplayNameAsync(groupId, userId);
        var wdCard = new CardPage { Icon = "wallet", Title = "提现成功", HeadRight = DateTime.Now.ToString("MM-dd HH:mm") };
        wdCard.Blocks.Add(new PairBlock {
            LeftAva = CardCanvas.AvaText(displayName), LeftK = "小金库提现", LeftN = displayName });
        wdCard.Blocks.Add(new BigBlock($"+{amount:N0}", "积分", "已到账"));
        // Unlike the deposit card, this card highlights the carried balance and not the bank
        // balance.
        wdCard.Blocks.Add(new Stat2Block("小金库余额", remainingBank.ToString("N0"), false, "随身积分", newCoins.ToString("N0"), true));
        wdCard.Blocks.Add(new NoteBlock("发送「存积分」全部存入，「取积分+金额」按数取出", "info"));
        var wdKb = CardKeyboard.Of(new CardButton("发言排行榜", _config.MessageStatsTriggerCommand));

        string message = _config.BankWithdrawText
            .Replace("{amount}", amount.ToString())
            .Replace("{total}", remainingBank.ToString());
        await _sender.SendCardAsync(ctx, wdCard, "withdraw", wdKb, $"[CQ:at,qq={userId}] {message}");

        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[小金库] {userId} 从小金库取出{amount}积分，剩余{remainingBank}",
            Timestamp = DateTime.Now, GroupId = groupId, UserId = userId
        }));
        return true;
    }

    /// <summary>查询小金库余额</summary>
    private async Task HandleBankQueryAsync(string groupId, string userId, string? msgId = null)
    {
        // Returns quietly for unmonitored groups, with no reply.
        if (!IsGroupMonitored(groupId)) return;
        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        string coinKey = CoinKeyOf(userId);
        // Both balances are read without the coin lock; GetOrAdd creates zero entries for a user
        // who has never had either.
        var coins = _coinData.Coins.GetOrAdd(coinKey, 0L);
        var balance = _coinData.BankBalance.GetOrAdd(coinKey, 0L);
        var displayName = await GetGroupMemberDisplayNameAsync(groupId, userId);
        // Total assets are carried points plus bank balance, e.g. 300 + 2,000 shows 2,300.
        var total = coins + balance;
        var bankCard = new CardPage { Icon = "wallet", Title = "我的积分", HeadRight = DateTime.Now.ToString("MM-dd HH:mm") };
        bankCard.Blocks.Add(new PairBlock {
            LeftAva = CardCanvas.AvaText(displayName), LeftK = "资产总览", LeftN = displayName });
        bankCard.Blocks.Add(new BigBlock(balance.ToString("N0"), "小金库余额", $"随身积分 {coins:N0} · 总资产 {total:N0}"));
        bankCard.Blocks.Add(new NoteBlock("发送「存积分」全部存入，「取积分+金额」按数取出", "wallet"));
        var bankKb = CardKeyboard.Of(new CardButton("发言排行榜", _config.MessageStatsTriggerCommand));
        await _sender.SendCardAsync(ctx, bankCard, "bank_query", bankKb,
            $"[CQ:at,qq={userId}] 小金库余额：{balance:N0}（随身积分 {coins:N0}，总资产 {total:N0}）");
    }

    /// <summary>群管理员合并账号：把被合并者（源）的积分/小金库并入锚点者（先@的目标）账户</summary>
    private async Task<bool> HandleAccountMergeAsync(string groupId, string userId, QQOfficialMessageEventArgs args, string? msgId = null)
    {
        // The role comes from the message event; only "admin" or "owner" (any case) may merge, and
        // no monitored-group check is made here.
        var role = args.MemberRole ?? "";
        if (!role.Equals("admin", StringComparison.OrdinalIgnoreCase)
            && !role.Equals("owner", StringComparison.OrdinalIgnoreCase))
        {
            await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 「合并账号」仅群管理员/群主可执行");
            return true;
        }

        var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };
        // Targets are taken from the raw content, not the CQ-stripped text used by the other
        // handlers.
        var targets = ExtractAtTargets(args.Content, args.Elements, groupId);
        // 按 @ 顺序：第1个=锚点者(保留)，第2个=源账号(被并入)
        if (targets.Count < 2)
        {
            await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 用法：合并账号 @成员A @成员B（把 B 的积分/小金库并入 A 的账户，此后两人记一本账）");
            return true;
        }

        // The first @ is the account that is kept and the second is merged into it; any later @
        // targets are ignored.
        var anchorRaw = targets[0];
        var sourceRaw = targets[1];
        // 锚点 = 先@者的 union（若未绑定 union 则用原始 id）
        var anchor = IdentityCacheService.Instance.GetUnion(anchorRaw);
        if (string.IsNullOrEmpty(anchor)) anchor = anchorRaw;
        var source = IdentityCacheService.Instance.GetUnion(sourceRaw);
        if (string.IsNullOrEmpty(source)) source = sourceRaw;

        // If both resolve to the same key, nothing changes and the merge is refused.
        if (string.Equals(anchor, source, StringComparison.Ordinal))
        {
            await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 两人已是同一账户，无需合并");
            return true;
        }

        // 把源账户的所有 openId 改绑到锚点 union，并建立"未来传原始 ID 也能归并"的映射
        IdentityCacheService.Instance.RepointTo(source, anchor);
        IdentityCacheService.Instance.LearnUnion(sourceRaw, anchor);
        IdentityCacheService.Instance.LearnUnion(source, anchor);

        // 迁移积分/小金库
        var moved = _coinData.MigrateOpenIdToUnion(source, anchor);

        var anchorName = await GetGroupMemberDisplayNameAsync(groupId, anchorRaw);
        var sourceName = await GetGroupMemberDisplayNameAsync(groupId, sourceRaw);
        // Balances are read by the anchor key itself, which is the key the migration wrote to.
        var mergedCoins = _coinData.Coins.GetOrAdd(anchor, 0L);
        var mergedBank = _coinData.BankBalance.GetOrAdd(anchor, 0L);
        await _sender.SendAsync(ctx,
            $"[CQ:at,qq={userId}] 已合并账户：{sourceName} → {anchorName}\n" +
            $"合并后：积分 {mergedCoins:N0} · 小金库 {mergedBank:N0}" +
            (moved ? "" : "\n（源账户无存量余额，仅建立归并关系）"));

        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[合并账号] {sourceRaw} 并入 {anchorRaw}（源键 {source} → 锚点 {anchor}，存量迁移={moved}），操作人 {userId}",
            Timestamp = DateTime.Now, GroupId = groupId, UserId = userId
        }));
        return true;
    }

    /// <summary>
    /// Prefixes an @ of the user unless the user id is empty or the message already contains that @
    /// code. No message id is passed, so the text is not sent as a reply.
    /// </summary>
    private async Task SendGomokuTextAsync(string groupId, string userId, string message)
    {
        string atCq = $"[CQ:at,qq={userId}]";
        string text = !string.IsNullOrEmpty(userId) && !message.Contains(atCq)
            ? $"{atCq} {message}"
            : message;
        // 走发送编排器
        await _sender.SendAsync(new SendContext { GroupId = groupId, UserId = userId }, text);
    }

    private static string NormalizeGomokuCommand(string? raw)
        => Regex.Replace(raw ?? "", @"[\s　]+", "");

    private static bool IsGomokuEndCommand(string? raw)
        => NormalizeGomokuCommand(raw) == "五子棋结束";

    /// <summary>
    /// Returns false when the group has no game, so the message can fall through to other handlers;
    /// anyone else is refused while a game is running.
    /// </summary>
    private async Task<bool> HandleGomokuEndAsync(QQOfficialMessageEventArgs args)
    {
        string groupId = args.GroupId;
        string userId = args.UserId;

        if (!_gomokuStates.TryGetValue(groupId, out var state))
            return false;

        if (!state.IsPlayerBlack(userId) && !state.IsPlayerWhite(userId))
        {
            await SendGomokuTextAsync(groupId, userId, "只有对局中的双方才能结束对战哦~");
            return true;
        }

        // Removing the group's state ends the game immediately; either player may do this without
        // the other's consent.
        _gomokuStates.TryRemove(groupId, out _);
        await SendGomokuTextAsync(groupId, userId, "五子棋对战已结束。");

        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[五子棋] 群 {groupId} {userId} 发送结束命令，对战提前结束",
            Timestamp = DateTime.Now,
            GroupId = groupId,
            UserId = userId
        }));
        return true;
    }

    /// <summary>主人或对局双方设置五子棋人机难度（简单/中等/困难）</summary>
    private async Task<bool> HandleGomokuDifficultyCommandAsync(QQOfficialMessageEventArgs args)
    {
        string groupId = args.GroupId;
        string userId = args.UserId;
        if (!IsGroupMonitored(groupId)) return false;

        // Bot masters may change the difficulty at any time; other users only while they are black
        // or white in the group's current game.
        bool isMaster = _config.MasterQQList.Contains(userId);
        bool isInGame = _gomokuStates.TryGetValue(groupId, out var gomokuState)
            && (gomokuState.IsPlayerBlack(userId) || gomokuState.IsPlayerWhite(userId));
        if (!isMaster && !isInGame)
        {
            await SendGomokuTextAsync(groupId, userId, "只有机器人主人或当前对战中的玩家可以设置五子棋难度。");
            return true;
        }

        string stripped = CleanCqCodes(args.Content ?? "").Trim();
        int newLevel = -1;
        // Keywords are checked in the order 简单, 困难, 中等, so a message containing several picks the
        // first match in that order.
        if (stripped.Contains("简单")) newLevel = 0;
        else if (stripped.Contains("困难")) newLevel = 2;
        else if (stripped.Contains("中等")) newLevel = 1;

        // With no recognized level, the current setting is shown together with usage help and
        // nothing is changed.
        if (newLevel < 0)
        {
            // Any stored value other than 0 or 2 is reported as 中等.
            string current = _config.GomokuAiDifficulty == 0 ? "简单"
                : _config.GomokuAiDifficulty == 2 ? "困难" : "中等";
            await SendGomokuTextAsync(groupId, userId, $"当前人机难度：{current}\n请发送：五子棋难度 简单/中等/困难");
            return true;
        }

        // The difficulty is stored on the shared config and saved, so it applies to every group,
        // not just this one.
        _config.GomokuAiDifficulty = newLevel;
        _config.Save();
        string levelName = newLevel == 2 ? "困难" : (newLevel == 0 ? "简单" : "中等");
        await SendGomokuTextAsync(groupId, userId, $"五子棋人机难度已设置为：{levelName}");
        return true;
    }
}
