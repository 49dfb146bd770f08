/*
 * Serves the chat-side features of the main window: it sends the feature menu, counts daily
 * messages per user, runs paid random image draws and lays out the plain-text menu. The async
 * handlers read WPF toggles and add log entries through Dispatcher.Invoke. Message counts and coin
 * balances live in _coinData's concurrent dictionaries, which these methods change and write with
 * _coinData.Save. RecordMessageStat calls CheckAndResetDailyStats first, so each count is keyed to
 * the current day.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using MelreRix.Models;
using MelreRix.Services;
using System.Windows;

namespace MelreRix;

public partial class MainWindow : Window
{
    private async Task HandleMenuAsync(string groupId, string userId, string msgId = null, string arg = null)
    {
        // The status map and the plain-text menu both read toggle controls, so both are built on
        // the UI thread through Dispatcher.Invoke.
        Dictionary<string, bool> status = Dispatcher.Invoke(CollectMenuStatus);
        // MenuCardRenderer chooses the page from arg and returns the card, its keyboard and a
        // short description, which is used below only in the log message.
        var (page, keyboard, pageDesc) = MenuCardRenderer.ForArg(arg, status);

        // The second result of SendCardAsync is discarded, and only the sent flag decides between
        // an Info and a Warning log entry.
        var (sent, _) = await _sender.SendCardAsync(
            new Services.SendContext { MsgId = msgId, GroupId = groupId, UserId = userId },
            page, "menu", keyboard,
            Dispatcher.Invoke(() => BuildMenuMessage()));

        Dispatcher.Invoke(() => AddLogEntry(new Models.MonitorLog
        {
            Type = sent ? Models.LogType.Info : Models.LogType.Warning,
            Message = sent ? $"[菜单] {userId} 查看菜单（{pageDesc}）" : $"[菜单] 发送失败：群 {groupId}，用户 {userId}",
            Timestamp = DateTime.Now,
            GroupId = groupId,
            UserId = userId
        }));
    }

    /// <summary>
    /// Maps each menu label to its on/off state, using the same labels and sources as
    /// BuildMenuMessage. Some values come from _config and the rest from toggle controls, where an
    /// unset IsChecked counts as off. Because it reads the controls, it has to run on the UI
    /// thread.
    /// </summary>
    private Dictionary<string, bool> CollectMenuStatus()
    {
        return new Dictionary<string, bool>
        {
            ["签到"] = _config.CheckInEnabled,
            ["切磋"] = _config.RobberyEnabled,
            ["小金库"] = _config.BankEnabled,
            ["今日缘分"] = _config.GroupWifeEnabled,
            ["今日男神"] = _config.GroupHandsomeEnabled,
            ["五子棋"] = _config.GomokuEnabled,
            ["定时消息"] = _config.TimerSystemEnabled,
            ["整点报时"] = _config.HourlyChimeEnabled,
            ["发言排行榜"] = _config.MessageStatsEnabled,
            ["入群答题"] = _config.JoinQuizEnabled,
            ["精华消息"] = _config.EssenceManagerEnabled,
            ["表情包配文"] = MemeCaptionToggle.IsChecked ?? false,
            ["入群欢迎"] = WelcomeToggle.IsChecked ?? false,
            ["入群卡片"] = JoinCardToggle.IsChecked ?? false,
            ["加群提示"] = JoinNotifyToggle.IsChecked ?? false,
            ["文生图"] = AIImageReplyToggle.IsChecked ?? false,
            ["聊天得积分"] = ChatPointsToggle.IsChecked ?? false,
            ["失忆开关"] = AmnesiaToggle.IsChecked ?? false,
            ["文字回复"] = AITextReplyToggle.IsChecked ?? false,
            ["语音回复"] = AIVoiceReplyToggle.IsChecked ?? false,
            ["上下文记忆"] = _config.AIContextMemoryEnabled,
            ["图库表情"] = _config.StickerReplyEnabled,
            ["问一问"] = WenYiWenToggle.IsChecked ?? false,
            ["图片监控"] = ImageToggle.IsChecked ?? false,
            ["图片文字监控"] = ImageTextMonitorToggle.IsChecked ?? false,
            ["文字监控"] = TextToggle.IsChecked ?? false,
            ["词库监控"] = WordLibraryToggle.IsChecked ?? false,
            ["群二维码监控"] = QrCodeRecallToggle.IsChecked ?? false,
            ["监控所有二维码"] = AllQrCodeRecallToggle.IsChecked ?? false,
            ["群卡片监控"] = GroupCardRecallToggle.IsChecked ?? false,
            ["视频监控"] = VideoMonitorToggle.IsChecked ?? false,
            ["语音监控"] = VoiceMonitorToggle.IsChecked ?? false,
            ["转发文字监控"] = ForwardTextMonitorToggle.IsChecked ?? false,
            ["转发图片监控"] = ForwardImageMonitorToggle.IsChecked ?? false,
            ["转发视频监控"] = ForwardVideoMonitorToggle.IsChecked ?? false,
            ["转发语音监控"] = ForwardVoiceMonitorToggle.IsChecked ?? false,
            ["转发图片文字监控"] = ForwardImageTextMonitorToggle.IsChecked ?? false,
            ["转发词库监控"] = ForwardWordLibraryToggle.IsChecked ?? false,
            ["转发群二维码监控"] = ForwardQrCodeRecallToggle.IsChecked ?? false,
            ["监控所有转发二维码"] = ForwardAllQrCodeRecallToggle.IsChecked ?? false,
            ["转发群卡片监控"] = ForwardGroupCardRecallToggle.IsChecked ?? false,
        };
    }

    private void CheckAndResetDailyStats()
    {
        // The day is a yyyy-MM-dd string, so it can be compared directly and appended to stat
        // keys.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (today != _lastStatsDate)
        {
            // An empty _lastStatsDate marks the first call since start-up. On that call, only keys
            // that don't end in _<today> are dropped, so counts already saved for today survive a
            // restart, and the file is written only if something was removed. Any later change of
            // day clears every count.
            bool wasInitialEmpty = string.IsNullOrEmpty(_lastStatsDate);
            _lastStatsDate = today;
            if (wasInitialEmpty)
            {
                var toRemove = _coinData.MessageStats
                    .Where(kvp => !kvp.Key.EndsWith("_" + today, StringComparison.Ordinal))
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var key in toRemove)
                {
                    _coinData.MessageStats.TryRemove(key, out _);
                }
                if (toRemove.Count > 0)
                {
                    _coinData.Save();
                }
            }
            else
            {
                _coinData.MessageStats.Clear();
                _coinData.Save();
            }
        }
    }

    private void RecordMessageStat(string groupId, string userId)
    {
        CheckAndResetDailyStats();

        // Keys take the form group_user_date: group 100 and user 200 give 100_200_ followed by
        // today's date. A new key starts at 1 and each later message adds 1.
        string key = $"{groupId}_{userId}_{_lastStatsDate}";
        _coinData.MessageStats.AddOrUpdate(key, 1, (_, old) => old + 1);

        // Saving is batched. The file is written on every 50th recorded message, so up to 49
        // increments exist only in memory until then or until another Save.
        _messageStatsDirtyCount++;
        if (_messageStatsDirtyCount >= 50)
        {
            _coinData.Save();
            _messageStatsDirtyCount = 0;
        }
    }

    /// <summary>
    /// Sends a random picture from folderPath with an @-mention, first charging cost coins when
    /// cost is positive. It returns false only when the group is not monitored or userId is empty.
    /// Every other path returns true after replying, including the missing-folder, empty-folder and
    /// not-enough-coins replies.
    /// </summary>
    private async Task<bool> HandleGroupImageDrawAsync(
        string groupId,
        string userId,
        string folderPath,
        long cost,
        string message,
        string successText,
        string noMoneyText,
        string featureName,
        string defaultMessage,
        string msgId = null)
    {
        if (!IsGroupMonitored(groupId)) return false;
        if (string.IsNullOrEmpty(userId)) return false;

        var sendContext = new Services.SendContext
        {
            MsgId = msgId,
            GroupId = groupId,
            UserId = userId
        };

        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            await _sender.SendAsync(sendContext, $"{featureName}图片库路径未设置或不存在，请去高级设置中指定~");
            return true;
        }

        var extensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
        // Only files directly inside folderPath are listed, and extensions are matched
        // case-insensitively, so .JPG counts.
        var imageFiles = Directory.GetFiles(folderPath, "*.*")
            .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .ToArray();

        if (imageFiles.Length == 0)
        {
            await _sender.SendAsync(sendContext, $"{featureName}图片库中没有找到图片文件~");
            return true;
        }

        if (cost > 0)
        {
            string coinKey = CoinKeyOf(userId);
            // GetOrAdd creates a zero balance for a user seen for the first time, so a new user
            // facing a cost of 5 gets the not-enough reply.
            if (_coinData.Coins.GetOrAdd(coinKey, 0) < cost)
            {
                // {cost} in noMoneyText becomes the price. With no custom text, a built-in message
                // naming featureName is used.
                string output = !string.IsNullOrWhiteSpace(noMoneyText) ? noMoneyText.Replace("{cost}", cost.ToString()) : $"积分不足 {cost}，无法{featureName}~";
                await _sender.SendAsync(sendContext, $"[CQ:at,qq={userId}] {output}");
                return true;
            }

            // The deduction and its Save happen before the picture is sent.
            _coinData.Coins.AddOrUpdate(coinKey, 0, (_, old) => old - cost);
            _coinData.Save();
        }

        var randomFile = imageFiles[Random.Shared.Next(imageFiles.Length)];
        // The picture is referenced by its absolute path inside a CQ image code, placed after the
        // mention and caption.
        var absolutePath = Path.GetFullPath(randomFile);
        var imageMsg = $"[CQ:image,file={absolutePath}]";
        string finalMsg;
        // The caption is taken from successText first, then message, then defaultMessage. {cost}
        // is filled in only for the first two, so "paid {cost}" with cost 10 becomes "paid 10",
        // while defaultMessage is used as it is.
        if (!string.IsNullOrWhiteSpace(successText))
        {
            finalMsg = successText.Replace("{cost}", cost.ToString());
        }
        else
        {
            finalMsg = !string.IsNullOrWhiteSpace(message) ? message.Replace("{cost}", cost.ToString()) : defaultMessage;
        }
        await _sender.SendAsync(sendContext, $"[CQ:at,qq={userId}] {finalMsg}\n{imageMsg}");

        // The balance is read again after the deduction, so the log shows what is left.
        Dispatcher.Invoke(() => AddLogEntry(new Models.MonitorLog
        {
            Type = LogType.Info,
            Message = $"[{featureName}] {userId} 在群 {groupId} 消耗{cost}积分获取图片 {Path.GetFileName(randomFile)}，剩余积分{_coinData.Coins.GetOrAdd(CoinKeyOf(userId), 0)}",
            Timestamp = DateTime.Now,
            GroupId = groupId,
            UserId = userId
        }));
        return true;
    }

    private string BuildMenuMessage()
    {
        static string Status(bool enabled) => enabled ? "已开启" : "未开启";

        // Builds four sections, with each line padded by FormatMenuLine to a 16-unit name column
        // and a blank line between sections. TrimEnd drops the final line break.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("【娱乐功能】----------");
        sb.AppendLine(FormatMenuLine("签到", Status(_config.CheckInEnabled), 16));
        sb.AppendLine(FormatMenuLine("切磋", Status(_config.RobberyEnabled), 16));
        sb.AppendLine(FormatMenuLine("小金库", Status(_config.BankEnabled), 16));
        sb.AppendLine(FormatMenuLine("今日缘分", Status(_config.GroupWifeEnabled), 16));
        sb.AppendLine(FormatMenuLine("今日男神", Status(_config.GroupHandsomeEnabled), 16));
        sb.AppendLine(FormatMenuLine("五子棋", Status(_config.GomokuEnabled), 16));
        sb.AppendLine();

        sb.AppendLine("【实用功能】----------");
        sb.AppendLine(FormatMenuLine("定时消息", Status(_config.TimerSystemEnabled), 16));
        sb.AppendLine(FormatMenuLine("整点报时", Status(_config.HourlyChimeEnabled), 16));
        sb.AppendLine(FormatMenuLine("发言排行榜", Status(_config.MessageStatsEnabled), 16));
        sb.AppendLine(FormatMenuLine("入群答题", Status(_config.JoinQuizEnabled), 16));
        sb.AppendLine(FormatMenuLine("精华消息", Status(_config.EssenceManagerEnabled), 16));
        sb.AppendLine(FormatMenuLine("表情包配文", Status(MemeCaptionToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("入群欢迎", Status(WelcomeToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("入群卡片", Status(JoinCardToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("加群提示", Status(JoinNotifyToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("文生图", Status(AIImageReplyToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("聊天得积分", Status(ChatPointsToggle.IsChecked ?? false), 16));
        sb.AppendLine();

        sb.AppendLine("【AI回复】----------");
        sb.AppendLine(FormatMenuLine("失忆开关", Status(AmnesiaToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("文字回复", Status(AITextReplyToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("语音回复", Status(AIVoiceReplyToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("上下文记忆", Status(_config.AIContextMemoryEnabled), 16));
        sb.AppendLine(FormatMenuLine("图库表情", Status(_config.StickerReplyEnabled), 16));
        sb.AppendLine(FormatMenuLine("问一问", Status(WenYiWenToggle.IsChecked ?? false), 16));
        sb.AppendLine();

        sb.AppendLine("【群管功能】----------");
        sb.AppendLine(FormatMenuLine("图片监控", Status(ImageToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("图片文字监控", Status(ImageTextMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("文字监控", Status(TextToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("词库监控", Status(WordLibraryToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("群二维码监控", Status(QrCodeRecallToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("监控所有二维码", Status(AllQrCodeRecallToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("群卡片监控", Status(GroupCardRecallToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("视频监控", Status(VideoMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("语音监控", Status(VoiceMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发文字监控", Status(ForwardTextMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发图片监控", Status(ForwardImageMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发视频监控", Status(ForwardVideoMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发语音监控", Status(ForwardVoiceMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发图片文字监控", Status(ForwardImageTextMonitorToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发词库监控", Status(ForwardWordLibraryToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发群二维码监控", Status(ForwardQrCodeRecallToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("监控所有转发二维码", Status(ForwardAllQrCodeRecallToggle.IsChecked ?? false), 16));
        sb.AppendLine(FormatMenuLine("转发群卡片监控", Status(ForwardGroupCardRecallToggle.IsChecked ?? false), 16));

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Pads name so that the status starts targetHalfWidth half-width units in. The gap becomes
    /// full-width spaces of two units each, plus one ASCII space when the gap is odd. "签到" is 4
    /// units, so 16 − 4 = 12 gives six full-width spaces. A name of 16 units or more is clamped to
    /// a padding of 1, which gives a single ASCII space.
    /// </summary>
    private static string FormatMenuLine(string name, string status, int targetHalfWidth)
    {
        int nameWidth = GetDisplayWidth(name);

        int padding = targetHalfWidth - nameWidth;
        if (padding < 1) padding = 1;

        int em = padding / 2;
        int space = padding % 2;

        return name + new string('　', em) + new string(' ', space) + "[" + status + "]";
    }

    private static int GetDisplayWidth(string text)
    {
        int width = 0;
        foreach (char c in text)
        {
            // Characters in the CJK ideograph, CJK symbols and punctuation, and
            // halfwidth/fullwidth forms ranges count as two units, and everything else counts as
            // one, per UTF-16 char. "文生图" is 6 units and "AI" is 2.
            if (c >= 0x4E00 && c <= 0x9FFF || c >= 0x3000 && c <= 0x303F || c >= 0xFF00 && c <= 0xFFEF)
                width += 2;
            else
                width++;
        }
        return width;
    }
}
