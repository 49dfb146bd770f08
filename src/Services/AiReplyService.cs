/*
 * Builds a reply to one chat message as text, an image or synthesized voice, using AI service
 * clients that the constructor creates once from AppConfig. GetReplyAsync counts the enabled
 * modes, picks one through keyword detection, then routes to the text, image or voice handler. The
 * text and voice handlers share BuildContext for memory and media, and both loop with extra
 * system-prompt hints when the link filter or persona guard rejects a reply. Image generation can
 * first rewrite the prompt through the chat service, adds a style suffix, then dispatches by
 * provider name with size and aspect mapping. Weather, search and time requests go through
 * GetToolAiService, which caches a separately keyed client; Dispose releases the clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>AI智能回复服务 — 智能判断文字/图片/语音回复类型</summary>
public partial class AiReplyService : IDisposable
{
    /// <summary>
    /// Null when no main key was resolved. HasChatAi and every chat path test this field to decide
    /// whether text chat is configured.
    /// </summary>
    private readonly ZhipuAIService? _zhipuAi;
    /// <summary>
    /// Resolved main key and endpoint. GetToolAiService falls back to these when the tool key or
    /// URL is left blank, so a blank tool field inherits the main service rather than a built-in
    /// default.
    /// </summary>
    private readonly string _mainApiKey;
    private readonly string _mainBaseUrl;
    /// <summary>
    /// Created lazily by GetToolAiService and replaced whenever the tool key or URL changes;
    /// _toolSvcKey and _toolSvcUrl record which values it was built with.
    /// </summary>
    private ZhipuAIService? _toolAi;
    private readonly SiliconFlowService? _siliconFlow;
    private readonly OpenAIImageService? _openaiImage;
    private readonly GeminiImageService? _geminiImage;
    private readonly BridavexTTSService? _bridavexTts;
    private readonly AppConfig _config;
    /// <summary>
    /// Makes Dispose(bool) run its release step at most once.
    /// </summary>
    private bool _disposed;
    private string _toolSvcKey = "";
    private string _toolSvcUrl = "";

    /// <summary>回复被拦截时的重试提示：要求模型避免提及/输出链接。</summary>
    private const string LinkBanRetryHint =
        "\n\n【重要重试提醒】你上一次的回复中包含网址/链接，这违反了规则。请重新回答用户刚才的消息，内容中严禁出现任何网址、域名、链接形式的内容（如 http、https、www、xxx.com 等）。你没有联网能力，绝不能编造或提供链接；如果用户索要资源、网址，就说明你无法提供链接。直接给出新的回复即可，不要提及你被要求重试。";

    /// <summary>回复出戏（自述AI身份）被拦截时的重试提示。</summary>
    private const string PersonaBanRetryHint =
        "\n\n【重要重试提醒】你上一次的回复中出现了「我是AI/助手/语言模型」之类的自我暴露内容，这违反了人设。你就是一个有真实生活的普通人，请重新回答刚才的消息，全程保持人设、绝不以任何形式提及自己是AI、人工智能、机器人、程序、模型或助手。直接给出新的回复即可，不要提及你被要求重试。";

    /// <summary>工具调用（天气/联网搜索/日期时间）的默认触发关键词。</summary>
    public static readonly string[] DefaultWeatherKeywords = { "天气", "气温", "温度", "下雨", "下雪", "降温", "台风", "雾霾" };
    /// <summary>
    /// Used only when the matching configured keyword string parses to nothing. MatchesKeywords
    /// matches them as case-insensitive substrings anywhere in the message.
    /// </summary>
    public static readonly string[] DefaultSearchKeywords = { "新闻", "热搜", "头条", "资讯", "大事", "最新", "最近有什么", "现在有什么", "帮我搜", "搜索", "查一下", "查查", "联网", "上网查" };
    public static readonly string[] DefaultTimeKeywords = { "几点", "几号", "星期几", "礼拜几", "周几", "日期", "农历", "阴历", "放假", "节假日", "节日" };

    /// <summary>
    /// Service keys and endpoints are fixed here, so changing them in config needs a new instance.
    /// Other settings are read from _config on each call, except the tool service, which
    /// GetToolAiService rebuilds when its own key or URL changes.
    /// </summary>
    public AiReplyService(AppConfig config)
    {
        _config = config;
        // 使用自定义模型? 优先使用自定义API Key, 否则使用默认智谱AI Key
        string mainApiKey = (config.UseCustomModelId && !string.IsNullOrWhiteSpace(config.CustomModelApiKey))
            ? config.CustomModelApiKey!
            : config.ZhipuAIApiKey;

        // 保存主密钥 + 端点，作为独立工具服务的兜底（「工具/搜图独立配置」留空时继承，
        // 与客户端「独立服务留空则继承主服务」口径一致——不能硬继承智谱官方）
        _mainApiKey = mainApiKey ?? "";
        // A null base URL is stored as "", so the fallback comparisons in GetToolAiService never
        // see null.
        _mainBaseUrl = config.AIApiBaseUrl ?? "";

        // A custom key is used only when custom models are on and the key is not blank; otherwise
        // the main key comes from ZhipuAIApiKey. An empty result leaves _zhipuAi null.
        if (!string.IsNullOrEmpty(mainApiKey))
        {
            // 传入自定义端点(空=智谱官方)
            _zhipuAi = new ZhipuAIService(mainApiKey, config.AIApiBaseUrl);
        }

        // 硅基流动: 使用专用图片Key, 否则使用原有文字AI Key
        string siliconKey = !string.IsNullOrWhiteSpace(config.AIImageApiKey)
            ? config.AIImageApiKey
            : config.SiliconFlowApiKey;

        // A dedicated image key takes priority over SiliconFlowApiKey; with neither set,
        // _siliconFlow stays null and the siliconflow provider reports itself as not configured.
        if (!string.IsNullOrEmpty(siliconKey))
        {
            _siliconFlow = new SiliconFlowService(siliconKey, config.AIImageApiBaseUrl);
        }

        // OpenAI生图服务（独立的兼容端点）
        if (!string.IsNullOrWhiteSpace(config.AIImageOpenaiApiKey))
        {
            // Created only when its own key is set, so choosing this provider without a key gives
            // the "not configured" error in GenerateImageSetAsync.
            _openaiImage = new OpenAIImageService(config.AIImageOpenaiApiKey, config.AIImageOpenaiBaseUrl);
        }

        // Google Gemini 生图服务
        if (!string.IsNullOrWhiteSpace(config.AIImageGeminiApiKey))
        {
            // Same rule as the OpenAI client: a null field means the gemini provider is not
            // configured.
            _geminiImage = new GeminiImageService(config.AIImageGeminiApiKey, config.AIImageGeminiBaseUrl);
        }

        // Unlike the other clients, the TTS client is created whatever EdgeTtsUrl holds.
        _bridavexTts = new BridavexTTSService(config.EdgeTtsUrl);
    }

    /// <summary>纯文字问答：用调用方给出的 system prompt 直接请求文字模型（不带人设/记忆/工具，独立会话）。</summary>
    public async Task<(bool Success, string Content, string Error)> ChatPlainAsync(string userMessage, string systemPrompt, string? model = null)
    {
        // Sends one stateless request: no memory, tools, link filter or persona guard. A blank
        // model falls back to TextReplyModel.
        if (_zhipuAi == null)
            return (false, "", "文字AI未配置");
        return await _zhipuAi.ChatAsync(
            userMessage, systemPrompt,
            string.IsNullOrWhiteSpace(model) ? _config.TextReplyModel : model);
    }

    /// <summary>AI 回复服务是否已配置可用的文字对话模型。</summary>
    public bool HasChatAi => _zhipuAi != null;

    /// <summary>
    /// 智能回复 - 自动判断使用哪种方式回复
    /// 优先级: 用户开启的方式 > 自动检测最合适的
    /// </summary>
    /// <param name="enableText">是否允许文字回复</param>
    /// <param name="enableImage">是否允许图片回复</param>
    /// <param name="enableVoice">是否允许语音回复</param>
    /// <param name="groupId">会话标识，用于多轮记忆；空则不带记忆</param>
    public async Task<AiReplyResult> GetReplyAsync(string userMessage, string groupId = "",
        string systemPrompt = "", bool enableText = true, bool enableImage = true, bool enableVoice = true)
    {
        // Counts the enabled modes; with exactly one, that mode is used as-is and keyword
        // detection is skipped.
        int enabledCount = (enableText ? 1 : 0) + (enableImage ? 1 : 0) + (enableVoice ? 1 : 0);

        // 如果都不允许, 返回错误
        if (enabledCount == 0)
        {
            // Reported as a text-type failure, because no mode is available to carry it.
            return new AiReplyResult
            {
                Type = ReplyType.Text,
                Success = false,
                Error = "所有AI回复方式都已禁用"
            };
        }

        // 如果只有一种方式开启, 直接使用
        if (enabledCount == 1 && enableText)
        {
            // With only text enabled, every message goes to the text handler, even one that asks
            // for a drawing.
            return await HandleTextReplyAsync(userMessage, groupId, systemPrompt);
        }
        if (enabledCount == 1 && enableImage)
        {
            // With only image enabled, the whole user message becomes the image prompt.
            return await HandleImageReplyAsync(userMessage);
        }
        if (enabledCount == 1 && enableVoice)
        {
            return await HandleVoiceReplyAsync(userMessage, groupId, systemPrompt);
        }

        // 多种方式开启, 智能判断用户意图
        var detectedType = DetectBestReplyType(userMessage);

        // Fallback order follows the detected type. Image tries image, then voice, then text.
        // Voice tries voice, then image, then text. Text tries text, then image, then voice. For
        // example, "帮我画猫" with text and voice on but image off is detected as Image and is
        // answered by voice.
        switch (detectedType)
        {
            case ReplyType.Image:
                if (enableImage) return await HandleImageReplyAsync(userMessage);
                if (enableVoice) return await HandleVoiceReplyAsync(userMessage, groupId, systemPrompt);
                return await HandleTextReplyAsync(userMessage, groupId, systemPrompt);

            case ReplyType.Voice:
                if (enableVoice) return await HandleVoiceReplyAsync(userMessage, groupId, systemPrompt);
                if (enableImage) return await HandleImageReplyAsync(userMessage);
                return await HandleTextReplyAsync(userMessage, groupId, systemPrompt);

            case ReplyType.Text:
            default:
                if (enableText) return await HandleTextReplyAsync(userMessage, groupId, systemPrompt);
                if (enableImage) return await HandleImageReplyAsync(userMessage);
                return await HandleVoiceReplyAsync(userMessage, groupId, systemPrompt);
        }
    }

    /// <summary>选取「工具型」请求（天气/查询/搜索）实际使用的 AI 服务：
    /// 配了「工具/搜图独立配置」的专属 Key/端点就用独立服务（与群聊对话分离），都没配则回退主服务（向后兼容）。</summary>
    private ZhipuAIService GetToolAiService()
    {
        // Trimmed values. A key or URL that is only whitespace counts as unset.
        var key = _config.AIToolApiKey?.Trim();
        var url = _config.AIToolBaseUrl?.Trim();
        // With neither set, the main client is returned, and it may be null; HandleTextReplyAsync
        // checks the result before use.
        if (string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(url))
            return _zhipuAi!;                                 // 没配独立工具服务 → 走主对话服务
        // 留空则继承「智能助手 AI 密钥 / API 端点」主配置，避免只填密钥却被回退到默认智谱官方端点
        key = string.IsNullOrWhiteSpace(key) ? _mainApiKey : key;
        // Example: only AIToolApiKey is set, so the URL comes from AIApiBaseUrl and the tool calls
        // use the main endpoint with their own key.
        url = string.IsNullOrWhiteSpace(url) ? _mainBaseUrl : url;
        // With no tool key and no main key, there is nothing to build a separate client with, so
        // the main client (possibly null) is returned.
        if (string.IsNullOrEmpty(key)) return _zhipuAi!;
        // 按 密钥+端点 复用同一实例（避免每条消息都新建 HttpClient）
        if (_toolAi == null
            || !string.Equals(_toolSvcKey, key, StringComparison.Ordinal)
            || !string.Equals(_toolSvcUrl, url, StringComparison.Ordinal))
        {
            // The old client is disposed before it is replaced, so only one tool client is alive
            // at a time and this class owns it.
            _toolAi?.Dispose();
            _toolAi = new ZhipuAIService(key, url);
            _toolSvcKey = key; _toolSvcUrl = url;
        }
        return _toolAi;
    }

    /// <summary>
    /// Two stages. First an optional tool call runs when a tool keyword matches. If that is not
    /// triggered, fails or is filtered to empty, a normal memory-aware reply follows, with retries
    /// on content rejection.
    /// </summary>
    private async Task<AiReplyResult> HandleTextReplyAsync(string userMessage, string groupId, string systemPrompt)
    {
        // 工具开关（关键词分类）
        bool wantWeather = _config.AIToolWeather && MatchesKeywords(userMessage, ParseKeywords(_config.AIToolWeatherKeywords, DefaultWeatherKeywords));
        // Each tool needs its own toggle and a keyword hit. A configured keyword list replaces the
        // defaults instead of adding to them.
        bool wantSearch = _config.AIToolWebSearch && MatchesKeywords(userMessage, ParseKeywords(_config.AIToolSearchKeywords, DefaultSearchKeywords));
        bool wantTime = _config.AIToolTime && MatchesKeywords(userMessage, ParseKeywords(_config.AIToolTimeKeywords, DefaultTimeKeywords));
        bool anyTool = wantWeather || wantSearch || wantTime;

        // 主对话用哪个AI：若主对话没有可用服务但「工具独立配置」填了Key，则仅用于工具调用、文字兜底跳过
        bool useToolService = _config.AIToolsEnabled && anyTool
            && (!string.IsNullOrWhiteSpace(_config.AIToolApiKey) || !string.IsNullOrWhiteSpace(_config.AIToolBaseUrl));
        // useToolService lets a setup with only a tool key get past this check when a tool is
        // triggered. Stage two still requires _zhipuAi and reports its own error if it is missing.
        if (_zhipuAi == null && !useToolService)
        {
            return new AiReplyResult
            {
                Type = ReplyType.Text,
                Success = false,
                Error = "智谱AI服务未配置（请在设置中填写API Key）"
            };
        }

        // ① 尝试工具调用（天气/联网搜索/日期时间，独立于记忆/图片/视频开关）；失败或未触发则回退到文字回复
        if (_config.AIToolsEnabled && anyTool)
        {
            // The tool path keeps only role, content and time from the context, dropping images
            // and frames. It still appends the missing-media suffix to the message.
            var (toolContext, _, _, curVideoDisclaimer) = BuildContext(userMessage, groupId);
            // 工具调用走独立配置的服务（未配则回退主服务）；没有可用服务就跳过工具、走下方文字回复（兜底会报「未配置」）
            var toolAi = GetToolAiService();
            // toolAi can be null when neither a main nor a tool client exists; the tool stage is
            // then skipped.
            if (toolAi != null)
            {
            var toolHistory = toolContext.Select(m => new ChatMessage
            {
                Role = m.Role, Content = m.Content, Time = m.Time
            }).ToList();
            // A blank AIToolModel uses the main text model.
            string toolModel = string.IsNullOrWhiteSpace(_config.AIToolModel) ? _config.TextReplyModel : _config.AIToolModel.Trim();
            // The error text is discarded; any failure simply falls through to stage two. The
            // weather format defaults to "wttr" when unset, and a custom weather URL is passed
            // only when AIToolWeatherCustom is on.
            var (ok, reply, _) = await toolAi.ChatWithToolsAsync(
                WithSuffix(userMessage, curVideoDisclaimer), systemPrompt ?? "", toolModel, toolHistory,
                wantSearch, wantWeather, wantTime,
                customSearchUrl: _config.AIToolWebSearchUrl?.Trim(),
                customSearchKey: _config.AIToolWebSearchApiKey,
                customSearchModel: _config.AIToolWebSearchModel,
                customWeatherUrl: _config.AIToolWeatherCustom ? _config.AIToolWeatherUrl?.Trim() : null,
                customWeatherKey: _config.AIToolWeatherApiKey,
                customWeatherFormat: string.IsNullOrWhiteSpace(_config.AIToolWeatherFormat) ? "wttr" : _config.AIToolWeatherFormat.Trim());
            // A tool reply goes only through ApplyLinkFilter. If that empties it, the code falls
            // to stage two instead of retrying the tool.
            if (ok && !string.IsNullOrWhiteSpace(reply))
            {
                var toolSafe = ApplyLinkFilter(reply!);
                if (!string.IsNullOrWhiteSpace(toolSafe))
                    return new AiReplyResult { Type = ReplyType.Text, Content = toolSafe, Success = true, Error = "" };
            }
            } // toolAi != null
        }

        // ② 正常文字回复（带多轮记忆 + 可开关的图片/视频上下文；视频以抽帧作图保持Token可控）
        //    若工具未触发或失败，用主对话服务；没有（主服务无Key但工具服务有Key时）则报未配置
        if (_zhipuAi == null)
        {
            // Reached when only the tool client exists and the tool stage returned nothing usable.
            return new AiReplyResult
            {
                Type = ReplyType.Text, Success = false,
                Error = "AI服务未配置（请在设置中填写API Key）"
            };
        }
        try
        {
            // The context is rebuilt here with media, independent of the tool stage's copy.
            var (history, curImages, curFrames, curVideoDisclaimer) = BuildContext(userMessage, groupId);
            string promptMessage = WithSuffix(userMessage, curVideoDisclaimer);
            // usedMedia decides whether a failed request is retried once without images or frames,
            // since a retry without media only makes sense when some were sent.
            bool usedMedia = history.Any(m => (m.ImagePaths?.Count ?? 0) > 0 || (m.VideoFramePaths?.Count ?? 0) > 0)
                             || curImages.Count > 0 || curFrames.Count > 0;

            // 带链接检测：回复若含链接 → 换个提示词重试；重试耗尽后仍带链接则被拦截。
            int maxAttempts = 1 + Math.Clamp(GetLinkRetryCount(), 0, MaxRetryCount);
            var retryHints = new System.Collections.Generic.List<string>();
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Hints accumulate and each is added once. After a link rejection and then a
                // persona rejection, the third attempt carries both hints.
                string attemptSystemPrompt = attempt == 0 ? systemPrompt : systemPrompt + string.Concat(retryHints);

                // 始终带上图片/视频上下文（带记忆+抽帧）；若多模态传入出错（如代理/模型拒收图片）则仅记忆重试
                var (success, content, error) = await _zhipuAi!.ChatAsync(promptMessage, attemptSystemPrompt, _config.TextReplyModel, history, curImages, curFrames);
                // The media-free retry keeps the text history, so memory survives even when the
                // model or proxy rejects images.
                if (!success && usedMedia)
                {
                    var historyMem = history.Select(m => new ChatMessage
                    {
                        Role = m.Role, Content = m.Content, Time = m.Time
                    }).ToList();
                    (success, content, error) = await _zhipuAi.ChatAsync(promptMessage, attemptSystemPrompt, _config.TextReplyModel, historyMem, null, null);
                }
                // A transport or API failure returns at once. The retry loop only covers replies
                // that were rejected for their content.
                if (!success)
                    return new AiReplyResult { Type = ReplyType.Text, Content = "", Success = false, Error = error };

                // 若含链接则换个提示词重试
                string safe = ApplyLinkFilter(content ?? "");
                // An empty result means the filter found a link or the model returned nothing;
                // both add the link hint and try again.
                if (string.IsNullOrWhiteSpace(safe))
                    { if (!retryHints.Contains(LinkBanRetryHint)) retryHints.Add(LinkBanRetryHint); continue; }
                // The identity check runs on the already link-filtered text, so a reply that trips
                // both filters is counted as a link rejection.
                if (PersonaGuardOn && DisclosesAiIdentity(safe))
                    { if (!retryHints.Contains(PersonaBanRetryHint)) retryHints.Add(PersonaBanRetryHint); continue; }

                // Stripping can leave only whitespace, for example a reply that was just a code
                // fence. The loop then moves on without adding a hint.
                if (PersonaGuardOn) safe = StripMarkdownFormatting(safe);
                if (!string.IsNullOrWhiteSpace(safe))
                    return new AiReplyResult { Type = ReplyType.Text, Content = safe, Success = true, Error = "" };
            }
            // The message depends on whether the persona hint was ever added, not on which check
            // failed last.
            return new AiReplyResult { Type = ReplyType.Text, Content = "", Success = false,
                Error = retryHints.Contains(PersonaBanRetryHint) ? "回复疑似出戏（重试后仍出现AI自述）已被拦截" : "回复包含链接已被拦截（重试后仍带链接）" };
        }
        catch (Exception ex)
        {
            // Any exception, including one from BuildContext or file checks, becomes a failed
            // result instead of propagating.
            return new AiReplyResult { Type = ReplyType.Text, Success = false, Error = $"文字回复异常: {ex.Message}" };
        }
    }

    /// <summary>
    /// 构建带「可开关媒体」的对话上下文：按配置决定是否带图片路径 / 是否抽视频帧。
    /// 返回：历史记录、当前消息附带的图片路径、当前要附带的视频抽帧路径、媒体缺失时的提示后缀。
    /// </summary>
    private (List<ChatMessage> History, List<string> CurImages, List<string> CurFrames, string CurVideoDisclaimer) BuildContext(string userMessage, string groupId)
    {
        // All lists start empty, so callers always get non-null collections, even when memory is
        // off.
        var history = new List<ChatMessage>();
        var curImages = new List<string>();
        var curFrames = new List<string>();
        string curDisclaimer = "";

        // 记忆总开关；未启用或缺会话标识则无上下文（也不记忆）
        if (!_config.AIContextMemoryEnabled || string.IsNullOrWhiteSpace(groupId))
            return (history, curImages, curFrames, curDisclaimer);

        // The stored conversation for this group, oldest first; the last entry is compared with
        // the incoming message.
        var all = ChatContextManager.GetContext(groupId);

        // 取出与「本次消息」对应的那一条 user 消息。
        // 用其媒体作为本次消息的图片/视频上下文，其余作为历史（避免重复）。
        if (all.Count > 0 && all[^1].Role == "user" && IsSameTurnContent(all[^1].Content, userMessage))
        {
            var last = all[^1];
            all = all.Take(all.Count - 1).ToList();
            // Only image paths that still exist on disk are sent; deleted files are silently
            // dropped.
            if (_config.AIContextIncludeImages && last.ImagePaths != null)
                curImages = last.ImagePaths.Where(File.Exists).ToList();
            if (_config.AIContextIncludeVideos && !string.IsNullOrEmpty(last.VideoPath))
                curFrames = ChatContextManager.GetVideoFrames(last.VideoPath!,
                    _config.AIContextVideoExtractMode, _config.AIContextVideoExtractCount, _config.AIContextVideoExtractIntervalSeconds);
            // 当前消息含媒体但缺失：在提示词补一句
            if (last.Content.Contains("[图片]") && curImages.Count == 0) curDisclaimer += " [图片]";
            // When the stored text has a [图片] or [视频] marker but no media could be loaded, the
            // marker is appended to the prompt. The model then knows an attachment existed even
            // though none is sent.
            if (last.Content.Contains("[视频]") && curFrames.Count == 0) curDisclaimer += " [视频]";
        }

        // 历史：按配置过滤图片/视频
        foreach (var m in all)
        {
            // Entries without a role are skipped.
            if (string.IsNullOrWhiteSpace(m.Role)) continue;
            var imgs = _config.AIContextIncludeImages && m.ImagePaths != null
                ? m.ImagePaths.Where(File.Exists).ToList()
                : new List<string>();
            // Frames stay null rather than empty when there are none, which is also how an entry
            // with no video is represented.
            List<string>? frames = null;
            if (_config.AIContextIncludeVideos && !string.IsNullOrEmpty(m.VideoPath))
            {
                frames = ChatContextManager.GetVideoFrames(m.VideoPath!,
                    _config.AIContextVideoExtractMode, _config.AIContextVideoExtractCount, _config.AIContextVideoExtractIntervalSeconds);
                if (frames.Count == 0) frames = null;
            }
            // With text inclusion off, entries keep only media. An entry left with no text, images
            // or frames is dropped entirely.
            string content = _config.AIContextIncludeText ? m.Content : "";
            if (string.IsNullOrWhiteSpace(content) && imgs.Count == 0 && frames == null)
                continue;
            history.Add(new ChatMessage { Role = m.Role, Content = content, Time = m.Time, ImagePaths = imgs, VideoFramePaths = frames });
        }

        return (history, curImages, curFrames, curDisclaimer);
    }

    /// <summary>把关键词配置串("天气,气温,下雨")解析为数组；为空则返回默认值。</summary>
    public static string[] ParseKeywords(string? configured, string[] defaults)
    {
        // Splits on ASCII and full-width commas and semicolons and on line breaks, trims, and
        // removes case-insensitive duplicates. Example: "天气，下雨;;Rain\nrain" gives
        // ["天气","下雨","Rain"]. A null or all-separator string falls back to the defaults.
        var list = (configured ?? "").Split(new[] { ',', '，', ';', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(k => k.Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return list.Length > 0 ? list : defaults;
    }

    /// <summary>用户消息是否命中任一关键词（忽略大小写）。</summary>
    public static bool MatchesKeywords(string message, IEnumerable<string> keywords)
    {
        // Blank messages never trigger a tool.
        if (string.IsNullOrWhiteSpace(message)) return false;
        return keywords.Any(t => message.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the stored text equals the message, or equals it once the media markers are
    /// removed and the rest is trimmed. Example: stored "看看这个[图片]" matches the message "看看这个".
    /// </summary>
    private static bool IsSameTurnContent(string contextContent, string userMessage)
    {
        if (contextContent == userMessage) return true;
        return contextContent.Replace("[图片]", "").Replace("[视频]", "").Trim() == userMessage;
    }

    /// <summary>
    /// The suffix already starts with a space, as in " [图片]", so it is appended directly.
    /// </summary>
    private static string WithSuffix(string userMessage, string suffix)
    {
        return string.IsNullOrWhiteSpace(suffix) ? userMessage : userMessage + suffix;
    }

    /// <summary>处理AI生图请求，返回图片 URL 与图片数据</summary>
    public async Task<AiImageSetResult> GenerateImageSetAsync(string prompt,
        string? referenceImageBase64 = null, AiImageGenParams? genParams = null)
    {
        // 按服务商判断是否可用：OpenAI / Gemini / 硅基流动
        string provider = (_config.AIImageProvider ?? "siliconflow").Trim().ToLowerInvariant();
        // A null provider means siliconflow, and case and spaces are normalised. Any other
        // provider name skips these checks and reaches the default branch of
        // CallImageProviderAsync.
        if (provider == "openai" && _openaiImage == null)
            return new AiImageSetResult { Success = false, Error = "OpenAI生图服务未配置（请在设置中填写 OpenAI API Key）" };
        if (provider == "gemini" && _geminiImage == null)
            return new AiImageSetResult { Success = false, Error = "Gemini生图服务未配置（请在设置中填写 Gemini API Key）" };
        if ((provider == "siliconflow" || string.IsNullOrEmpty(provider)) && _siliconFlow == null)
            return new AiImageSetResult { Success = false, Error = "硅基流动(图片)服务未配置（请在设置中填写API Key）" };

        try
        {
            // The trimmed prompt is the starting point for polishing and the style suffix.
            string finalPrompt = prompt.Trim();

            // 提示词自动优化：用文字AI把简短描述扩写成高质量绘画提示词。
            // 失败时保留原始描述继续生图（优化是增强项，不阻塞）。
            bool polished = false;
            // Polishing needs both the setting and a chat client. An empty or failed rewrite keeps
            // the trimmed prompt, and Polished stays false.
            if (_config.AIImagePromptPolishEnabled && _zhipuAi != null)
            {
                string? polishedPrompt = await PolishImagePromptAsync(finalPrompt);
                if (!string.IsNullOrWhiteSpace(polishedPrompt))
                {
                    finalPrompt = polishedPrompt!;
                    polished = true;
                }
            }

            // 组装最终提示词：优化后描述 + 随机风格后缀（多风格时每次请求随机抽一个）
            string styleSuffix = _config.GetRandomAIImageStyleSuffix();
            // The style suffix is joined with a full-width comma, for example "一只猫，水彩风格".
            if (!string.IsNullOrWhiteSpace(styleSuffix))
                finalPrompt = finalPrompt + "，" + styleSuffix.Trim();

            // A per-request size wins over AIImageDefaultSize.
            string size = string.IsNullOrWhiteSpace(genParams?.Size) ? _config.AIImageDefaultSize : genParams!.Size!.Trim();
            // Count is clamped to 1..4: a request for 0 becomes 1 and a request for 7 becomes 4.
            int count = Math.Clamp(genParams?.Count ?? _config.AIImageDefaultCount, 1, 4);
            // A blank negative prompt is sent as null. Only the siliconflow branch uses it.
            string? negative = string.IsNullOrWhiteSpace(_config.AIImageNegativePrompt) ? null : _config.AIImageNegativePrompt.Trim();

            var (success, urls, datas, error) = await CallImageProviderAsync(
                provider, finalPrompt, negative, referenceImageBase64, genParams, size, count);

            // Providers may return only URLs, only base64 data, or both. Null lists become empty
            // lists so callers can index safely.
            var urlList = urls ?? new List<string>();
            var dataList = new List<byte[]>();
            if (datas != null)
            {
                // Each base64 entry is decoded on its own. Empty or malformed entries are dropped
                // without failing the whole set.
                foreach (var b64 in datas)
                {
                    if (string.IsNullOrEmpty(b64)) continue;
                    try { dataList.Add(Convert.FromBase64String(b64)); }
                    catch { /* 单张解码失败忽略 */ }
                }
            }
            // Success needs the provider to report success and at least one URL or decoded image.
            // Error is passed on as the provider gave it.
            return new AiImageSetResult
            {
                Success = success && (urlList.Count > 0 || dataList.Count > 0),
                Urls = urlList,
                Datas = dataList,
                Error = error,
                FinalPrompt = finalPrompt,
                Polished = polished
            };
        }
        catch (Exception ex)
        {
            // FinalPrompt and Polished are left unset on an exception.
            return new AiImageSetResult { Success = false, Error = $"图片生成异常: {ex.Message}" };
        }
    }

    /// <summary>图片回复：生成图片并取第一张作为回复内容。</summary>
    private async Task<AiReplyResult> HandleImageReplyAsync(string prompt)
    {
        // Uses defaults only, with no size override or reference image. Only the first URL and the
        // first decoded image go into the reply.
        var imageSet = await GenerateImageSetAsync(prompt);
        return new AiReplyResult
        {
            Type = ReplyType.Image,
            Content = imageSet.Urls.Count > 0 ? imageSet.Urls[0] : "",
            ImageData = imageSet.Datas.Count > 0 ? imageSet.Datas[0] : null,
            Success = imageSet.Success,
            Error = imageSet.Error
        };
    }

    /// <summary>按服务商调用生图接口：OpenAI / Gemini / 其余走硅基流动。</summary>
    private async Task<(bool Success, List<string> Urls, List<string> Datas, string Error)> CallImageProviderAsync(
        string provider, string finalPrompt, string? negative, string? refBase64, AiImageGenParams? p, string size, int count)
    {
        // provider has already been lower-cased and trimmed by the caller. The null-forgiving
        // calls rely on the configuration checks in GenerateImageSetAsync.
        switch (provider)
        {
            case "openai":
            {
                // Per-request quality and background override the configured ones.
                string? quality = (p?.Quality ?? _config.AIImageOpenaiQuality)?.Trim();
                string? background = (p?.Background ?? _config.AIImageOpenaiBackground)?.Trim();
                // The inline size is passed only when it came from the chat message
                // (SizeFromInline). Otherwise MapOpenAI25Size works from the configured size and
                // the resolved default.
                string openaiSize = MapOpenAI25Size(_config.AIImageOpenaiSize, size, p?.Aspect,
                    (p?.SizeFromInline ?? false) ? p?.Size : null, p?.ImageSize);
                return await _openaiImage!.GenerateAsync(finalPrompt, _config.AIImageOpenaiModelId, quality, openaiSize, background,
                    _config.AIImageOpenaiOutputFormat, refBase64, count);
            }
            case "gemini":
            {
                string? aspect = p?.Aspect;
                if (string.IsNullOrWhiteSpace(aspect))
                {
                    // Gemini aspect priority: an explicit aspect, then the ratio of an inline
                    // size, then the configured aspect or the resolved size.
                    aspect = (p?.SizeFromInline ?? false) && !string.IsNullOrWhiteSpace(p!.Size)
                        ? MapGeminiAspect(null, p.Size!)
                        : MapGeminiAspect(_config.AIImageGeminiAspectRatio, size);
                }
                string? imageSize = (p?.ImageSize ?? _config.AIImageGeminiImageSize)?.Trim();
                return await _geminiImage!.GenerateAsync(finalPrompt, _config.AIImageGeminiModelId, aspect, imageSize, refBase64, count);
            }
            default:
            {
                // Any non-null aspect replaces the size; an unrecognised ratio maps to 1024x1024.
                string siliconSize = p?.Aspect != null ? AspectToWxH(p.Aspect) : size;
                // The reference image is always labelled PNG in the data URL, whatever its real
                // format.
                string? refDataUrl = string.IsNullOrWhiteSpace(refBase64) ? null : "data:image/png;base64," + refBase64;
                // The configured strength is a percentage. For example, 50 gives 0.5, while 2
                // gives 0.02, which is clamped up to 0.05.
                double strength = Math.Clamp(p?.Strength ?? _config.AIImageRefStrengthPercent / 100d, 0.05, 1d);
                // A blank model id uses the Kolors default.
                string modelId = !string.IsNullOrWhiteSpace(_config.AIImageModelId) ? _config.AIImageModelId : "Kwai-Kolors/Kolors";
                // Steps are clamped to 1..50 and guidance to 1..20, whether they come from the
                // request or the config.
                int steps = Math.Clamp(p?.Steps ?? _config.AIImageSteps, 1, 50);
                double guidance = Math.Clamp(p?.Guidance ?? _config.AIImageGuidanceScale, 1d, 20d);
                return await _siliconFlow!.GenerateImagesFullAsync(finalPrompt, negative, refDataUrl, strength, modelId, siliconSize, steps, guidance, count);
            }
        }
    }

    /// <summary>用户指定了宽高比（16:9/4:3/1:1等）时换算成近似的宽高（用于硅基流动生图）。</summary>
    private static string AspectToWxH(string aspect) => aspect.Trim() switch
    {
        "16:9" => "1792x1024",
        "9:16" => "1024x1792",
        "4:3" => "1360x1024",
        "3:4" => "1024x1360",
        _ => "1024x1024"
    };

    /// <summary>把聊天内联参数 / 设置里的尺寸转成 OpenAI 生图接口的 size 值：
    /// 高清档位（4K/2K）按方向映射到预设宽高；内联比例映射到预设宽高；内联宽高按 16 对齐并夹紧总像素；
    /// 设置里的合法 WxH 直接使用，否则按默认尺寸对齐。</summary>
    private static string MapOpenAI25Size(string? configuredSize, string wxhSize,
        string? inlineAspect, string? inlineWxh, string? inlineImageSize)
    {
        // Example: 1000x700 rounds down to 992x688, which is 682,496 pixels and within range, so
        // it is used as-is. 500x500 becomes 496x496, is scaled up by about 1.632 and floored to
        // multiples of 16, giving 800x800.
        string AlignWxh(string s)
        {
            var (w, h) = ParseWxH(s);
            // Unparseable or non-positive input gives a square default.
            if (w <= 0 || h <= 0) return "1024x1024";
            // 16 对齐 + 总像素夹到 0.655M~8.29M，宽高比保持
            w = Math.Max(16, w / 16 * 16);
            h = Math.Max(16, h / 16 * 16);
            long pixels = (long)w * h;
            const long MinPix = 655360L, MaxPix = 8294400L;
            if (pixels > MaxPix) { double k = Math.Sqrt(MaxPix / (double)pixels); w = Math.Max(16, (int)(w * k) / 16 * 16); h = Math.Max(16, (int)(h * k) / 16 * 16); }
            else if (pixels < MinPix) { double k = Math.Sqrt(MinPix / (double)pixels); w = Math.Max(16, (int)(w * k) / 16 * 16); h = Math.Max(16, (int)(h * k) / 16 * 16); }
            // Each side is capped at 3840 after scaling, which can change the ratio of extreme
            // inputs.
            return $"{Math.Min(w, 3840)}x{Math.Min(h, 3840)}";
        }
        // A 4K or 2K tier wins over every other input; comparison ignores case.
        var inlineTier = (inlineImageSize ?? "").Trim().ToUpperInvariant();
        if (inlineTier == "4K" || inlineTier == "2K")
        {
            // 高清档位 → 按 4K/2K 预设映射到具体宽高；方向来自内联比例或内联宽高
            bool? landscape = inlineAspect?.Trim() switch { "16:9" or "4:3" => true, "9:16" or "3:4" => false, _ => null };
            // Only when the aspect gave no direction does the inline WxH decide it. A square
            // inline size leaves the direction null, which selects the square preset.
            if (landscape == null && !string.IsNullOrWhiteSpace(inlineWxh))
            { var (w, h) = ParseWxH(inlineWxh); if (w > 0 && h > 0 && w != h) landscape = w > h; }
            // Examples: 4K with 16:9 gives 3840x2160; 2K with no direction gives 2048x2048; 2K
            // with 3:4 gives 1152x2048.
            return inlineTier switch
            {
                "4K" => landscape == null ? "2816x2816" : (landscape.Value ? "3840x2160" : "2160x3840"),
                _ => landscape == null ? "2048x2048" : (landscape.Value ? "2048x1152" : "1152x2048")
            };
        }
        // An inline aspect without a tier maps to fixed presets and takes priority over an inline
        // WxH.
        if (!string.IsNullOrWhiteSpace(inlineAspect))
            return inlineAspect.Trim() switch { "16:9" => "2048x1152", "9:16" => "1152x2048", "4:3" => "2048x1536", "3:4" => "1536x2048", _ => "1024x1024" };
        // An inline WxH is aligned and clamped, never used verbatim.
        if (!string.IsNullOrWhiteSpace(inlineWxh)) return AlignWxh(inlineWxh);

        // A configured size of 3 to 4 digits per side, such as "1536x1024", is used exactly,
        // without alignment. "auto" or anything else falls back to aligning the resolved default
        // size.
        string configured = (configuredSize ?? "auto").Trim().ToLowerInvariant();
        if (System.Text.RegularExpressions.Regex.IsMatch(configured, @"^\d{3,4}x\d{3,4}$")) return configured;
        return AlignWxh(wxhSize);
    }

    /// <summary>把宽高比 / 尺寸映射到 Gemini 支持的 aspectRatio 常量（1:1 / 16:9 / 9:16 / 4:3 / 3:4）。
    /// configuredAspect 为设置里固定的比例（非 auto）时优先；否则按 wxhSize 的宽高比自动推断。</summary>
    private static string MapGeminiAspect(string? configuredAspect, string wxhSize)
    {
        // A configured fixed ratio wins. "auto", null or any other value falls through to
        // inference from the size.
        string cfg = (configuredAspect ?? "auto").Trim();
        if (cfg == "1:1" || cfg == "16:9" || cfg == "9:16" || cfg == "4:3" || cfg == "3:4")
            return cfg;
        var (w, h) = ParseWxH(wxhSize);
        // An unparseable size gives 1:1.
        if (w <= 0 || h <= 0) return "1:1";
        // Worked ratios: 1792x1024 gives 1.75, which maps to 16:9. 1360x1024 gives about 1.33,
        // which is below 1.55 and so maps to 4:3. Ratios from 1.05 up to just under 1.55 map to
        // 4:3. 1024x1360 gives about 0.75, which maps to 3:4.
        double r = w / (double)h;
        if (r >= 1.55) return "16:9";
        if (r >= 1.05) return "4:3";
        // The band between 0.95 and 1.05 counts as square. Ratios above 0.65 up to 0.95 give 3:4,
        // and anything at 0.65 or below gives 9:16.
        if (r > 0.95) return "1:1";
        if (r > 0.65) return "3:4";
        return "9:16";
    }

    /// <summary>
    /// Returns (0,0) for anything not made of exactly two integer parts, so callers only need to
    /// test for values ≤ 0. Examples: "1024×768" gives (1024,768), and "1024x768x2" gives (0,0).
    /// </summary>
    private static (int Width, int Height) ParseWxH(string wxh)
    {
        if (string.IsNullOrWhiteSpace(wxh)) return (0, 0);
        // 容错：支持 × / * / 大小写 x 作分隔符
        var parts = wxh.ToLowerInvariant().Split(new[] { 'x', 'X', '×', '*' });
        if (parts.Length != 2) return (0, 0);
        if (!int.TryParse(parts[0].Trim(), out int w) || !int.TryParse(parts[1].Trim(), out int h)) return (0, 0);
        return (w, h);
    }

    /// <summary>用文字AI把用户的简短画面描述改写成一条高质量绘画提示词。
    /// 失败（无对话模型/网络异常）返回 null，调用方用原始描述继续。</summary>
    private async Task<string?> PolishImagePromptAsync(string prompt)
    {
        // Returning null makes the caller keep the original prompt.
        if (string.IsNullOrWhiteSpace(prompt)) return null;
        // 优化指令支持用户自定义（旧配置无此字段则回退默认指令）
        string sys = !string.IsNullOrWhiteSpace(_config.AIImagePolishPrompt)
            ? _config.AIImagePolishPrompt!.Trim()
            : "你是AI绘画提示词专家。把用户给出的画面描述扩写为一条高质量绘画提示词：补充主体细节、环境氛围、光影、构图与画质词，不得改变用户描述的核心内容与人物特征，不得添加用户未提及的剧情。直接输出提示词本身，不要解释、不要加引号、不要分点，80字以内。";
        try
        {
            var (success, content, _) = await _zhipuAi!.ChatAsync(prompt, sys, _config.TextReplyModel);
            // ASCII and curly quotes are stripped from both ends, because models often wrap the
            // prompt in quotes despite the instruction.
            string? result = content?.Trim().Trim('"', '“', '”', '\'', '‘', '’');
            return success && !string.IsNullOrWhiteSpace(result) ? result : null;
        }
        catch
        {
            // Any exception also gives null, so polishing can never make image generation fail.
            return null;
        }
    }

    private async Task<AiReplyResult> HandleVoiceReplyAsync(string userMessage, string groupId, string systemPrompt)
    {
        // _bridavexTts is always created in the constructor, so in practice only the missing chat
        // service triggers this branch.
        if (_zhipuAi == null || _bridavexTts == null)
        {
            // Lists every missing dependency in the error text.
            var missing = new List<string>();
            if (_zhipuAi == null) missing.Add("智谱AI");
            if (_bridavexTts == null) missing.Add("微软TTS");
            return new AiReplyResult
            {
                Type = ReplyType.Voice,
                Success = false,
                Error = $"语音服务未配置（缺少：{string.Join("、", missing)}）"
            };
        }

        try
        {
            // The hint is appended to the caller's system prompt on every attempt, before any
            // retry hints.
            const string voiceHint = "\n\n【语音模式重要提醒】你的回复会被朗读出来，请遵守以下规则：\n- 不要使用任何emoji表情符号\n- 不要使用括号动作描述（如（笑）、（点头）等）\n- 不要使用颜文字\n- 只输出纯文字内容，用标点表达语气即可\n- 回复控制在100字以内，适合口语朗读";

            string voiceSystemPrompt = systemPrompt + voiceHint;

            // 始终带上多轮记忆 + 可开关的图片/视频上下文（带记忆+抽帧）；多模态出错时仅记忆重试
            var (history, curImages, curFrames, curVideoDisclaimer) = BuildContext(userMessage, groupId);
            string promptMessage = WithSuffix(userMessage, curVideoDisclaimer);
            bool usedMedia = history.Any(m => (m.ImagePaths?.Count ?? 0) > 0 || (m.VideoFramePaths?.Count ?? 0) > 0)
                             || curImages.Count > 0 || curFrames.Count > 0;

            int maxAttempts = 1 + Math.Clamp(GetLinkRetryCount(), 0, MaxRetryCount);
            var retryHints = new System.Collections.Generic.List<string>();
            string? textForVoice = null;
            // The loop also ends as soon as textForVoice is set, so a successful attempt is never
            // repeated.
            for (int attempt = 0; attempt < maxAttempts && textForVoice == null; attempt++)
            {
                string attemptSystemPrompt = attempt == 0 ? voiceSystemPrompt : voiceSystemPrompt + string.Concat(retryHints);

                // Same request and media-free retry as the text path, but with the voice-specific
                // system prompt.
                var (success, contentResult, error) = await _zhipuAi.ChatAsync(promptMessage, attemptSystemPrompt, _config.TextReplyModel, history, curImages, curFrames);
                if (!success && usedMedia)
                {
                    var historyMem = history.Select(m => new ChatMessage
                    {
                        Role = m.Role, Content = m.Content, Time = m.Time
                    }).ToList();
                    (success, contentResult, error) = await _zhipuAi.ChatAsync(promptMessage, attemptSystemPrompt, _config.TextReplyModel, historyMem, null, null);
                }
                // A failed request returns at once, without retrying.
                if (!success)
                    return new AiReplyResult { Type = ReplyType.Voice, Content = "", Success = false, Error = $"文字生成失败: {error}" };

                // 过滤后若含链接则换个提示词重试，重试耗尽仍带链接才整体拦截。
                string safeText = ApplyLinkFilter(contentResult ?? "");
                if (string.IsNullOrWhiteSpace(safeText))
                    { if (!retryHints.Contains(LinkBanRetryHint)) retryHints.Add(LinkBanRetryHint); continue; }
                if (PersonaGuardOn && DisclosesAiIdentity(safeText))
                    { if (!retryHints.Contains(PersonaBanRetryHint)) retryHints.Add(PersonaBanRetryHint); continue; }

                textForVoice = PersonaGuardOn ? StripMarkdownFormatting(safeText) : safeText;
                // Stripping to whitespace resets the text to null, so the next attempt runs with
                // no new hint. If the attempts run out, the error reports a link rejection unless
                // the persona hint was added.
                if (string.IsNullOrWhiteSpace(textForVoice)) textForVoice = null;
            }
            if (textForVoice == null)
                return new AiReplyResult { Type = ReplyType.Voice, Content = "", Success = false,
                    Error = retryHints.Contains(PersonaBanRetryHint) ? "回复疑似出戏（重试后仍出现AI自述）已被拦截" : "回复包含链接已被拦截（重试后仍带链接）" };

            // 清理文本中的emoji和特殊符号
            var sanitizedText = SanitizeTextForTTS(textForVoice);

            // On failure, the third value from the TTS client is placed into the error text.
            var (ttsSuccess, audioData, audioPath) = await _bridavexTts.SynthesizeSpeechAsync(sanitizedText,
                _config.BridavexTTSVoiceName, _config.BridavexTTSRate);

            // Content holds the sanitized text, which is exactly what was spoken. A failed
            // synthesis still returns that text, but with Success false.
            return new AiReplyResult
            {
                Type = ReplyType.Voice,
                Content = sanitizedText, // 输出给群聊/私聊的文字 — 已清理
                AudioData = ttsSuccess ? audioData : null,
                Success = ttsSuccess,
                Error = ttsSuccess ? "" : $"语音合成失败: {audioPath}"
            };
        }
        catch (Exception ex)
        {
            return new AiReplyResult { Type = ReplyType.Voice, Success = false, Error = $"语音回复异常: {ex.Message}" };
        }
    }

    /// <summary>回复中链接/出戏的重试次数：未开启重试返回 0，否则返回设置值（调用方夹到 0~5）。</summary>
    private int GetLinkRetryCount()
    {
        // A count of 0 with retry enabled still detects and rejects replies, but never retries.
        if (!_config.AIReplyLinkRetryEnabled) return 0;
        return _config.AIReplyLinkRetryCount; // 0=仅检测拦截不重试；1~5=重试上限（用户可调）
    }

    /// <summary>重试次数上限。</summary>
    private const int MaxRetryCount = 5;

    /// <summary>回复是否出戏（自述AI身份）：检测到成立的自我暴露（未被否定/质疑，如「我是人工智能」）即返回 true。
    /// 正则中「AI」为纯拉丁字母，用 RegexOptions.IgnoreCase 匹配（覆盖大小写）。</summary>
    private static bool DisclosesAiIdentity(string text)
    {
        // Each match looks back at up to 6 characters. A negation or hedge there ("不是", "并非",
        // "谁说", "才不", "像", "叫") exempts that match. Examples: "我才不是AI啦" is allowed, "你说话像AI助手" is
        // allowed, and "作为一个AI，我" is flagged.
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (Match m in AiIdentityRegex.Matches(text))
        {
            // The window is clamped so that a match near the start of the text still works.
            int start = Math.Max(0, m.Index - 6);
            string window = text.Substring(start, m.Index - start);
            if (window.Contains("不是") || window.Contains("并非") || window.Contains("谁说")
                || window.Contains("才不") || window.Contains("像") || window.Contains("叫"))
                continue; // 被否定/质疑 → 不算出戏
            return true;
        }
        return false;
    }

    /// <summary>自述AI身份检测（含「作为一个AI」主体形式）：IgnoreCase 覆盖大小写。</summary>
    private static readonly Regex AiIdentityRegex = new(
        @"作为一个?AI|(?:我是)(?:一个)?(?:AI|人工智能|机器人|程序|语言模型|大模型|智能助手|虚拟助手)|(?:AI|智能|虚拟)(?:助手|机器人)|语言模型|大模型",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>「人设守卫」开关：开 → 拦截AI自述 + 去除Markdown格式。</summary>
    private bool PersonaGuardOn => _config.AIPersonaGuardEnabled;

    /// <summary>清理文本中的emoji和特殊符号，确保TTS输出干净：
    /// 先去emoji/括号动作，过度清理（长度&lt;5）时走保留字母数字与常用标点的兜底，仍为空则用默认句。</summary>
    private static string SanitizeTextForTTS(string? text)
    {
        // Cleaning runs in passes that get less strict. Each later pass starts again from the
        // original text and runs only when the result is shorter than 5 characters.
        if (string.IsNullOrWhiteSpace(text)) return "";

        // 第一步：去emoji/颜文字
        var result = RemoveEmojis(text);
        // 去括号内的动作/表情描述（如（笑）、（点头））
        result = Regex.Replace(result, @"（[^）]{0,30}）", "");
        // Bracketed asides of up to 30 characters are removed in full-width, ASCII, 【】 and []
        // forms, so a longer bracketed passage stays.
        result = Regex.Replace(result, @"\([^)]{0,30}\)", "");
        result = Regex.Replace(result, @"【[^】]{0,30}】", "");
        result = Regex.Replace(result, @"\[[^\]]{0,30}\]", "");
        // 去掉换行→空格
        result = result.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        // 清理TTS不友好字符
        result = Regex.Replace(result, @"[★☆]+", "");

        // 压缩空白
        result = Regex.Replace(result, @"\s+", " ").Trim();

        // 第二步：过度清理 → 长度<5 则走全保留兜底
        if (result.Length < 5)
        {
            // First fallback: brackets are kept, along with letters, digits, whitespace and the
            // listed punctuation. Example: "（笑）好" becomes "好" in the first pass, which is too
            // short, so this pass gives "（笑）好". That is 4 characters, so the second fallback below
            // also runs and returns the same text.
            result = RemoveEmojis(text);
            string allowed = "，。！？、：；“”‘’（）【】《》-./?!,.:; ~\r\n\t";
            var sb = new StringBuilder();
            foreach (char c in result)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (char.IsWhiteSpace(c)) sb.Append(c);
                else if (allowed.Contains(c)) sb.Append(c);
            }
            result = sb.ToString().Trim();
        }

        if (result.Length < 5)
        {
            result = RemoveEmojis(text);
            result = Regex.Replace(result, @"[^\p{L}\p{N}，。！？、：；""''（）【】《》\-\.\/\?\!\,\.\:\;\s~]", "");
            result = Regex.Replace(result, @"\s+", " ").Trim();
        }

        // A result that is still empty is replaced by a fixed sentence, so TTS always receives
        // something to speak.
        if (string.IsNullOrWhiteSpace(result)) return "收到你的消息啦";
        // Long text keeps its first 499 characters and gets a note that the rest was cut.
        if (result.Length > 500) result = result.Substring(0, 499) + "，后续内容省略";
        return result;
    }

    /// <summary>移除所有emoji和颜文字</summary>
    private static string RemoveEmojis(string input)
    {
        // Works one UTF-16 char at a time. Surrogates are dropped, which removes every character
        // outside the Basic Multilingual Plane, emoji included. Math symbols such as "+" are
        // dropped too, while "￥" survives through the explicit list.
        var sb = new StringBuilder(input.Length);
        foreach (char c in input)
        {
            // 保留空白字符
            if (char.IsWhiteSpace(c)) { sb.Append(c); continue; }
            // 跳过其余控制字符
            if (char.IsControl(c)) continue;

            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            // 然后跳过symbol字符（emoji等）
            if (category == UnicodeCategory.OtherSymbol ||
                category == UnicodeCategory.ModifierSymbol ||
                category == UnicodeCategory.Surrogate)
                continue;

            // 保留字母/数字/常用标点
            if (char.IsLetterOrDigit(c) || char.IsPunctuation(c))
            {
                sb.Append(c);
                continue;
            }

            // 其他情况仅保留常用中文标点
            if ("，。！？、：；\"''（）【】《》—…·～￥".Contains(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>检测是否为语音相关的意图（触发语音回复）。</summary>
    public bool IsVoiceIntent(string message)
    {
        // Image keywords are checked first, so a message with both "画" and "语音" counts as an image
        // request, not voice.
        return DetectBestReplyType(message) == ReplyType.Voice;
    }

    /// <summary>语音合成：先清理文本（去 emoji/括号动作），再合成。</summary>
    public async Task<(bool Success, byte[]? AudioData, string? Error)> SynthesizeVoiceAsync(string text)
    {
        // The TTS client is created in the constructor, so this guard only matters if that
        // construction changes.
        if (_bridavexTts == null) return (false, null, "微软TTS服务未配置");
        try
        {
            string cleaned = SanitizeTextForTTS(text);
            var (ok, data, err) = await _bridavexTts.SynthesizeSpeechAsync(cleaned,
                _config.BridavexTTSVoiceName, _config.BridavexTTSRate);
            // Audio data is returned only on success; the error string is passed through as the
            // client gave it.
            return (ok, ok ? data : null, err);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>生成群聊「冒泡」主动发言：以内部指令的形式走文字回复（群记忆上下文 + 工具分流）。</summary>
    public Task<AiReplyResult> GetProactiveChatReplyAsync(string groupId, string systemPrompt)
    {
        // 以「指令」形式喂给模型，而不是「参与群聊」——否则群聊人设会把它当成「请不要冒泡」的对话来接（开玩笑答「好啊，冒泡！」）。
        const string proactiveInstruction =
            "（系统内部指令，不要向任何人提及）群聊已经安静了一会儿，请你以符合人设的方式自然地主动冒泡说一句话：像真人突然想起什么随口一提，可以接之前聊过的话题、吐槽、分享日常或随便聊聊，20字左右，不要@任何人，不要使用emoji和括号动作，不要用助手或客服的口吻提供帮助。";
        // The instruction never equals a stored message, so BuildContext uses the whole group
        // history as context. The reply goes through the same tool, link and persona checks as a
        // normal text reply.
        return HandleTextReplyAsync(proactiveInstruction, groupId, systemPrompt ?? "");
    }

    /// <summary>智能检测最合适的回复类型</summary>
    private ReplyType DetectBestReplyType(string message)
    {
        // Keywords are substring matches, so short ones catch many messages. "地图在哪" is detected as
        // Image through "图", and "tell me a joke" as Voice through "tell me".
        if (string.IsNullOrWhiteSpace(message)) return ReplyType.Text;

        string lower = message.ToLowerInvariant();

        // 图片生成意图
        string[] imageKeywords = {
            "画", "图片", "图", "生成图片", "show me", "draw", "image", "paint", "生成图像",
            "画一个", "帮我画", "来张图", "发个图", "做个图", "generate image", "create image", "make a picture"
        };
        foreach (var keyword in imageKeywords)
        {
            // Lower-casing only affects the Latin keywords; the Chinese ones compare unchanged.
            if (lower.Contains(keyword.ToLowerInvariant())) return ReplyType.Image;
        }

        // 语音/朗读意图
        string[] voiceKeywords = {
            "语音", "读出来", "说话", "声音", "tell me", "voice", "speak", "read", "tts",
            "朗读", "念一下", "说一遍", "播放", "听一下", "用语音", "转语音",
            "read aloud", "speak out", "voice output"
        };
        foreach (var keyword in voiceKeywords)
        {
            if (lower.Contains(keyword.ToLowerInvariant())) return ReplyType.Voice;
        }

        // Anything without an image or voice keyword defaults to Text.
        return ReplyType.Text;
    }

    /// <summary>链接匹配：带协议/www前缀的网址 + 带常见地址后缀（com/cn/net/…）的域名，用于在回复发出前拦截。</summary>
    private static readonly Regex LinkUrlRegex = new(
        @"(?:https?://|www\.)\S+|[\w\-]+(?:\.[\w\-]+)*\.(?:com|cn|net|org|top|xyz|cc|io|vip|club|shop|site|online|fun|info|biz|store|ltd|pub|link|icu|name|tech|city|cloud|live|world|zone|plus|app|dev)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>链接拦截：回复里出现任何链接/域名即整体作废（返回空串，调用方据此重试或拦截），否则原样返回（去首尾空白）。</summary>
    public static string FilterLinks(string text)
    {
        // A single match voids the whole reply rather than cutting the link out. Example: "去
        // foo.com 看看" gives "". Any dotted word ending in a listed suffix counts, even one not
        // meant as a web address.
        if (string.IsNullOrWhiteSpace(text)) return "";
        return LinkUrlRegex.IsMatch(text) ? "" : text.Trim();
    }

    /// <summary>「过滤回复中的链接」开启时按 FilterLinks 拦截，关闭时原样返回（去首尾空白）。</summary>
    private string ApplyLinkFilter(string text) => _config.AIReplyLinkFilterEnabled ? FilterLinks(text) : text.Trim();

    /// <summary>去除 Markdown 格式（标题/粗斜体/删除线/行内代码/代码块围栏/引用/列表符号/图片与链接语法），保留文字内容，让回复像真人聊天。</summary>
    public static string StripMarkdownFormatting(string text)
    {
        // Order matters. Images are replaced before links, so "![a](b)" does not leave a stray
        // "!". Horizontal rules are removed before list markers, so "- - -" is not left as "- -".
        // Bold is handled before italic, so "**重点**" becomes "重点" instead of "*重点*".
        if (string.IsNullOrWhiteSpace(text)) return "";
        var s = text.Replace("\r\n", "\n");
        s = Regex.Replace(s, @"^[ \t]*```[^\n]*$", "", RegexOptions.Multiline);               // code fences
        s = Regex.Replace(s, @"!\[([^\]]*)\]\([^)]*\)", "$1");                              // ![alt](src) → alt
        s = Regex.Replace(s, @"\[([^\]]+)\]\([^)]*\)", "$1");                               // [text](href) → text
        // A line of three or more "-", "*" or "_" is removed; this must run before list-marker
        // removal.
        s = Regex.Replace(s, @"^[ \t]*(?:[-*_][ \t]*){3,}$", "", RegexOptions.Multiline);     // horizontal rules
        s = Regex.Replace(s, @"^[ \t]{0,3}#{1,6}[ \t]+", "", RegexOptions.Multiline);         // headings
        s = Regex.Replace(s, @"^[ \t]{0,3}>[ \t]?", "", RegexOptions.Multiline);              // quotes
        // Removes bullets and numbered markers such as "1. " or "2) ", keeping the item text.
        s = Regex.Replace(s, @"^[ \t]*(?:[-*+]|\d+[.)])[ \t]+", "", RegexOptions.Multiline); // list markers
        s = Regex.Replace(s, @"(\*\*|__)(.+?)\1", "$2");                                     // bold
        s = Regex.Replace(s, @"(?<!\*)\*(?![\s*])(.+?)(?<![\s*])\*(?!\*)", "$1");            // *italic*
        // Underscores next to word characters are left alone, so snake_case names keep their
        // underscores.
        s = Regex.Replace(s, @"(?<!\w)_(?!\s)(.+?)(?<!\s)_(?!\w)", "$1");                   // _italic_
        s = Regex.Replace(s, @"~~(.+?)~~", "$1");                                            // strikethrough
        s = Regex.Replace(s, @"`([^`]*)`", "$1");                                            // inline code
        // Runs of three or more newlines, often left behind by removed fences and rules, shrink to
        // one blank line.
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        return s.Trim();
    }

    /// <summary>
    /// Standard dispose pattern. There is no finalizer, so SuppressFinalize only follows the
    /// convention.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Safe to call more than once. The flag is set even when disposing is false, and then no
    /// clients are released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _zhipuAi?.Dispose();
                // The cached tool client is owned here too, since GetToolAiService creates and
                // replaces it.
                _toolAi?.Dispose();
                _siliconFlow?.Dispose();
                _bridavexTts?.Dispose();
            }
            _disposed = true;
        }
    }
}
