/*
 * Wires group monitoring to the official gateway: the constructor builds the moderation services
 * from settings and subscribes to gateway messages, which are filtered to monitored groups,
 * converted into GroupMessageEventArgs and passed to OnGroupMessageAsync. ReloadModerationServices
 * can swap the services at any time, so provider helpers copy a service field to a local before
 * awaiting on it. The other helpers download media from message URLs and QQ video links into
 * temporary files, moderate text, images and video frames through the selected provider, and check
 * for QR models. Stats, logs and violation counts are instance state shared by all checks; the QR
 * detector and the model-notice flag are static and shared by every instance.
 */
using System.Collections.Concurrent;
using System.Net;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>
/// 群消息监控服务：构造、字段、事件、审核服务装配，以及各检测分部共用的下载/二维码/限流辅助方法
/// </summary>
public partial class MonitorService : IDisposable
{
    private readonly AppConfig _config;
    private readonly QQOfficialService _official;
    private readonly SendOrchestrator _sender;
    /// <summary>
    /// Updated by the check helpers; changes are reported through OnStatsUpdated.
    /// </summary>
    private MonitorStats _stats = new();
    private readonly List<MonitorLog> _logs = new();
    /// <summary>
    /// Concurrent because messages are handled in overlapping async calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _userViolations = new();
    /// <summary>
    /// Checked at the message entry point, so events arriving after disposal are ignored.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// At most one of the three text/image services is non-null at a time, chosen by the provider
    /// in ReloadModerationServices.
    /// </summary>
    private OpenAiModerationService? _openAiMod;
    private ZhipuAIService? _zhipuAi;
    /// <summary>API 设置里选中「腾讯云内容安全」时的文字/图片审核服务</summary>
    private TencentCmsModerationService? _cloudMod;
    /// <summary>语音审核（腾讯云短音频），与文字/图片审核商的选择无关</summary>
    private TencentCmsModerationService? _audioMod;
    private Windows.Media.Ocr.OcrEngine? _ocrEngine;
    /// <summary>
    /// Static, so one loaded detector serves every instance.
    /// </summary>
    private static WeChatQRCode? _cnnDetector;
    /// <summary>
    /// Used as a flag through Volatile/Interlocked: 0 until the missing-model notice is logged,
    /// then 1.
    /// </summary>
    private static int _qrModelNoticeLogged;

    /// <summary>新增一条监控日志时触发</summary>
    public event EventHandler<MonitorLog>? OnLogAdded;

    /// <summary>统计数据变化时触发</summary>
    public event EventHandler<MonitorStats>? OnStatsUpdated;

    /// <summary>微信二维码 CNN 模型目录（%AppData%\MelreRix\qrmodels），放入 4 个模型文件即启用</summary>
    public static string QrModelDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix", "qrmodels");

    /// <summary>
    /// Services are built before the event subscription, so the first message already sees them.
    /// </summary>
    public MonitorService(AppConfig config, QQOfficialService official, SendOrchestrator sender)
    {
        _config = config;
        _official = official;
        _sender = sender;
        ReloadModerationServices();
        // OnGroupMessageAsync is private, so MainWindow's group dispatcher cannot call it: the
        // service joins the message flow itself through the official gateway's OnMessage event.
        _official.OnMessage += OnOfficialMessage;
    }

