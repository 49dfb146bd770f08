/*
 * Decides whether an incoming group message breaks the moderation rules and hands any hits to the
 * shared action executor. OnGroupMessageAsync first drops messages that should not be checked:
 * master switch off, sent by the bot, a like trigger, or from an owner or admin. It then runs fast
 * paths that act and return at once: media links in text, group cards and keyword hits. After that
 * it walks the segments, downloading images and voice to temp files and calling the image,
 * OCR-text, text, video, voice, QR and forward checkers. Text and image checks try the selected
 * cloud provider first, then OpenAI if enabled, then the Zhipu client, comparing a 0–100
 * probability against a 0–1 threshold. Flags gathered across segments become one list of (kind,
 * label) actions.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>
/// 群消息监控服务
/// </summary>
public partial class MonitorService : IDisposable
{
    /// <summary>
    /// 通过腾讯COS上传语音并调用AI视听内容评估进行检测
    /// </summary>
    private async Task<(bool violated, string judgeText)> CheckVoiceViolationAsync(string audioPath, string groupId, string userId, string logTag, float threshold)
    {
        // With no audio moderation client the voice counts as not violating, and the caller gets
        // the "未审核" judge text instead of a score.
        if (_audioMod == null)
        {
            AddLog(LogType.Warning, $"{logTag}: 音频审核未配置（AI审核模型设置→语音审核）", groupId, userId);
            return (false, "未审核");
        }
        var (ok, prob, debugText, rawText) = await _audioMod.ModerateAudioFileAsync(audioPath);
        if (ok && prob.HasValue)
        {
            // The provider probability is treated as a 0–1 fraction and turned into a whole
            // percent so it can be compared with the threshold. For example, 0.734 becomes 73,
            // which with threshold 0.7 (70) is a hit.
            var probInt = (int?)Math.Round(prob.Value * 100);
            var hit = ExceedsThreshold(probInt, threshold);
            AddLog(hit ? LogType.Warning : LogType.Info, $"{logTag}: 腾讯云 {FormatScoreText(probInt, threshold)} → {(hit ? "违规" : "安全")}，{debugText}", groupId, userId);
            return (hit, FormatScoreText(probInt, threshold));
        }
        // Reached when the call failed or returned no probability; this is reported as not
        // violating, with the raw provider text logged.
        AddLog(LogType.Warning, $"{logTag}: 腾讯云音频审核失败：{rawText}", groupId, userId);
        return (false, "音频审核失败");
    }

    /// <summary>
    /// 审核结果是否超过用户设置的阈值（概率 >= 阈值）
    /// </summary>
    private static bool ExceedsThreshold(int? probability, float threshold)
    {
        // The threshold is clamped to 0–1 and converted to a whole percent; 0.85 becomes 85. A
        // probability exactly equal to it counts as a hit, and a null probability never does.
        var t = (int)Math.Round(Math.Clamp(threshold, 0f, 1f) * 100);
        return probability.HasValue && probability.Value >= t;
    }

    private static string FormatScoreText(int? probability, float threshold)
    {
        // Uses the same clamping and rounding as ExceedsThreshold, so the logged threshold matches
        // the one actually applied; a null probability is shown as 0%.
        var t = (int)Math.Round(Math.Clamp(threshold, 0f, 1f) * 100);
        return $"违规概率 {probability ?? 0}%（阈值 {t}%）";
    }

    /// <summary>
    /// Returns true only when some provider reports a probability at or above the threshold;
    /// missing configuration, failed calls and blank text all give false. customPrompt reaches only
    /// the Zhipu request.
    /// </summary>
    private async Task<bool> CheckTextViolationAsync(string text, string? customPrompt = null, float? thresholdOverride = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // This resolved threshold is used by the OpenAI and Zhipu paths; the cloud checker
        // receives the raw override and picks its own default.
        var threshold = thresholdOverride ?? _config.TextRecallFactor;
        {
            // 优先使用 API 设置里选中的云审核商
            var cloudResult = await CheckTextViaCloudProviderAsync(text, thresholdOverride);
            // Only a definite bool from the cloud checker ends the decision; any other result
            // falls through to the OpenAI or Zhipu settings.
            if (cloudResult is bool cv) return cv;
        }
        // When OpenAI moderation is switched on it is the only fallback; if its client is missing
        // the method returns false without trying Zhipu.
        if (_config.UseOpenAiModeration)
        {
            if (_openAiMod == null)
            {
                AddLog(LogType.Warning, "OpenAI审核未配置（API Key 为空或需重启生效），文字监控无法工作");
                return false;
            }
            AddLog(LogType.Info, $"OpenAI文字审核请求：model={ResolveOpenAiModel()}");
            var (ok, prob, debugText, rawResponse) = await _openAiMod.ModerateTextWithDetailsAsync(text, ResolveOpenAiModel());
            if (ok && prob.HasValue)
            {
                var hit = ExceedsThreshold(prob, threshold);
                AddLog(hit ? LogType.Warning : LogType.Info, $"OpenAI文字审核：{FormatScoreText(prob, threshold)} → {(hit ? "违规" : "安全")}，{debugText}");
                return hit;
            }
            AddLog(LogType.Warning, $"OpenAI文字审核失败：{rawResponse}");
            return false;
        }
        // The Zhipu client is reached only when OpenAI moderation is switched off.
        if (_zhipuAi != null)
        {
            var model = ResolveModerationModel();
            var usingCustom = !string.IsNullOrWhiteSpace(customPrompt);
            // The logged base URL prefers the moderation-specific setting and falls back to the
            // general AI base URL.
            AddLog(LogType.Info, $"AI文字审核请求：model={model}, BaseUrl={_config.ModerationBaseUrl ?? _config.AIApiBaseUrl}, 自定义提示词={usingCustom}");
            var (ok, prob, debugText, rawResponse) = await _zhipuAi.ModerateTextWithDetailsAsync(text, model, customPrompt);
            if (ok && prob.HasValue)
            {
                var hit = ExceedsThreshold(prob, threshold);
                AddLog(hit ? LogType.Warning : LogType.Info, $"AI文字审核：{FormatScoreText(prob, threshold)} → {(hit ? "违规" : "安全")}，模型输出：{debugText}");
                return hit;
            }
            // A failed Zhipu call falls through to the final false.
            AddLog(LogType.Warning, $"AI文字审核失败：{rawResponse}");
        }
        else
        {
            AddLog(LogType.Warning, "智谱AI未配置，文字监控无法工作（已移除本地模型）");
        }
        return false;
    }

    /// <summary>
    /// The custom model id wins only when its flag is on and the id is non-blank. The result is
    /// used for both text and image requests to the Zhipu client.
    /// </summary>
    private string ResolveModerationModel()
    {
        if (_config.UseCustomModerationModelId && !string.IsNullOrWhiteSpace(_config.CustomModerationModelId))
            return _config.CustomModerationModelId;
        return _config.TextModerationModel;
    }

    /// <summary>
    /// 根据用户在 API 设置里选的 OpenAI 审核模型返回请求用的 model id
    /// 空值回退到内置 preset（omni-moderation-latest）
    /// </summary>
    private string ResolveOpenAiModel()
    {
        // A configured value is trimmed before use; blank or null falls back to the built-in id.
        if (!string.IsNullOrWhiteSpace(_config.OpenAiModerationModel))
            return _config.OpenAiModerationModel.Trim();
        return "omni-moderation-latest";
    }

    /// <summary>
    /// Runs OCR and feeds the text into the ordinary text check with no custom prompt. The
    /// text-checked counter rises only when OCR found some text.
    /// </summary>
    private async Task<bool> CheckImageTextViolationAsync(string imagePath, string groupId, string userId, float? thresholdOverride = null)
    {
        var extracted = await ExtractTextByOcrAsync(imagePath, groupId, userId);
        if (string.IsNullOrWhiteSpace(extracted))
        {
            AddLog(LogType.Info, "图片文字监控：OCR未识别到文字，判定安全", groupId, userId);
            return false;
        }
        // Keeps the log line short and on one line: more than 60 characters are cut to 60 plus an
        // ellipsis, and line breaks are removed or replaced with spaces.
        var preview = extracted.Length > 60 ? extracted[..60] + "…" : extracted;
        AddLog(LogType.Info, $"图片文字监控：OCR识别到 {extracted.Length} 字：{preview.Replace("\r", "").Replace("\n", " ")}", groupId, userId);
        var hit = await CheckTextViolationAsync(extracted, thresholdOverride: thresholdOverride);
        _stats.IncrementTextChecked();
        AddLog(LogType.Info, "图片文字审核判定: " + (hit ? "违规" : "安全"), groupId, userId);
        return hit;
    }

    /// <summary>
    /// Creates the OCR engine lazily and caches it in _ocrEngine. It tries zh-CN first, then the
    /// user-profile languages. If creation throws, the exception is swallowed, null is returned,
    /// and the next call tries again.
    /// </summary>
    private Windows.Media.Ocr.OcrEngine? GetOcrEngine()
    {
        if (_ocrEngine != null) return _ocrEngine;
        try
        {
            _ocrEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(
                             new Windows.Globalization.Language("zh-CN"))
                         ?? Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception)
        {
        }
        return _ocrEngine;
    }

    /// <summary>
    /// 通过 Windows 内置 OCR 引擎提取图片文字。无需网络、无需 API Key。
    /// 返回空字符串表示未识别到任何文字或 OCR 引擎不可用。
    /// </summary>
    private async Task<string> ExtractTextByOcrAsync(string imagePath, string groupId, string userId, bool compactLines = false)
    {
        // Stops before any Windows Runtime API is touched on other platforms; the empty result
        // reads as "no text".
        if (OperatingSystem.IsWindows() == false)
        {
            AddLog(LogType.Warning, "图片文字监控：Windows OCR 仅在 Windows 平台可用", groupId, userId);
            return "";
        }
        
        try
        {
            var engine = GetOcrEngine();
            if (engine == null)
            {
                AddLog(LogType.Warning, "图片文字监控：系统未安装可用的 OCR 语言包（Windows→语言→中文 添加手写/OCR）", groupId, userId);
                return "";
            }
            // The file stream stays open until the try block ends, which covers decoding and
            // recognition.
            using var stream = System.IO.File.OpenRead(imagePath);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            // The decoded image is converted to BGRA8 with premultiplied alpha before it goes to
            // the OCR engine.
            var bitmap = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bitmap);
            var text = result?.Text ?? "";
            // Without compactLines the engine's own combined text is returned unchanged.
            if (!compactLines)
            {
                return text;
            }
            // Compact mode trims each recognised line and joins the lines with newlines, and the
            // final Trim removes the trailing newline. Lines " 加群 " and "123 " become "加群\n123".
            var sb = new System.Text.StringBuilder();
            if (result != null)
            {
                foreach (var line in result.Lines)
                {
                    sb.Append(line.Text.Trim());
                    sb.Append('\n');
                }
            }
            return sb.ToString().Trim();
        }
        catch (Exception ex)
        {
            // Every OCR exception is logged and turned into an empty string, so callers treat it
            // the same as an image with no text.
            AddLog(LogType.Warning, "图片文字监控：OCR 失败：" + ex.Message, groupId, userId);
            return "";
        }
    }

    /// <summary>
    /// Uses the same provider order as the text check, but also returns a judge text that shows
    /// either the score or why no score was produced.
    /// </summary>
    private async Task<(bool violated, string judgeText)> CheckImageViolationAsync(string imagePath, string groupId, string userId, string logTag, float? thresholdOverride = null)
    {
        var threshold = thresholdOverride ?? _config.ImageRecallFactor;
        {
            // 优先使用 API 设置里选中的云审核商
            var cloudResult = await CheckImageViaCloudProviderAsync(imagePath, groupId, userId, logTag, thresholdOverride);
            // A non-null tuple from the cloud checker is final; a null result falls through to the
            // local OpenAI or Zhipu settings.
            if (cloudResult is (bool v, var t)) return (v, t);
        }
        // OpenAI takes priority here too; the Zhipu client is used only when OpenAI moderation is
        // off.
        if (_config.UseOpenAiModeration)
        {
            if (_openAiMod == null)
            {
                AddLog(LogType.Warning, $"{logTag}: OpenAI审核未配置（API Key 为空或需重启生效）", groupId, userId);
                return (false, "未审核");
            }
            var (ok, prob, debugText, rawResponse) = await _openAiMod.ModerateImageWithDetailsAsync(imagePath, ResolveOpenAiModel());
            if (ok && prob.HasValue)
            {
                var hit = ExceedsThreshold(prob, threshold);
                AddLog(hit ? LogType.Warning : LogType.Info, $"{logTag}: OpenAI {FormatScoreText(prob, threshold)} → {(hit ? "违规" : "安全")}，{debugText}", groupId, userId);
                return (hit, FormatScoreText(prob, threshold));
            }
            AddLog(LogType.Warning, $"{logTag}: OpenAI审核失败：{rawResponse}", groupId, userId);
            return (false, "OpenAI审核失败");
        }
        else if (_zhipuAi != null)
        {
            var model = ResolveModerationModel();
            var (ok, prob, debugText, rawResponse) = await _zhipuAi.ModerateImageWithDetailsAsync(imagePath, model);
            if (ok && prob.HasValue)
            {
                var hit = ExceedsThreshold(prob, threshold);
                AddLog(hit ? LogType.Warning : LogType.Info, $"{logTag}: AI {FormatScoreText(prob, threshold)} → {(hit ? "违规" : "安全")}，模型输出：{debugText}", groupId, userId);
                return (hit, FormatScoreText(prob, threshold));
            }
            AddLog(LogType.Warning, $"{logTag}: AI审核失败：{rawResponse}", groupId, userId);
            return (false, "AI审核失败");
        }
        else
        {
            AddLog(LogType.Warning, $"{logTag}: 无法审核，未配置AI审核", groupId, userId);
            return (false, "未审核");
        }
    }

    /// <summary>
    /// When set, messages whose sender id equals this value are skipped; null or empty turns the
    /// check off.
    /// </summary>
    public string? BotUserId { get; set; }

    /// <summary>
    /// Checks run in a fixed order: skip filters, link-media fast path, group card, keyword
    /// library, per-segment checks, fallback raw-text check, and then one combined action. Every
    /// special recall, video hit or forward hit returns at once and discards any flags gathered for
    /// earlier segments.
    /// </summary>
    private async Task OnGroupMessageAsync(GroupMessageEventArgs e)
    {
        if (!_config.MasterSwitch) { AddLog(LogType.Info, "主开关已关闭，跳过检测", e.GroupId, e.UserId, e.RawMessage); return; }
        if (!string.IsNullOrEmpty(BotUserId) && e.UserId == BotUserId)
        {
            AddLog(LogType.Info, "消息来自机器人自身，跳过检测", e.GroupId, e.UserId);
            return;
        }
        if (_config.IsLikeMeTrigger(e.RawMessage))
        {
            AddLog(LogType.Info, "收到赞我触发词消息，跳过监控检测", e.GroupId, e.UserId);
            return;
        }
        // 管理员/群主消息跳过检测
        var role = e.MemberRole;
        // If the event carries no role, the member info is fetched and "member_role" is tried
        // before "role". A null reply leaves the role empty, so the message is checked normally.
        if (string.IsNullOrEmpty(role))
        {
            var info = await _official.GetGroupMemberInfoAsync(e.GroupId, e.UserId);
            role = info?.Value<string>("member_role") ?? info?.Value<string>("role") ?? "";
        }
        if (role == "owner" || role == "admin")
        {
            AddLog(LogType.Info, "消息来自" + role + "，跳过所有检测", e.GroupId, e.UserId);
            return;
        }
        // Only messages that pass the skip filters are counted.
        _stats.IncrementTotalMessages();
        OnStatsUpdated?.Invoke(this, _stats);
        AddLog(LogType.Info, $"收到消息，段数: {e.Segments.Count}, 原文: {e.RawMessage}", e.GroupId, e.UserId);

        bool hasImage = false;
        bool messageHasImageSegment = false;
        bool hasText = false;
        bool imageViolated = false;
        bool textViolated = false;
        bool imageTextViolated = false;
        bool voiceViolated = false;

        // Set shared with the link-media checker for this one message, compared ordinally.
        var linkSeenOnce = new HashSet<string>(StringComparer.Ordinal);

        // Text segments are joined with newlines; if that gives only whitespace, the raw message
        // is scanned instead.
        var allTextJoined = string.Join("\n", e.Segments.Where(s => s.Type == "text").Select(s => s.Data?["text"]?.ToString() ?? ""));
        if (string.IsNullOrWhiteSpace(allTextJoined)) allTextJoined = e.RawMessage;
        var linkMediaViolation = await CheckTextMediaUrlsAsync(allTextJoined, isForward: false, e.GroupId, e.UserId, linkSeenOnce);
        if (linkMediaViolation != null)
        {
            // Maps the label returned by the link checker to an action kind; any label other than
            // the three listed becomes "QrCode".
            var kind = linkMediaViolation switch
            {
                "图片" => "Image",
                "视频" => "Video",
                "二维码" => "AllQrCode",
                _ => "QrCode"
            };
            await ExecuteMonitorActionsAsync(
                e.GroupId,
                e.UserId,
                ResolveMonitorMessageId(e),
                new List<(string, string)> { (kind, linkMediaViolation) },
                e.Time);
            // A link-media hit ends handling, so no segment checks run for this message.
            return;
        }

        // Shared by every forward segment of this message, so the forward checker can see URLs
        // already handled.
        var forwardUrlSeen = new HashSet<string>(StringComparer.Ordinal);

        // 群卡片消息检测（作为文本消息发送，RawMessage 以 [卡片消息] 开头）
        if (_config.GroupCardRecallEnabled &&
            e.RawMessage.StartsWith("[卡片消息] ", StringComparison.Ordinal))
        {
            // Takes the text after the prefix up to the first newline. For "[卡片消息] 群聊邀请\n…" this
            // gives "群聊邀请", which starts with "群" and triggers a recall.
            var cardInfo = e.RawMessage.Substring("[卡片消息] ".Length)
                .Split('\n')[0].Trim();
            if (cardInfo.StartsWith("群", StringComparison.Ordinal))
            {
                AddLog(LogType.Warning, "检测到群卡片消息(" + cardInfo + ")，执行撤回", e.GroupId, e.UserId);
                await HandleSpecialRecallAsync(e, "群卡片");
                return;
            }
        }

        // 词库快速通道：RawMessage 包含任意关键词时跳过 AI 审核直接走 Text 动作
        if (_config.WordLibraryEnabled && !string.IsNullOrWhiteSpace(_config.RecallKeywords))
        {
            // Keywords are separated by spaces and matched as case-insensitive substrings of the
            // raw message, and the first match is reported. With keywords "广告 加群", the message
            // "快来加群" hits "加群".
            var hit = _config.RecallKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(kw => e.RawMessage.Contains(kw, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                AddLog(LogType.Warning, "词库命中(快速通道): [" + hit + "]，跳过AI审核直接执行动作", e.GroupId, e.UserId);
                await ExecuteMonitorActionsAsync(
                    e.GroupId,
                    e.UserId,
                    ResolveMonitorMessageId(e),
                    new List<(string, string)> { ("WordLibrary", "词库") },
                    e.Time);
                return;
            }
        }

        foreach (var seg in e.Segments)
        {
            AddLog(LogType.Info, "消息段类型: " + seg.Type, e.GroupId, e.UserId);

            if (seg.Type == "image")
            {
                // Set even when image monitoring is off, so a message with an image never gets the
                // fallback raw-text check.
                messageHasImageSegment = true;
                if (_config.ImageMonitorEnabled)
                {
                    hasImage = true;
                    // 优先用 url 字段，缺省时用 file 字段
                    var url = seg.Data?["url"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(url))
                        url = seg.Data?["file"]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(url))
                    {
                        // 下载图片到本地临时文件
                        string localPath = url;
                        bool isDownloadedTemp = false;
                        // Only http(s) values are downloaded; any other value is used as a local
                        // path and must already exist.
                        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                var bytes = await SharedHttp.GetByteArrayAsync(url);
                                var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MelreRix");
                                System.IO.Directory.CreateDirectory(tempDir);
                                localPath = System.IO.Path.Combine(tempDir, $"{Guid.NewGuid()}.jpg");
                                await System.IO.File.WriteAllBytesAsync(localPath, bytes);
                                isDownloadedTemp = true;
                            }
                            catch (Exception ex)
                            {
                                AddLog(LogType.Error, "图片下载失败: " + ex.Message, e.GroupId, e.UserId);
                                // A failed download skips everything else for this segment,
                                // including the group-card, QR, video, voice and forward checks
                                // below.
                                continue;
                            }
                        }
                        if (System.IO.File.Exists(localPath))
                        {
                            try
                            {
                                _stats.IncrementImageChecked();
                                var (hit, _) = await CheckImageViolationAsync(localPath, e.GroupId, e.UserId, "图片检测");
                                if (hit)
                                {
                                    imageViolated = true;
                                }
                                // Text inside images is checked only when both image-text and
                                // general text monitoring are on.
                                if (_config.ImageTextMonitorEnabled && _config.TextMonitorEnabled)
                                {
                                    var imageTextHit = await CheckImageTextViolationAsync(localPath, e.GroupId, e.UserId);
                                    if (imageTextHit)
                                    {
                                        imageTextViolated = true;
                                    }
                                }
                            }
                            finally
                            {
                                // Only files this method downloaded are deleted; local paths taken
                                // from the segment are left alone.
                                if (isDownloadedTemp)
                                {
                                    try { System.IO.File.Delete(localPath); } catch { }
                                }
                            }
                        }
                        else
                        {
                            AddLog(LogType.Warning, "图片文件不存在: " + localPath, e.GroupId, e.UserId);
                        }
                    }
                }
            }
            else if (seg.Type == "text")
            {
                if (_config.TextMonitorEnabled)
                {
                    hasText = true;
                    var text = seg.Data?["text"]?.ToString() ?? "";
                    AddLog(LogType.Info, "文字内容: " + text, e.GroupId, e.UserId);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // AI文字审核（词库已在上方的快速通道处理）
                        var hit = await CheckTextViolationAsync(text);
                        // The flag is OR-ed across segments, so the logged verdict is the running
                        // result for the whole message, not just this segment.
                        textViolated = hit || textViolated;
                        _stats.IncrementTextChecked();
                        AddLog(LogType.Info, "AI文字审核判定: " + (textViolated ? "违规" : "安全"), e.GroupId, e.UserId);
                    }
                }
            }
            // 群卡片消息检测
            if (_config.GroupCardRecallEnabled && IsGroupCardSegment(seg))
            {
                AddLog(LogType.Warning, "检测到群卡片消息，执行撤回", e.GroupId, e.UserId);
                await HandleSpecialRecallAsync(e, "群卡片");
                return;
            }

            // 群推广二维码检测（图片段）
            if (_config.QrCodeRecallEnabled && seg.Type == "image")
            {
                // The QR detectors receive the segment, not the downloaded image, which the
                // finally block has already deleted.
                var qrHit = await TryDetectGroupQrCodeAsync(seg, e.GroupId, e.UserId);
                if (qrHit != null)
                {
                    AddLog(LogType.Warning, "图片中检测到群推广二维码: " + qrHit, e.GroupId, e.UserId);
                    await HandleSpecialRecallAsync(e, "群推广二维码");
                    return;
                }
            }

            // 二维码检测（图片段）
            if (_config.AllQrCodeRecallEnabled && seg.Type == "image")
            {
                // Reached only if the group-promotion QR check is off or found nothing.
                var qrHit = await TryDetectAnyQrCodeAsync(seg, e.GroupId, e.UserId);
                if (qrHit != null)
                {
                    AddLog(LogType.Warning, "图片中检测到二维码: " + qrHit, e.GroupId, e.UserId);
                    await HandleSpecialRecallAsync(e, "二维码");
                    return;
                }
            }

            // 视频检测段（独立开关）
            if (seg.Type == "video")
            {
                // The video is downloaded whenever any of the three switches needs it, even if
                // video content monitoring itself is off.
                if (_config.VideoMonitorEnabled || _config.AllQrCodeRecallEnabled || _config.QrCodeRecallEnabled)
                {
                    // 一次下载，多个检测任务复用
                    var videoDownload = await DownloadVideoToLocalAsync(seg, e.GroupId, e.UserId);
                    if (videoDownload.HasValue)
                    {
                        // Both checks run at the same time on the same download; a disabled check
                        // is replaced by an already-finished task.
                        var nsfwTask = _config.VideoMonitorEnabled
                            ? CheckVideoFramesAsync(seg, e.GroupId, e.UserId, _config.VideoRecallFactor, "Video", videoDownload)
                            : Task.FromResult(false);
                        var allQr = _config.AllQrCodeRecallEnabled;
                        // Whole-QR mode takes priority for the action label, and the detector gets
                        // !allQr as its flag.
                        var qrActionLabel = allQr ? "AllQrCodeVideo" : "QrCodeVideo";
                        var qrTask = allQr || _config.QrCodeRecallEnabled
                            ? CheckVideoQrCodeAsync(seg, e.GroupId, e.UserId, qrActionLabel, !allQr, videoDownload)
                            : Task.FromResult<string?>(null);
                        // Both tasks must finish before the shared temp file is deleted below.
                        await Task.WhenAll(nsfwTask, qrTask);
                        var nsfwHit = nsfwTask.Result;
                        var qrHit = qrTask.Result;

                        // 清理临时文件
                        if (videoDownload.Value.isTempFile) try { File.Delete(videoDownload.Value.localPath); } catch { }

                        var videoActions = new List<(string, string)>();
                        if (nsfwHit)
                        {
                            videoActions.Add(("Video", "违规视频"));
                            AddLog(LogType.Warning, "视频中检测到违规内容", e.GroupId, e.UserId);
                        }
                        if (qrHit != null)
                        {
                            videoActions.Add((allQr ? "AllQrCode" : "QrCode", allQr ? "二维码" : "群推广二维码"));
                        }
                        if (videoActions.Count > 0)
                        {
                            await ExecuteMonitorActionsAsync(
                                e.GroupId,
                                e.UserId,
                                ResolveMonitorMessageId(e),
                                videoActions,
                                e.Time);
                            // A video hit acts alone and returns; it is not combined with flags
                            // from other segments.
                            return;
                        }
                    }
                }
            }

            // 语音检测
            if (_config.VoiceMonitorEnabled && seg.Type == "voice")
            {
                // Tries wav_url, then url, then file. ?? moves on only when a field is missing
                // (null), so an empty wav_url ends the chain and is rejected by the check below.
                var url = seg.Data?["wav_url"]?.ToString()
                    ?? seg.Data?["url"]?.ToString()
                    ?? seg.Data?["file"]?.ToString()
                    ?? "";
                // Voice that is only a local file or a non-http value is not checked.
                if (!string.IsNullOrEmpty(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    string localPath = "";
                    bool isDownloadedTemp = false;
                    try
                    {
                        var bytes = await SharedHttp.GetByteArrayAsync(url);
                        var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix", "voices");
                        Directory.CreateDirectory(tempDir);
                        localPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}.bin");
                        await File.WriteAllBytesAsync(localPath, bytes);
                        isDownloadedTemp = true;
                        // The try block covers both the download and the moderation call, so an
                        // exception from either is logged as a download failure and leaves the
                        // flag unset.
                        var (hit, _) = await CheckVoiceViolationAsync(localPath, e.GroupId, e.UserId, "语音检测", _config.VoiceRecallFactor);
                        if (hit)
                        {
                            voiceViolated = true;
                            AddLog(LogType.Warning, "语音中检测到违规内容", e.GroupId, e.UserId);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddLog(LogType.Error, "语音下载失败: " + ex.Message, e.GroupId, e.UserId);
                    }
                    finally
                    {
                        if (isDownloadedTemp)
                        {
                            try { File.Delete(localPath); } catch { }
                        }
                    }
                }
            }

            // 转发消息检测（检测消息内所有内容）
            if (seg.Type == "forward")
            {
                // The forward checker gets the forwarded text and the shared URL set; a hit goes
                // to its own handler and ends processing.
                var forwardVioType = await CheckForwardContentAsync(seg, e.ForwardText, e.GroupId, e.UserId, forwardUrlSeen);
                if (forwardVioType != null)
                {
                    AddLog(LogType.Warning, "转发消息中检测到" + forwardVioType + "内容，执行处理", e.GroupId, e.UserId);
                    await HandleForwardViolationAsync(e, forwardVioType);
                    return;
                }
            }
        }

        // 未识别到图片段和文字段时：兜底对原文做文字审核
        if (!messageHasImageSegment && !hasImage && !hasText && e.RawMessage.Length > 0
            && _config.TextMonitorEnabled)
        {
            hasText = true;
            var hit = await CheckTextViolationAsync(e.RawMessage);
            textViolated = hit || textViolated;
            _stats.IncrementTextChecked();
            AddLog(LogType.Info, "AI原文审核判定: " + (textViolated ? "违规" : "安全"), e.GroupId, e.UserId);
        }

        // 统计已经在遍历中累积，直接更新
        OnStatsUpdated?.Invoke(this, _stats);

        // 处置
        var actions = new List<(string, string)>();
        // Each flag adds one (kind, label) pair, in the order image, image text, text, voice, and
        // all of them are passed in one call.
        if (imageViolated)    actions.Add(("Image", "图片"));
        if (imageTextViolated) actions.Add(("ImageText", "图片文字"));
        if (textViolated)     actions.Add(("Text", "文字"));
        if (voiceViolated)    actions.Add(("Voice", "语音"));

        if (actions.Count > 0)
        {
            await ExecuteMonitorActionsAsync(
                e.GroupId,
                e.UserId,
                ResolveMonitorMessageId(e),
                actions,
                e.Time);
        }
        else
        {
            AddLog(LogType.Info, "未检测到违规", e.GroupId, e.UserId);
        }
    }

    /// <summary>
    /// The official message id is used when present; otherwise the numeric MessageId is turned into
    /// a string.
    /// </summary>
    private static string ResolveMonitorMessageId(GroupMessageEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.OfficialMessageId))
            return e.OfficialMessageId;
        return e.MessageId.ToString();
    }
}
