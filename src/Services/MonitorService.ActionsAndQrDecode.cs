/*
 * Carries out the configured responses to detected chat violations and decodes QR codes from
 * images. ExecuteMonitorActionsAsync reads per-key action flags and texts from _config, recalls
 * the message, sends reminders, and counts violations per group and user in _userViolations to
 * decide muting. It then kicks and sends one combined notice through SendMonitorNoticeAsync, which
 * falls back from a reply to a plain message and then to a delayed retry. QR decoding tries up to
 * four detector stages in turn and stops at the first non-blank text: a cached CNN detector shared
 * under _cnnLock, OpenCV's standard detector, ZXing, and preprocessed candidates.
 * MapSpecialViolation and MapForwardViolation turn violation type names into key and label pairs
 * of the shape that hits holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using MelreRix.Models;
using ZXing;
using ZXing.Common;

namespace MelreRix.Services
{
    public partial class MonitorService : IDisposable
    {
        /// <summary>
        /// Takes every hit of one message at once so flags are merged: any hit enabling recall,
        /// mute or kick turns that action on once, while reminder and action texts collect one line
        /// per hit. Actions run in a fixed order: recall, reminder, mute, kick, combined notice.
        /// Action texts are only sent for actions that succeeded. A receivedUnix of zero or less
        /// leaves the elapsed-time note out of the logs.
        /// </summary>
        private async Task ExecuteMonitorActionsAsync(string groupId, string userId, string? messageId, List<(string Key, string Label)> hits, long receivedUnix = 0)
        {
            // An empty hit list does nothing, not even raising OnStatsUpdated.
            if (hits.Count == 0) return;

            // A blank message ID or "0" means there is nothing to reply to, so notices are sent as
            // plain group messages.
            string? replyMsgId = string.IsNullOrWhiteSpace(messageId) || messageId == "0" ? null : messageId;

            bool wantRecall = false;
            bool wantMute = false;
            bool wantKick = false;
            var remindLines = new List<string>();
            var noticeLines = new List<string>();
            var recallTexts = new List<string>();
            var muteTexts = new List<string>();
            var kickTexts = new List<string>();

            foreach (var (key, label) in hits)
            {
                // Flags are read per hit key and OR-ed together. For example, with two hits where
                // only the second enables Mute, wantMute still ends up true.
                bool remindOn = _config.GetMonitorAction(key, "Remind");
                bool recallOn = _config.GetMonitorAction(key, "Recall");
                bool muteOn = _config.GetMonitorAction(key, "Mute");
                bool kickOn = _config.GetMonitorAction(key, "Kick");
                AddLog(LogType.Info, $"动作配置[{label}]: 提醒={remindOn} 撤回={recallOn} 禁言={muteOn} 踢出={kickOn}", groupId, userId);

                if (remindOn)
                {
                    string t = _config.GetMonitorText(key, "Remind");
                    if (!string.IsNullOrWhiteSpace(t))
                        remindLines.Add("[CQ:at,qq=" + userId + "] " + t);
                }
                if (recallOn) wantRecall = true;
                if (muteOn) wantMute = true;
                if (kickOn) wantKick = true;

                // The flag is re-read here, so a text is queued only when its action is on and its
                // configured text is non-blank. Texts are held back and only added to the notice
                // once their action succeeds.
                foreach (string act in new[] { "Recall", "Mute", "Kick" })
                {
                    if (!_config.GetMonitorAction(key, act)) continue;
                    string t = _config.GetMonitorText(key, act);
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    if (act == "Recall") recallTexts.Add("[CQ:at,qq=" + userId + "] " + t);
                    else if (act == "Mute") muteTexts.Add("[CQ:at,qq=" + userId + "] " + t);
                    else kickTexts.Add("[CQ:at,qq=" + userId + "] " + t);
                }
            }

            string elapsedDesc = "";

            // Recall needs a real message ID. Without one the recall is only logged as not done,
            // no recall texts are queued, and the remaining actions still run.
            if (wantRecall && (string.IsNullOrWhiteSpace(messageId) || messageId == "0"))
            {
                AddLog(LogType.Error, "撤回未执行: 该违规类型无对应消息ID", groupId, userId);
            }
            else if (wantRecall)
            {
                // Waits a random 100 to 299 ms before recalling, because the upper bound of
                // Random.Next is exclusive.
                await Task.Delay(Random.Shared.Next(100, 300));
                // Whole seconds since receipt. For example, received at 1000 and now 1003 gives 3.
                elapsedDesc = receivedUnix > 0 ? $"，距收到消息{(int)(DateTimeOffset.Now.ToUnixTimeSeconds() - receivedUnix)}秒" : "";
                AddLog(LogType.Info, $"正在撤回消息: msgId={messageId}{elapsedDesc}", groupId, userId);
                string err;
                bool ok;
                // An exception from the recall call becomes a failed result, so the reminder, mute
                // and kick steps still run.
                try { (ok, err) = await _official.RecallGroupMessageAsync(groupId, messageId!); }
                catch (Exception ex) { err = "撤回接口异常: " + ex.Message; ok = false; }
                if (ok)
                {
                    _stats.IncrementRecalledCount();
                    AddLog(LogType.Recall, "消息已撤回", groupId, userId);
                    // 撤回成功后不再单独发「请勿发送违规消息」，避免机器人刷屏；
                    // 该文案附加到最后统一发的提示里。
                    noticeLines.AddRange(recallTexts);
                }
                else
                {
                    // The same reason text is logged and substituted into the placeholder of the
                    // configured failure text. A blank failure text sends nothing.
                    AddLog(LogType.Warning, $"撤回失败: {err}（{DescribeRecallFailure(err)}）{elapsedDesc}", groupId, userId);
                    string failText = _config.MonitorRecallFailureText;
                    if (!string.IsNullOrWhiteSpace(failText))
                        noticeLines.Add("[CQ:at,qq=" + userId + "] " + failText.Replace("{原因}", DescribeRecallFailure(err)));
                }
            }

            // —— 1) 提醒：单独成句，一定先于后续文本发出 ——
            if (remindLines.Count > 0)
            {
                // Reminders go out as their own message before any mute or kick, replying to the
                // original message when an ID exists. Only a successful send raises the warning
                // count.
                var (ok, err) = await SendMonitorNoticeAsync(groupId, userId, replyMsgId, remindLines);
                if (ok) { _stats.IncrementWarningCount(); AddLog(LogType.Warning, "提醒已发送", groupId, userId); }
                else AddLog(LogType.Error, "发送提醒失败: " + err, groupId, userId);
            }

            // A threshold of zero or less disables muting entirely, including the counting.
            if (wantMute && _config.MuteThreshold > 0)
            {
                string violKey = groupId + ":" + userId;
                // Counts once per processed message with mute enabled, not once per hit.
                // AddOrUpdate starts at 1 and increments atomically. For example, with a threshold
                // of 3, the third such message triggers the mute.
                int count = _userViolations.AddOrUpdate(violKey, 1, (_, v) => v + 1);
                AddLog(LogType.Info, $"违规计数: {count}/{_config.MuteThreshold}", groupId, userId);

                // The count is cleared only when the mute succeeds. A failed or skipped mute
                // leaves it at or above the threshold, so the next violation tries again.
                if (count >= _config.MuteThreshold)
                {
                    if (_config.MuteDurationMinutes <= 0)
                    {
                        AddLog(LogType.Error, "禁言未执行: 禁言时长配置无效（应为正数分钟），请在「禁言参数」⚙ 中修正后重试", groupId, userId);
                    }
                    else
                    {
                        // Waits 1.5 to 3 seconds before muting. The duration goes from minutes to
                        // seconds, so 10 minutes becomes 600.
                        await Task.Delay(Random.Shared.Next(1500, 3000));
                        var (ok, err) = await _official.SetGroupBanAsync(groupId, userId, _config.MuteDurationMinutes * 60);
                        if (ok)
                        {
                            _stats.IncrementMuteCount();
                            _userViolations.TryRemove(violKey, out _); // 禁言后计数清零
                            AddLog(LogType.Mute, $"已禁言 {_config.MuteDurationMinutes} 分钟", groupId, userId);
                            noticeLines.AddRange(muteTexts);
                        }
                        else AddLog(LogType.Error, "禁言失败: " + err, groupId, userId);
                    }
                }
            }

            // Kick has no threshold. It runs whenever any hit enables it, after the mute step.
            if (wantKick)
            {
                AddLog(LogType.Warning, "正在踢出违规成员", groupId, userId);
                var (ok, err) = await _official.KickGroupMemberAsync(groupId, userId);
                if (ok)
                {
                    AddLog(LogType.Mute, "已踢出群聊", groupId, userId);
                    noticeLines.AddRange(kickTexts);
                }
                else AddLog(LogType.Error, "踢出失败: " + err, groupId, userId);
            }

            // —— 2) 撤回/禁言/踢出后的附加文本：合并为一条在最后发送 ——
            if (noticeLines.Count > 0)
            {
                // Texts from a successful recall, mute and kick, plus any recall-failure text, are
                // sent together as the last message.
                var (ok, err) = await SendMonitorNoticeAsync(groupId, userId, replyMsgId, noticeLines);
                if (ok) AddLog(LogType.Info, "动作提示已发送", groupId, userId);
                else AddLog(LogType.Error, "动作提示发送失败: " + err, groupId, userId);
            }

            // Raised after every call with at least one hit, whatever the actions achieved.
            OnStatsUpdated?.Invoke(this, _stats);
        }

        /// <summary>发送一条合并的监控提示。附带被动回复（带 msg_id）经常失败，
        /// 因此先尝试被动回复；失败则不带 msg_id 用主动消息重试；再失败则延迟 3 秒再试一次。
        /// 多行合成一条避免连发触发风控。</summary>
        private async Task<(bool ok, string? err)> SendMonitorNoticeAsync(string groupId, string userId, string? replyMsgId, List<string> lines)
        {
            // Lines are joined with newlines into a single message. With a reply ID there are up
            // to three sends; without one there are two, the second after 3 seconds. The last
            // attempt's own result is returned as is.
            string content = string.Join("\n", lines);
            var (ok, err) = await _sender.SendAsync(new SendContext { MsgId = replyMsgId, GroupId = groupId }, content);
            if (ok) return (true, "");
            if (replyMsgId != null)
            {
                AddLog(LogType.Warning, "被动回复发送失败（" + err + "），降级为主动消息重发", groupId, userId);
                (ok, err) = await _sender.SendAsync(new SendContext { MsgId = null, GroupId = groupId }, content);
                if (ok) return (true, "");
            }
            await Task.Delay(3000);
            return await _sender.SendAsync(new SendContext { MsgId = null, GroupId = groupId }, content);
        }

        /// <summary>
        /// Turns raw recall error text into a readable reason. Blank input gives the unknown
        /// reason, and a match on any listed code or permission phrase gives the permission reason.
        /// Anything else gives the generic time-limit-or-permission reason. Only the English phrase
        /// is matched case-insensitively; the other checks are plain substring matches.
        /// </summary>
        private static string DescribeRecallFailure(string err)
        {
            if (string.IsNullOrWhiteSpace(err)) return "未知原因";
            if (err.Contains("40062003") || err.Contains("无操作权限") || err.Contains("306004") || err.Contains("no permission", StringComparison.OrdinalIgnoreCase))
                return "机器人无该群撤回权限（正式群需将机器人设为群管理员或授权群管能力；沙箱测试群不校验）";
            return "消息可能已超2分钟撤回时限或机器人无撤回权限";
        }

        /// <summary>
        /// Unknown names fall back to the ForwardText key while keeping the name itself as the
        /// label.
        /// </summary>
        private static (string, string) MapSpecialViolation(string violationType) => violationType switch
        {
            "群卡片" => ("GroupCard", "群卡片"),
            "群推广二维码" => ("QrCode", "群推广二维码"),
            "二维码" => ("AllQrCode", "二维码"),
            "违规视频" => ("Video", "违规视频"),
            _ => ("ForwardText", violationType)
        };

        /// <summary>
        /// Same fallback as MapSpecialViolation: unmatched names map to ForwardText with the
        /// original name as label.
        /// </summary>
        private static (string, string) MapForwardViolation(string violationType) => violationType switch
        {
            "文字" => ("ForwardText", "文字"),
            "图片" => ("ForwardImage", "图片"),
            "视频" => ("ForwardVideo", "视频"),
            "语音" => ("ForwardVoice", "语音"),
            "图片文字" => ("ForwardImageText", "图片文字"),
            "词库" => ("ForwardWordLibrary", "词库"),
            "群推广二维码" => ("ForwardQrCode", "群推广二维码"),
            "二维码" => ("ForwardAllQrCode", "二维码"),
            "群卡片" => ("ForwardGroupCard", "群卡片"),
            _ => ("ForwardText", violationType)
        };

        /// <summary>
        /// Substring heuristic. A json segment counts as a group card if its data mentions
        /// group_code, group_id, the character 群 or com.tencent.group. A text segment counts only
        /// if it embeds a CQ json code with one of those markers other than 群. Every other segment
        /// type returns false.
        /// </summary>
        private bool IsGroupCardSegment(MessageSegment seg)
        {
            // 检查 json 类型的段落
            if (seg.Type == "json" && seg.Data != null)
            {
                // Matches against the serialised Data, so keys and values are both searched.
                string? jsonStr = seg.Data.ToString();
                if (jsonStr?.Contains("group_code") == true || 
                    jsonStr?.Contains("group_id") == true ||
                    jsonStr?.Contains("群") == true ||
                    jsonStr?.Contains("com.tencent.group") == true)
                {
                    return true;
                }
            }
            
            // 检查文本中的 CQ json 码
            if (seg.Type == "text")
            {
                // With null Data or no text entry, text is null and the checks below fail, giving
                // false.
                string? text = seg.Data?["text"]?.ToString();
                if (text?.Contains("[CQ:json,") == true)
                {
                    if (text?.Contains("group_code") == true || 
                        text?.Contains("group_id") == true ||
                        text?.Contains("com.tencent.group") == true)
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>检测群推广二维码（需要文本中含群推广关键词）</summary>
        private async Task<string?> TryDetectGroupQrCodeAsync(MessageSegment seg, string groupId, string userId)
            => await TryDetectQrCodeAsync(seg, groupId, userId, requireGroupPromotion: true);

        /// <summary>检测所有二维码（不需要群推广关键词）</summary>
        private async Task<string?> TryDetectAnyQrCodeAsync(MessageSegment seg, string groupId, string userId)
            => await TryDetectQrCodeAsync(seg, groupId, userId, requireGroupPromotion: false);

        /// <summary>带超时的二维码解码</summary>
        private async Task<string?> DecodeQrCodeWithTimeoutAsync(string imagePath, string groupId, string userId)
        {
            // 设置超时：8秒，防止单图解码过久阻塞整批处理
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try
            {
                // WaitAsync ends the wait at the 8 second deadline and throws
                // OperationCanceledException. The decode task itself is not interrupted and keeps
                // running until it finishes.
                var result = await Task.Run(() => DecodeQrCodeInternal(imagePath), cts.Token).WaitAsync(cts.Token);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    // Logs at most the first 100 characters of the decoded text.
                    AddLog(LogType.Info, $"二维码识别成功: {result.Substring(0, Math.Min(100, result.Length))}", groupId, userId);
                    return result;
                }
                AddLog(LogType.Info, "未识别到任何二维码", groupId, userId);
                return null;
            }
            catch (OperationCanceledException)
            {
                // A timeout is reported the same way as no QR code: null.
                AddLog(LogType.Warning, "二维码检测超时(>8秒)，已跳过", groupId, userId);
                return null;
            }
            catch (Exception ex)
            {
                AddLog(LogType.Warning, "二维码检测异常: " + ex.Message, groupId, userId);
                return null;
            }
        }

        /// <summary>
        /// Returns null for an unreadable or empty image. Otherwise it returns the first non-blank
        /// result, and a later stage runs only when every earlier one returned blank.
        /// </summary>
        private string? DecodeQrCodeInternal(string imagePath)
        {
            // Loads a 3-channel BGR image, which the BGR2GRAY conversions in the later stages
            // expect.
            using var mat = Cv2.ImRead(imagePath, ImreadModes.Color);
            if (mat.Empty()) return null;

            // ---- 路径一：WeChat QR 神经网络模型（最精确，对小/糊/倾斜二维码效果最好）----
            // 模型文件（4个 .caffemodel/.prototxt）放在 qrmodels/ 目录下即自动启用。
            string? cnnResult = DetectWithWeChatCnn(mat);
            if (!string.IsNullOrWhiteSpace(cnnResult)) return cnnResult;

            // ---- 路径二：标准 QRCodeDetector（带后处理+多候选图）----
            string? stdResult = DetectWithStandard(mat);
            if (!string.IsNullOrWhiteSpace(stdResult)) return stdResult;

            // ---- 路径三：ZXing.Net 兜底 ----
            string? zxResult = DetectWithZxing(mat);
            if (!string.IsNullOrWhiteSpace(zxResult)) return zxResult;

            // ---- 路径四：预处理候选图（最耗时，仅当前三种都失败时运行）----
            string? preResult = DetectWithPreprocessing(mat);
            if (!string.IsNullOrWhiteSpace(preResult)) return preResult;

            return null;
        }

        /// <summary>获取模型文件夹路径并尝试加载 CNN 检测器（缓存，首次加载后复用）。
        /// 模型文件不全或加载失败时返回 null。</summary>
        private static WeChatQRCode? GetOrCreateCnnDetector()
        {
            // All four model files must exist. If any is missing, the method returns null and
            // checks the disk again on the next call.
            string modelDir = QrModelDirectory;
            string detectProto = Path.Combine(modelDir, "detect.prototxt");
            string detectWeights = Path.Combine(modelDir, "detect.caffemodel");
            string superProto = Path.Combine(modelDir, "sr.prototxt");
            string superWeights = Path.Combine(modelDir, "sr.caffemodel");

            if (File.Exists(detectProto) && File.Exists(detectWeights) &&
                File.Exists(superProto) && File.Exists(superWeights))
            {
                // Re-checks the cache inside the lock so only one thread constructs the detector.
                // A failed construction leaves _cnnDetector null, so a later call tries loading
                // again.
                lock (_cnnLock)
                {
                    if (_cnnDetector != null) return _cnnDetector;
                    try
                    {
                        _cnnDetector = new WeChatQRCode(detectProto, detectWeights, superProto, superWeights);
                        return _cnnDetector;
                    }
                    catch (Exception) { }
                }
            }

            return null;
        }

        private static string? DetectWithWeChatCnn(Mat bgr)
        {
            var det = GetOrCreateCnnDetector();
            if (det == null) return null;
            try
            {
                // The shared detector is only used under this lock, so CNN decodes are serialised
                // across threads.
                lock (_cnnLock)
                {
                    string[] results = det.DetectAndDecode(bgr, out _);
                    if (results.Length > 0 && !string.IsNullOrWhiteSpace(results[0]))
                        return results[0];

                    // 大图先降采样到 800 和 1200 再试一次
                    int[] targets = { 800, 1200 };
                    // Tries 800 first, then 1200, and only for sizes smaller than the image. For
                    // example, a 1000×900 image is tried at 800 but not at 1200. A null result
                    // from ResizeMat skips that size.
                    foreach (var target in targets)
                    {
                        if (bgr.Width > target || bgr.Height > target)
                        {
                            using var resized = ResizeMat(bgr, target, target);
                            if (resized is null) continue;
                            var resizedResults = det.DetectAndDecode(resized, out _);
                            if (resizedResults.Length > 0 && !string.IsNullOrWhiteSpace(resizedResults[0])) return resizedResults[0];
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static string? DetectWithStandard(Mat bgr)
        {
            using var detector = new QRCodeDetector();
            // Tries the colour image, grayscale, Otsu binarisation, adaptive threshold and
            // inverted grayscale in that order, returning the first non-blank text.
            string result = detector.DetectAndDecode(bgr, out _);
            if (!string.IsNullOrWhiteSpace(result)) return result;

            // 直接识别失败，做标准后处理在原图上再试（灰度 + 二值化）
            using var gray = new Mat();
            Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
            result = detector.DetectAndDecode(gray, out _);
            if (!string.IsNullOrWhiteSpace(result)) return result;

            using var bin = new Mat();
            // With the Otsu flag, the threshold argument of 0 is ignored and the level is computed
            // from the histogram.
            Cv2.Threshold(gray, bin, 0, 255, ThresholdTypes.Otsu);
            result = detector.DetectAndDecode(bin, out _);
            if (!string.IsNullOrWhiteSpace(result)) return result;

            using var adaptive = new Mat();
            // Thresholds each pixel against a Gaussian-weighted mean of its 11×11 neighbourhood
            // minus 2, which copes with uneven lighting.
            Cv2.AdaptiveThreshold(gray, adaptive, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, 11, 2);
            result = detector.DetectAndDecode(adaptive, out _);
            if (!string.IsNullOrWhiteSpace(result)) return result;

            // 反色
            using var inverted = new Mat();
            // Inverting suits light codes on a dark background.
            Cv2.BitwiseNot(gray, inverted);
            result = detector.DetectAndDecode(inverted, out _);
            if (!string.IsNullOrWhiteSpace(result)) return result;

            return null;
        }

        /// <summary>
        /// Runs ZXing on colour, grayscale and Otsu images. Each DecodeWithZxingReader call also
        /// tries the inverted image, so this stage makes up to six decode attempts. Any exception
        /// ends the stage with null.
        /// </summary>
        private static string? DetectWithZxing(Mat bgr)
        {
            try
            {
                // 直接在 Mat 上喂 ZXing，跳过 PNG 编解码
                string? result = DecodeWithZxingReader(bgr);
                if (!string.IsNullOrWhiteSpace(result)) return result;

                // 灰度图
                using var gray = new Mat();
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                result = DecodeWithZxingReader(gray);
                if (!string.IsNullOrWhiteSpace(result)) return result;

                // 二值化
                using var bin = new Mat();
                Cv2.Threshold(gray, bin, 0, 255, ThresholdTypes.Otsu);
                result = DecodeWithZxingReader(bin);
                if (!string.IsNullOrWhiteSpace(result)) return result;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Every candidate goes through the standard detector first, and only then through ZXing,
        /// so the slower pass runs only if the first finds nothing.
        /// </summary>
        private static string? DetectWithPreprocessing(Mat src)
        {
            // 只创建一次 QRCodeDetector，并在发现结果后立即退出
            var candidates = GenerateQrCandidates(src);
            try
            {
                using var detector = new QRCodeDetector();

                // 先试 standard QRCodeDetector
                foreach (var c in candidates)
                {
                    string r = detector.DetectAndDecode(c, out _);
                    if (!string.IsNullOrWhiteSpace(r)) return r;
                }
                // 再试 ZXing（Mat 直喂，跳过 PNG 编解码）
                foreach (var c in candidates)
                {
                    try { string? r = DecodeWithZxingReader(c); if (!string.IsNullOrWhiteSpace(r)) return r; }
                    catch { }
                }
            }
            finally
            {
                // Disposes every candidate even when a loop returned early.
                foreach (var c in candidates) c.Dispose();
            }
            return null;
        }

        /// <summary>直接用 ZXing 解码 Mat，跳过 PNG 编解码。</summary>
        private static string? DecodeWithZxingReader(Mat mat)
        {
            // An exception in the first attempt returns null without trying the inverted one.
            try
            {
                // Builds a fresh reader and hints on every call. TRY_HARDER trades speed for more
                // thorough searching.
                var reader = new ZXing.QrCode.QRCodeReader();
                var hints = new Dictionary<DecodeHintType, object>
                {
                    [DecodeHintType.TRY_HARDER] = true
                };
                var source = new MatLuminanceSource(mat, false);
                // HybridBinarizer thresholds locally per block, which helps with gradients and
                // shadows across the code.
                var binaryBitmap = new BinaryBitmap(new HybridBinarizer(source));
                var result = reader.decode(binaryBitmap, hints);
                if (result != null && !string.IsNullOrWhiteSpace(result.Text))
                    return result.Text;

                // 反色再试（对黑底白码 / 反色二维码）
                var invSource = new MatLuminanceSource(mat, true);
                var invBitmap = new BinaryBitmap(new HybridBinarizer(invSource));
                result = reader.decode(invBitmap, hints);
                if (result != null && !string.IsNullOrWhiteSpace(result.Text))
                    return result.Text;
            }
            catch { }
            return null;
        }
    }
}