    /// <summary>
    /// 按当前设置重建审核服务（AI审核模型设置保存后调用）
    /// </summary>
    public void ReloadModerationServices()
    {
        // Each branch also needs its credentials; a selected provider without them leaves all
        // three text/image services null.
        var provider = _config.ResolveModerationProvider();
        OpenAiModerationService? openAi = null;
        ZhipuAIService? zhipu = null;
        TencentCmsModerationService? cloud = null;
        TencentCmsModerationService? audio = null;

        if (provider == "openai" && !string.IsNullOrWhiteSpace(_config.OpenAiModerationApiKey))
            openAi = new OpenAiModerationService(_config.OpenAiModerationApiKey.Trim(), _config.OpenAiModerationBaseUrl, _config.OpenAiModerationExtraBaseUrls);
        else if (provider == "tencent_cms" && !string.IsNullOrWhiteSpace(_config.TencentCmsSecretId) && !string.IsNullOrWhiteSpace(_config.TencentCmsSecretKey))
            cloud = new TencentCmsModerationService(_config.TencentCmsSecretId, _config.TencentCmsSecretKey, _config.TencentCmsRegion);
        else if (provider == "custom" && !string.IsNullOrWhiteSpace(_config.CustomModerationApiKey))
            // A blank moderation URL falls back to the general AI base URL, as the settings
            // window's test does.
            zhipu = new ZhipuAIService(_config.CustomModerationApiKey.Trim(),
                string.IsNullOrWhiteSpace(_config.ModerationBaseUrl) ? _config.AIApiBaseUrl : _config.ModerationBaseUrl);

        // Audio moderation is built from its own keys whatever provider is selected.
        if (!string.IsNullOrWhiteSpace(_config.AudioModSecretId) && !string.IsNullOrWhiteSpace(_config.AudioModSecretKey))
            audio = new TencentCmsModerationService(_config.AudioModSecretId, _config.AudioModSecretKey, _config.AudioModRegion, _config.AudioModBizType);

        // New services are swapped in before the old ones are disposed, so a check that starts
        // now never sees a half-built set.
        var old = new IDisposable?[] { _openAiMod, _zhipuAi, _cloudMod, _audioMod };
        _openAiMod = openAi;
        _zhipuAi = zhipu;
        _cloudMod = cloud;
        _audioMod = audio;
        foreach (var d in old) d?.Dispose();
        // The log names the first non-null service in the same order as the branches above.
        AddLog(LogType.Info, $"审核服务已加载：审核商={provider}，文字/图片={(openAi != null ? "OpenAI" : cloud != null ? "腾讯云" : zhipu != null ? "自定义模型" : "未配置")}，语音={(audio != null ? "腾讯云" : "未配置")}");
    }

    /// <summary>
    /// 官方通道消息入口：仅处理监控白名单内的群消息，转换为 GroupMessageEventArgs 后检测
    /// </summary>
    private async void OnOfficialMessage(object? sender, QQOfficialMessageEventArgs args)
    {
        // Private messages, messages without a group and groups outside the monitor list are
        // dropped before any conversion.
        if (_disposed || args.IsPrivate || string.IsNullOrEmpty(args.GroupId) || !IsMonitoredGroup(args.GroupId)) return;
        // async void: anything escaping here would crash the event raiser, so it is logged.
        try { await OnGroupMessageAsync(ToGroupMessage(args)); }
        catch (Exception ex) { AddLog(LogType.Error, "监控处理异常: " + ex.Message, args.GroupId, args.UserId); }
    }

    /// <summary>
    /// 监控白名单：为空或没有任何可识别的群（已配对群号 / 群 openid）时监控全部群
    /// </summary>
    private bool IsMonitoredGroup(string groupId) => _config.IsGroupMonitored(groupId, out _);

