/*
 * Builds and sends one group's message ranking for the current stats day. It filters the per-user
 * message counters for that group and day, orders them by count, and sends a card plus a text
 * version. The card shows the top three on a podium and lists later names as rows. The daily-stats
 * reset check runs before the stats date is read. The file also holds helpers that match byte or
 * ASCII signatures in a length-prefixed buffer, and small state holders used elsewhere in the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using System.Linq;
using OpenCvSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Drawing;
using System.Management;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using System.Drawing.Imaging;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsSplitter = System.Windows.Forms.SplitContainer;
using MelreRix.Services;
using MelreRix.Models;

namespace MelreRix;

public partial class MainWindow : Window
{
    // 缓冲区在 offset 处是否以指定字节签名开头
    private static bool StartsWithBytesAt(int offset, byte[] sig, ref LengthPrefixedBuffer buffer)
    {
        // The filled length is checked first and the && short-circuits, so a signature that would
        // run past the filled length returns false without slicing or comparing.
        return buffer.len >= offset + sig.Length
            && System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan<byte>(buffer.buf, offset, sig.Length), sig);
    }

    // 缓冲区在 offset 处是否以指定 ASCII 文本开头
    private static bool StartsWithAsciiAt(int offset, string s, ref LengthPrefixedBuffer buffer)
    {
        // Same guard as the byte version: the length check runs before any bytes are decoded.
        return buffer.len >= offset + s.Length
            && System.Text.Encoding.ASCII.GetString(buffer.buf, offset, s.Length) == s;
    }

    private class ChatActivityState
    {
        public DateTime LastMessageTime { get; set; }
        public double AccumulatedMinutes { get; set; }
    }

    private sealed class TextToImageSessionState
    {
        public DateTime Deadline;
        public string? ReferenceUrl;
    }

    private sealed class LogEntry
    {
        public MonitorLog? Log;
        public Border? Border;
        public System.Windows.Media.Brush NormalBg = System.Windows.Media.Brushes.Transparent;
    }

    private class JoinQuizPendingState
    {
        public DateTime Deadline { get; set; }
        public DateTime QuestionSentTime { get; set; }
        public int AttemptCount { get; set; }
        public bool IsMuted { get; set; }
        public DateTime MuteEndTime { get; set; }
        public CancellationTokenSource? TimeoutCts { get; set; }
        public CancellationTokenSource? RePromptCts { get; set; }
        public bool ExactMatch { get; set; }
        public string GroupId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Question { get; set; } = "";
        public List<string> Answers { get; set; } = new List<string>();
        /// <summary>
        /// A SemaphoreSlim(1, 1) admits one holder at a time, so callers that await it get
        /// exclusive access to this pending state.
        /// </summary>
        public SemaphoreSlim Lock { get; set; } = new SemaphoreSlim(1, 1);
        public string DisplayName { get; set; } = "";
        public string GroupName { get; set; } = "";
    }

    // ==================== 今日发言排行榜 ====================

    /// <summary>排行榜卡片最多展示的名次数；文字版列出全部请求的名次。</summary>
    private const int RankingCardMaxRows = 10;

    /// <summary>
    /// Returns false only when the group is not monitored. An empty day, or a completed send,
    /// returns true. A topN of zero or less shows no ranked rows.
    /// </summary>
    private async Task<bool> SendTodayMessageRankingAsync(string groupId, bool silentWhenEmpty, string msgId, int topN)
    {
        if (!IsGroupMonitored(groupId))
        {
            // Invoke runs AddLogEntry on the window's dispatcher thread, so the log list is
            // touched from that thread even when this async method runs elsewhere.
            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[发言排行榜] 群 {groupId} 不在监控列表，已跳过（勿静默，便于排查）",
                Timestamp = DateTime.Now,
                GroupId = groupId
            }));
            return false;
        }

        // Runs before _lastStatsDate is read, so the key suffix uses the date as it stands after
        // any reset.
        CheckAndResetDailyStats();
        var today = _lastStatsDate;
        var prefix = groupId + "_";
        var suffix = "_" + today;

        // Keys have the form group_user_date. The trailing underscore in the prefix keeps group
        // "12" from matching key "123_456_D".
        var todayStats = _coinData.MessageStats
            .Where(kvp => kvp.Key.StartsWith(prefix) && kvp.Key.EndsWith(suffix))
            .ToList();

        if (todayStats.Count == 0)
        {
            if (!silentWhenEmpty)
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId }, $"📊 今日（{today}）暂无发言记录~");
            return true;
        }

        // The user id is cut from the middle of the key. For "123_456_D", prefix "123_" (4) and
        // suffix "_D" (2) give Substring(4, 9-4-2) = "456". Equal counts keep their source order
        // but still get distinct consecutive ranks.
        var ranked = todayStats
            .OrderByDescending(kvp => kvp.Value)
            .Select((kvp, index) => (Rank: index + 1,
                UserId: kvp.Key.Substring(prefix.Length, kvp.Key.Length - prefix.Length - suffix.Length),
                Count: kvp.Value))
            .ToList();

        // Example: with topN 5 and 3 speakers, all 3 are shown and the warning line is added.
        var fewerThanRequested = topN > ranked.Count;
        var shown = ranked.Take(fewerThanRequested ? ranked.Count : topN).ToList();
        // Totals cover every speaker today, not just the rows shown.
        var totalMessages = todayStats.Sum(kvp => kvp.Value);
        var totalUsers = todayStats.Count;

        var sb = new StringBuilder();
        sb.AppendLine($"📊 本群今日发言排行榜（{today}，共 {totalMessages} 条 / {totalUsers} 人发言）");
        if (fewerThanRequested)
            sb.AppendLine($"⚠\uFE0F 请求显示前 {topN} 名，但今日仅有 {totalUsers} 人发言，以下为全部排行：");
        sb.AppendLine("─".PadRight(30, '─'));
        foreach (var row in shown)
        {
            var medal = row.Rank switch
            {
                1 => "🥇",
                2 => "🥈",
                3 => "🥉",
                _ => $"{row.Rank}."
            };
            // The text line appends the tag after the name; the card below uses only the name.
            var (name, tag) = GetRankDisplay(row.UserId, groupId);
            sb.AppendLine($"{medal} {name}{tag}  —  {row.Count} 条");
        }

        // The text lists every shown row, but the card stops at RankingCardMaxRows. For example,
        // with topN 15 and 20 speakers, the text has 15 lines and the card has 10.
        var cardRows = shown.Take(RankingCardMaxRows).ToList();
        var podium = new PodiumBlock();
        foreach (var row in cardRows.Take(3))
        {
            var name = GetRankDisplay(row.UserId, groupId).Item1;
            podium.Pods.Add((row.Rank, name, $"{row.Count} 条", row.Rank == 1));
        }
        foreach (var row in cardRows.Skip(3))
        {
            var name = GetRankDisplay(row.UserId, groupId).Item1;
            podium.Rows.Add((row.Rank, CardCanvas.AvaText(name), name, $"{row.Count} 条"));
        }
        // The shortfall note wins. Otherwise a truncation note appears when the card has fewer
        // rows than speakers, which covers both the card cap and a topN below the speaker count.
        // Otherwise the footnote gives the totals.
        podium.Footnote = fewerThanRequested
            ? $"请求前 {topN} 名，今日仅 {totalUsers} 人发言"
            : ranked.Count > cardRows.Count
                ? $"仅展示前 {cardRows.Count} 名 · 今日共 {totalUsers} 人发言"
                : $"共 {totalMessages} 条 / {totalUsers} 人发言";

        var page = new CardPage { Icon = "trophy", Title = "发言排行榜", HeadRight = today };
        page.Blocks.Add(podium);
        var keyboard = CardKeyboard.Of(new[] { new CardButton("签到", "签到", false) });

        // The plain-text ranking built above is passed along with the card, keyboard and the
        // "rank" key.
        await _sender.SendCardAsync(new SendContext { MsgId = msgId, GroupId = groupId }, page, "rank", keyboard, sb.ToString());

        _coinData.Save();
        Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
        {
            Type = LogType.Info,
            Message = $"[发言排行榜] 群 {groupId} 查询今日统计({today})，{totalUsers} 人共 {totalMessages} 条",
            Timestamp = DateTime.Now,
            GroupId = groupId
        }));
        return true;
    }
}