    /// <summary>
    /// 官方消息 → 检测用消息：文字为 text 段，附件按类型为 image/video/voice 段，其余元素原样成段
    /// </summary>
    private static GroupMessageEventArgs ToGroupMessage(QQOfficialMessageEventArgs args)
    {
        // Null content becomes empty, so no text segment is added for it.
        var content = (args.Content ?? "").Trim();
        var e = new GroupMessageEventArgs
        {
            GroupId = args.GroupId,
            UserId = args.UserId,
            Nickname = args.NickName ?? "",
            // The official roles are upper case (ADMIN/OWNER/MEMBER); the checks compare lower case.
            MemberRole = (args.MemberRole ?? "").ToLowerInvariant(),
            RawMessage = content,
            OfficialMessageId = args.MessageId ?? "",
            ForwardText = "",
            // The official event carries no send time, so the receive time is used.
            Time = DateTimeOffset.Now.ToUnixTimeSeconds()
        };
        // The text segment comes first, ahead of all attachment segments.
        if (content.Length > 0)
            e.Segments.Add(new MessageSegment { Type = "text", Data = new JObject { ["text"] = content } });

        // The attachment URL is its Url, else the file-info download URL when FileInfo is present,
        // else empty; an empty URL still gets a segment.
        foreach (var a in args.Attachments ?? new List<QQOfficialAttachment>())
        {
            var contentType = a.ContentType ?? "";
            var url = !string.IsNullOrWhiteSpace(a.Url) ? a.Url
                : !string.IsNullOrWhiteSpace(a.FileInfo) ? a.FileInfoDownloadUrl : "";
            var data = new JObject { ["url"] = url };
            // Prefix matching ignores case, so "image/png" and "IMAGE/jpeg" both become image
            // segments; attachments of any other type are dropped.
            if (contentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                e.Segments.Add(new MessageSegment { Type = "image", Data = data });
            else if (contentType.StartsWith("video", StringComparison.OrdinalIgnoreCase))
                e.Segments.Add(new MessageSegment { Type = "video", Data = data });
            else if (contentType.StartsWith("voice", StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("audio", StringComparison.OrdinalIgnoreCase))
            {
                // wav_url is read first with ??, so it is only set when the platform gave one.
                if (!string.IsNullOrWhiteSpace(a.VoiceWavUrl)) data["wav_url"] = a.VoiceWavUrl;
                // Voice and audio attachments both become "voice" segments.
                e.Segments.Add(new MessageSegment { Type = "voice", Data = data });
            }
        }

        // Other raw elements (forward nodes, json cards) become segments of their own type; the
        // media and text kinds are already covered above.
        foreach (var el in (args.Elements as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            var type = el.Value<string>("type") ?? "";
            // These kinds were already covered by the text and attachments, so skipping them
            // prevents duplicates.
            if (type is "" or "text" or "image" or "video" or "voice" or "audio") continue;
            // An element without a "data" object is stored whole as the segment data.
            e.Segments.Add(new MessageSegment { Type = type, Data = el["data"] as JObject ?? el });
        }
        return e;
    }

    /// <summary>创建共享 HttpClient（连接池定期轮换以跟随 DNS 变化）</summary>
    private static HttpClient CreateSharedHttp()
    {
        // Connections are replaced after five minutes, so a changed DNS entry is picked up;
        // compressed responses are decoded automatically.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
        };
        // Requests that take longer than 60 seconds are cancelled.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        return http;
    }

    /// <summary>
    /// 候选图去重：与已有候选完全相同（尺寸、类型、像素）则释放新图，否则加入列表（列表接管所有权）
    /// </summary>
    private static void Dedup(Mat candidate, ref List<Mat> candidates)
    {
        // An empty Mat is released and never added.
        if (candidate.Empty()) { candidate.Dispose(); return; }
        foreach (var c in candidates)
        {
            // Size and type are compared first because Norm needs matching arrays; an INF norm of
            // 0 means the largest pixel difference is zero, so the images are identical.
            if (c.Size() == candidate.Size() && c.Type() == candidate.Type() && Cv2.Norm(c, candidate, NormTypes.INF) == 0)
            {
                candidate.Dispose();
                return;
            }
        }
        // From here the list owns the Mat, and disposing it is up to the list's owner.
        candidates.Add(candidate);
    }

    /// <summary>日志脱敏：网址只保留协议与主机，去掉路径和参数（其中常带签名/令牌）</summary>
    private static string? RedactUrls(string? text)
    {
        // Null and empty text are returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            return TextUrlPattern.Replace(text, m =>
                Uri.TryCreate(m.Value, UriKind.Absolute, out var u) ? $"{u.Scheme}://{u.Authority}/…" : "[链接]");
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // If the pattern times out, the whole text is replaced, so no part of a URL reaches
            // the log.
            return "[日志含网址，已隐藏]";
        }
    }

    /// <summary>
    /// 通过 API 设置里选中的云审核商（腾讯云内容安全）审核文字；未选该审核商时返回 null（交给其他审核方式）
    /// </summary>
    private async Task<bool?> CheckTextViaCloudProviderAsync(string text, float? thresholdOverride)
    {
        // Null means another moderation route should decide; false means this provider was chosen
        // but gave no verdict.
        if (_config.ResolveModerationProvider() != "tencent_cms") return null;
        var cloud = _cloudMod;
        if (cloud == null)
        {
            AddLog(LogType.Warning, "腾讯云内容安全未配置（SecretId/SecretKey 为空），文字监控无法工作");
            return false;
        }
        // With no override, the text threshold from the settings applies.
        var threshold = thresholdOverride ?? _config.TextRecallFactor;
        var (ok, ratio, rawScores, error) = await cloud.ModerateTextAsync(text);
        if (ok && ratio.HasValue)
        {
            // The 0–1 ratio is scaled to a percentage, so 0.873 becomes 87.
            var prob = (int?)Math.Round(ratio.Value * 100);
            var hit = ExceedsThreshold(prob, threshold);
            AddLog(hit ? LogType.Warning : LogType.Info, $"腾讯云文字审核：{FormatScoreText(prob, threshold)} → {(hit ? "违规" : "安全")}，{rawScores}");
            return hit;
        }
        // A failed call is logged and counted as not violating.
        AddLog(LogType.Warning, $"腾讯云文字审核失败：{error}");
        return false;
    }

    /// <summary>
    /// 通过云审核商（腾讯云内容安全）审核图片；未选该审核商时返回 null
    /// </summary>
    private async Task<(bool violated, string judgeText)?> CheckImageViaCloudProviderAsync(string imagePath, string groupId, string userId, string logTag, float? thresholdOverride)
    {
        if (_config.ResolveModerationProvider() != "tencent_cms") return null;
        var cloud = _cloudMod;
        if (cloud == null)
        {
            AddLog(LogType.Warning, $"{logTag}: 腾讯云内容安全未配置（SecretId/SecretKey 为空）", groupId, userId);
            // A missing service counts as no violation, with "未审核" as the verdict text.
            return (false, "未审核");
        }
        var threshold = thresholdOverride ?? _config.ImageRecallFactor;
        var (ok, pornProb, rawScores, error) = await cloud.ModerateImageAsync(imagePath);
        if (ok && pornProb.HasValue)
        {
            // Same scaling as for text: 0.42 becomes 42.
            var prob = (int?)Math.Round(pornProb.Value * 100);
            var hit = ExceedsThreshold(prob, threshold);
            AddLog(hit ? LogType.Warning : LogType.Info, $"{logTag}: 腾讯云 {FormatScoreText(prob, threshold)} → {(hit ? "违规" : "安全")}，{rawScores}", groupId, userId);
            return (hit, FormatScoreText(prob, threshold));
        }
        AddLog(LogType.Warning, $"{logTag}: 腾讯云审核失败：{error}", groupId, userId);
        // A failed call counts as no violation.
        return (false, "腾讯云审核失败");
    }

    /// <summary>审核视频的单帧图片</summary>
    private async Task<bool> CheckSingleFrameAsync(string framePath, string groupId, string userId, int frameNo, float? thresholdOverride)
    {
        // Each frame counts as one checked image in the stats.
        _stats.IncrementImageChecked();
        var (hit, _) = await CheckImageViolationAsync(framePath, groupId, userId, $"视频第{frameNo}帧", thresholdOverride);
        return hit;
    }

    /// <summary>
    /// 并行抽帧审核时错开请求：同一批 3 帧分别延迟 0/300/600 毫秒，避免同时打到审核接口
    /// </summary>
    private static Task DelayCheckAsync(int frameNo)
    {
        // Frames 1, 2 and 3 wait 0, 300 and 600 ms, then frame 4 starts again at 0; frame numbers
        // below 1 are treated as 1.
        int slot = (Math.Max(1, frameNo) - 1) % 3;
        return slot == 0 ? Task.CompletedTask : Task.Delay(slot * 300);
    }

    /// <summary>
    /// 检测文字里的网址指向的图片/视频（每条消息最多 3 个，同一消息内已查过的跳过）。
    /// 返回违规类型：图片、视频、二维码、群推广二维码；无违规返回 null。isForward 时使用转发监控的开关与阈值。
    /// 图片/视频的 AI 审核另需「AI 审核文本中的图片/视频 URL」开关（*MonitorUrlEnabled，默认关闭）。
    /// </summary>
    private async Task<string?> CheckTextMediaUrlsAsync(string text, bool isForward, string groupId, string userId, HashSet<string> urlSeen)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A URL image is checked only when both the image monitor switch and its URL switch are
        // on, taken from the forward settings for forwarded content.
        bool imageOn = isForward ? _config.ForwardImageMonitorEnabled && _config.ForwardImageMonitorUrlEnabled
            : _config.ImageMonitorEnabled && _config.ImageMonitorUrlEnabled;
        bool videoOn = isForward ? _config.ForwardVideoMonitorEnabled && _config.ForwardVideoMonitorUrlEnabled
            : _config.VideoMonitorEnabled && _config.VideoMonitorUrlEnabled;
        bool allQr = isForward ? _config.ForwardAllQrCodeRecallEnabled : _config.AllQrCodeRecallEnabled;
        bool groupQr = isForward ? _config.ForwardQrCodeRecallEnabled : _config.QrCodeRecallEnabled;
        // With every check off, no URL is downloaded.
        if (!imageOn && !videoOn && !allQr && !groupQr) return null;

        // urlSeen.Add both filters and records: a URL already handled in this message is skipped.
        // Because the query is lazy, Take(3) stops enumeration, so only the first three new URLs
        // are recorded.
        var urls = TextUrlPattern.Matches(text).Select(m => m.Value).Where(urlSeen.Add).Take(3).ToList();
        foreach (var url in urls)
        {
            // Failed downloads and content that is neither image nor video are skipped.
            var (path, kind) = await DownloadMediaUrlAsync(url, groupId, userId);
            if (path == null) continue;
            try
            {
                if (kind == "image")
                {
                    if (imageOn)
                    {
                        _stats.IncrementImageChecked();
                        // Only forwarded content passes an override; otherwise the image check
                        // falls back to its own default threshold.
                        var (hit, _) = await CheckImageViolationAsync(path, groupId, userId, "文字链接图片检测", isForward ? _config.ForwardImageRecallFactor : null);
                        if (hit) return "图片";
                    }
                    if (allQr || groupQr)
                    {
                        var qr = await DecodeQrCodeWithTimeoutAsync(path, groupId, userId);
                        // With the all-QR switch any decoded code counts; otherwise only a
                        // group-promotion code does.
                        if (qr != null && allQr) return "二维码";
                        if (qr != null && IsGroupPromotionQrCode(qr)) return "群推广二维码";
                    }
                }
                else
                {
                    // The URL is wrapped as a video segment so the video checks can run, and the
                    // downloaded file is passed in with isTempFile false; it is deleted in the
                    // finally block below.
                    var seg = new MessageSegment { Type = "video", Data = new JObject { ["url"] = url } };
                    (string? localPath, bool isTempFile) dl = (path, false);
                    if (videoOn && await CheckVideoFramesAsync(seg, groupId, userId,
                            isForward ? _config.ForwardVideoRecallFactor : _config.VideoRecallFactor, isForward ? "ForwardVideo" : "Video", dl))
                        return "视频";
                    if (allQr || groupQr)
                    {
                        // The prefix selects the settings group, e.g. forwarded content with
                        // all-QR on gives "ForwardAllQrCodeVideo"; !allQr means only
                        // group-promotion codes count.
                        var prefix = (isForward ? "Forward" : "") + (allQr ? "AllQrCodeVideo" : "QrCodeVideo");
                        if (await CheckVideoQrCodeAsync(seg, groupId, userId, prefix, !allQr, dl) != null)
                            return allQr ? "二维码" : "群推广二维码";
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above, so each downloaded file
                // is removed.
                try { File.Delete(path); } catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// 下载文字中的网址：只保留 image/* 与 video/* 内容，返回临时文件路径与类型（image/video）
    /// </summary>
    private async Task<(string? path, string kind)> DownloadMediaUrlAsync(string url, string groupId, string userId)
    {
        // Kept outside the try so the catch can delete a partly written file.
        string? tempPath = null;
        try
        {
            using var request = await CreateQqMediaRequestAsync(url);
            // Reading only the headers first lets the type be checked before the body is
            // downloaded.
            using var response = await SharedHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            var kind = mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image"
                : mediaType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "video" : "";
            // Non-success responses and types other than image or video are skipped without
            // writing a file.
            if (!response.IsSuccessStatusCode || kind == "")
            {
                AddLog(LogType.Info, $"文字链接非图片/视频（状态={(int)response.StatusCode}, 类型={(mediaType == "" ? "未知" : mediaType)}），跳过", groupId, userId);
                return (null, "");
            }
            var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix");
            Directory.CreateDirectory(tempDir);
            // The extension is ".img" for images and ".mp4" for videos.
            tempPath = Path.Combine(tempDir, $"link_{Guid.NewGuid()}{(kind == "image" ? ".img" : ".mp4")}");
            await using (var fs = File.Create(tempPath))
                await response.Content.CopyToAsync(fs);
            return (tempPath, kind);
        }
        catch (Exception ex)
        {
            if (tempPath != null) try { File.Delete(tempPath); } catch { }
            AddLog(LogType.Warning, "文字链接下载失败: " + ex.Message, groupId, userId);
            return (null, "");
        }
    }

    /// <summary>
    /// 构造 QQ 媒体下载请求：带 QQ 客户端请求头，QQ 富媒体域名另带机器人令牌
    /// </summary>
    private async Task<HttpRequestMessage> CreateQqMediaRequestAsync(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("User-Agent", "QQ/8.9.90.13456 (Windows NT 10.0; Win64; x64)");
        request.Headers.TryAddWithoutValidation("Referer", "https://qun.qq.com/");
        await _official.AuthorizeMediaRequestAsync(request);
        return request;
    }

    /// <summary>下载单个网址到指定路径，失败时删除残留文件并返回 false</summary>
    private async Task<bool> DownloadOneUrlAsync(string url, string path)
    {
        // All errors fall through to the cleanup below.
        try
        {
            using var request = await CreateQqMediaRequestAsync(url);
            using var response = await SharedHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (response.IsSuccessStatusCode)
            {
                await using (var fs = File.Create(path))
                    await response.Content.CopyToAsync(fs);
                // An empty body counts as a failure.
                if (new FileInfo(path).Length > 0) return true;
            }
        }
        catch { }
        // Reached on any failure, so no partial or empty file is left behind.
        try { File.Delete(path); } catch { }
        return false;
    }

    /// <summary>
    /// 下载视频段的 QQ 视频链接（依次尝试 url、file 中的 http 地址），成功返回临时文件路径
    /// </summary>
    private async Task<string?> DownloadQQVideoUrlsAsync(MessageSegment seg, string groupId, string userId)
    {
        // The "url" value is tried before "file"; only http(s) values are kept, and Distinct stops
        // the same address being downloaded twice.
        var candidates = new[] { seg.Data?["url"]?.ToString(), seg.Data?["file"]?.ToString() }
            .Where(u => !string.IsNullOrEmpty(u) && u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal);
        var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix", "videos");
        Directory.CreateDirectory(tempDir);
        foreach (var url in candidates)
        {
            var path = Path.Combine(tempDir, $"vid_{Guid.NewGuid()}.mp4");
            // The first successful download wins; each failed candidate is logged and the next one
            // is tried.
            if (await DownloadOneUrlAsync(url!, path)) return path;
            AddLog(LogType.Warning, "QQ视频链接下载失败", groupId, userId);
        }
        return null;
    }

    /// <summary>
    /// Go-CQHTTP 文件接口。本程序只走 QQ 官方通道，没有 OneBot/Go-CQHTTP 端点，因此始终返回 null
    /// （调用方随后记录「无路径」并放弃该来源）。
    /// </summary>
    private static Task<string?> GoCqhttpGetFileAsync(string action, string file) => Task.FromResult<string?>(null);

    /// <summary>
    /// 检查微信二维码 CNN 模型文件。模型不从网络下载：缺失或不完整时记录一次提示，
    /// 识别自动使用 OpenCV 标准检测器与 ZXing。
    /// </summary>
    private Task EnsureQrModelsAsync(string? groupId, string? userId)
    {
        // Once the notice is out there is nothing left to do, so the files are not checked again.
        if (Volatile.Read(ref _qrModelNoticeLogged) == 1) return Task.CompletedTask;
        // A model counts as missing when its file is absent or smaller than its minimum size.
        var missing = QrModelFiles.Where(f =>
        {
            var p = Path.Combine(QrModelDirectory, f.LocalName);
            return !File.Exists(p) || new FileInfo(p).Length < f.MinSize;
        }).ToList();
        // Exchange lets only the first caller log, even when several checks run at once.
        if (missing.Count > 0 && Interlocked.Exchange(ref _qrModelNoticeLogged, 1) == 0)
        {
            AddLog(LogType.Info,
                $"二维码检测: 未启用微信二维码模型（缺少 {string.Join("、", missing.Select(f => f.MirrorName + "→" + f.LocalName))}，放入 {QrModelDirectory} 即可启用），当前使用 OpenCV/ZXing 识别",
                groupId, userId);
        }
        return Task.CompletedTask;
    }

    /// <summary>检测图片段中的二维码（requireGroupPromotion 时仅群推广二维码算命中）</summary>
    private Task<string?> TryDetectQrCodeAsync(MessageSegment seg, string groupId, string userId, bool requireGroupPromotion)
        => GetQrCodeFromMessage(seg, groupId, userId, requireGroupPromotion);

    /// <summary>
    /// 二维码直接解码失败后的回退：OCR 读出图片中的网址，抓取目标图片再识别二维码（依赖 Windows OCR）
    /// </summary>
    private async Task<string?> DetectQrCodeFromOcrUrlsAsync(string imagePath, string groupId, string userId)
    {
        // Windows OCR exists only on Windows; elsewhere there is no text to read URLs from.
        if (!OperatingSystem.IsWindows()) return null;
        // The result is whatever code the fetched images yield, or null.
        return await ReadQrFromImageUrlsAsync(imagePath, groupId, userId);
    }
}
