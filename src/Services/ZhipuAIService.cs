/*
 * Wraps an OpenAI-compatible chat-completions endpoint behind one HttpClient that carries a bearer
 * key, with a configurable URL that falls back to a fixed default endpoint. Callers get four kinds
 * of request. Plain chat can carry images and video frames. A tool-calling loop runs the weather,
 * time and search invokers locally and feeds their text back to the model. A streaming variant
 * pushes text deltas to a callback. Text and image moderation turn the model's reply into a 0 to
 * 100 violation score. Every request method first checks the key and passes the model name through
 * NormalizeModel, which pins models to a short allowlist only when the URL equals the default.
 * Public methods report failures as tuples with a message instead of throwing, and the instance
 * owns its HttpClient until Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// One instance holds one HttpClient for its whole life, so the key and URL are fixed at
    /// construction; build a new instance to change either, and call Dispose when finished.
    /// </summary>
    public class ZhipuAIService : IDisposable
    {
        /// <summary>
        /// Shared by every request method; its 60-second Timeout is what the TaskCanceledException
        /// handlers below report as a timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Kept only so each method can refuse to send when it is null or empty; the header itself
        /// is set once in the constructor.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Full chat-completions URL produced by NormalizeBaseUrl; compared with DefaultBaseUrl to
        /// decide how model names are treated.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Set by Dispose(bool) so repeated Dispose calls release the client only once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Used when no URL is given, and also the value whose case-insensitive match switches
        /// NormalizeModel to its allowlist and makes IsZhipuOfficial true.
        /// </summary>
        private const string DefaultBaseUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions";

        public ZhipuAIService(string apiKey, string baseUrl = null)
        {
            // The bearer header is added even for an empty key; each request method then returns a
            // "not configured" error before anything is sent.
            _httpClient = new HttpClient { Timeout = System.TimeSpan.FromSeconds(60) };
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
            _apiKey = apiKey;
            _baseUrl = NormalizeBaseUrl(baseUrl);
        }

        private static string NormalizeBaseUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return DefaultBaseUrl;
            }

            baseUrl = baseUrl.Trim();
            if (!baseUrl.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) &&
                !baseUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "https://" + baseUrl;
            }

            // The suffix check ignores case, so an existing /Chat/Completions is left alone rather
            // than appended a second time.
            if (!baseUrl.EndsWith("/chat/completions", System.StringComparison.OrdinalIgnoreCase))
            {
                if (baseUrl.EndsWith("/"))
                {
                    // TrimEnd removes every trailing slash, so a value ending in // and one ending
                    // in / both end up with a single /chat/completions.
                    baseUrl = baseUrl.TrimEnd('/') + "/chat/completions";
                }
                else
                {
                    baseUrl = baseUrl + "/chat/completions";
                }
            }

            return baseUrl;
        }

        /// <summary>
        /// 判断当前是否为智谱官方接口
        /// </summary>
        public bool IsZhipuOfficial =>
            _baseUrl.Equals(DefaultBaseUrl, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 发送聊天消息
        /// 支持智谱 GLM-4 系列模型
        /// </summary>
        /// <param name="userMessage">用户消息</param>
        /// <param name="systemPrompt">系统提示词</param>
        /// <param name="model">模型名称</param>
        /// <param name="history">历史对话记录；可通过 ChatMessage.ImagePaths 携带图片（多模态）</param>
        /// <param name="currentUserImages">当前这条用户消息携带的图片本地路径列表，可空</param>
        /// <param name="currentUserVideoFrames">当前这条用户消息携带的视频关键帧本地路径列表，可空；会在图片之前一起发给AI</param>
        /// <returns>AI回复内容</returns>
        public async Task<(bool success, string response, string errorMessage)> ChatAsync(
            string userMessage,
            string systemPrompt = "",
            string model = "glm-4v-flash",
            System.Collections.Generic.IEnumerable<ChatMessage> history = null,
            System.Collections.Generic.IEnumerable<string> currentUserImages = null,
            System.Collections.Generic.IEnumerable<string> currentUserVideoFrames = null)
        {
            // Paths that do not exist on disk are dropped here, before the emptiness check, so a
            // message made only of missing files counts as empty.
            var imagePaths = (currentUserImages ?? System.Linq.Enumerable.Empty<string>())
                                .Where(File.Exists).ToList();
            var videoFrames = (currentUserVideoFrames ?? System.Linq.Enumerable.Empty<string>())
                                .Where(File.Exists).ToList();
            // 图片、视频可以单独存在：仅发图/仅发视频时 userMessage 允许为空
            if (string.IsNullOrWhiteSpace(userMessage) && imagePaths.Count == 0
                && videoFrames.Count == 0)
            {
                return (false, "", "用户消息不能为空");
            }

            // Checked after the message check, so an empty message reports that error first even
            // when no key is set.
            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, "", "AI API Key 未配置（文字回复设置中填写）");
            }

            // Reassigning the parameter means even the default glm-4v-flash goes through the
            // check. On the default endpoint, any name outside the allowlist becomes glm-4v-flash.
            model = NormalizeModel(model);

            try
            {
                // Messages go in protocol order: optional system prompt first, then history, and
                // the current user turn last.
                var messages = new JArray();

                if (!string.IsNullOrWhiteSpace(systemPrompt))
                {
                    messages.Add(new JObject { ["role"] = "system", ["content"] = systemPrompt });
                }

                // 历史对话：设到消息数组中
                if (history != null)
                {
                    foreach (var h in history)
                    {
                        // Entries with no role are skipped, as are entries with neither text nor
                        // media, so empty turns never reach the request.
                        if (string.IsNullOrWhiteSpace(h.Role)) continue;
                        bool hasMedia = (h.ImagePaths?.Count > 0) ||
                                        (h.VideoFramePaths?.Count > 0);
                        if (string.IsNullOrWhiteSpace(h.Content) && !hasMedia) continue;

                        // 历史记录中只有「用户带附件的消息」以 array/多模态结构拼回去
                        if (h.Role == "user" && hasMedia)
                        {
                            // Each attachment becomes its own image_url part, with the text part
                            // last; AddImagePart adds nothing for files that are gone or
                            // unreadable.
                            var parts = new JArray();
                            // 视频帧排在图片之前（与当前消息保持一致的约定）
                            if (h.VideoFramePaths != null)
                            {
                                foreach (var vp in h.VideoFramePaths)
                                {
                                    AddImagePart(parts, vp);
                                }
                            }
                            if (h.ImagePaths != null)
                            {
                                foreach (var p in h.ImagePaths)
                                {
                                    AddImagePart(parts, p);
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(h.Content))
                            {
                                parts.Add(new JObject { ["type"] = "text", ["text"] = h.Content });
                            }
                            // If every attachment failed to load and there is no text, the entry
                            // is dropped instead of sending an empty content array.
                            if (parts.Count == 0) continue;
                            messages.Add(new JObject { ["role"] = "user", ["content"] = parts });
                        }
                        else
                        {
                            // Every other entry, assistant turns included, is sent as plain string
                            // content; media paths on non-user entries are not included.
                            messages.Add(new JObject
                            {
                                ["role"] = h.Role,
                                ["content"] = h.Content
                            });
                        }
                    }
                }

                // 当前用户消息：若携带图片（含视频关键帧），改为 vision 多段结构
                if (imagePaths.Count > 0 || videoFrames.Count > 0)
                {
                    // Each frame or image is read and Base64-encoded at this point, so large or
                    // numerous attachments make the request body large.
                    var contentParts = new JArray();
                    // 视频关键帧排在最前，图片在后
                    foreach (var vp in videoFrames)
                    {
                        AddImagePart(contentParts, vp);
                    }
                    foreach (var p in imagePaths)
                    {
                        AddImagePart(contentParts, p);
                    }
                    if (!string.IsNullOrWhiteSpace(userMessage))
                    {
                        contentParts.Add(new JObject { ["type"] = "text", ["text"] = userMessage });
                    }
                    messages.Add(new JObject { ["role"] = "user", ["content"] = contentParts });
                }
                else
                {
                    // Without attachments the user turn is plain string content, the same shape
                    // that history text turns use.
                    messages.Add(new JObject { ["role"] = "user", ["content"] = userMessage });
                }

                // Sampling values are the same for every chat call; only model and messages vary.
                var requestBody = new JObject
                {
                    ["model"] = model,
                    ["messages"] = messages,
                    ["temperature"] = 0.7,
                    ["top_p"] = 0.9,
                    ["max_tokens"] = 4096
                };

                var content = new StringContent(requestBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

                // No cancellation token is passed, so this await can only be cancelled by the
                // HttpClient timeout, which surfaces as TaskCanceledException below.
                var response = await _httpClient.PostAsync(_baseUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // 尝试从 JSON 返回里读出更可读的错误码
                    try
                    {
                        // An error body shaped as error.code and error.message yields both. A
                        // missing code falls back to the HTTP status name, and a missing message
                        // falls back to the raw body.
                        var errObj = JObject.Parse(responseString);
                        string code = errObj["error"]?["code"]?.ToString()
                                   ?? response.StatusCode.ToString();
                        string msg = errObj["error"]?["message"]?.ToString() ?? responseString;
                        return (false, "", $"API错误 [{code}]: {msg}");
                    }
                    catch
                    {
                        // Reached when the error body is not JSON. Only the first 200 characters
                        // are kept, and Math.Min keeps Substring in range for shorter bodies.
                        return (false, "", $"HTTP错误: {(int)response.StatusCode} - {responseString.Substring(0, System.Math.Min(200, responseString.Length))}");
                    }
                }

                var responseObj = JObject.Parse(responseString);
                var choices = responseObj["choices"];
                // A missing or empty choices array is a failure, but a choice without message
                // content still returns success with an empty string.
                if (choices == null || !choices.HasValues)
                {
                    return (false, "", "API返回结果为空");
                }

                // Only the first choice is read; any further choices are ignored.
                var firstChoice = choices[0];
                string aiResponse = firstChoice["message"]?["content"]?.ToString() ?? "";

                return (true, aiResponse, "");
            }
            catch (TaskCanceledException)
            {
                // Caught before the general Exception handler; since no token is passed, this
                // means the 60-second client timeout.
                return (false, "", "请求超时（60秒），请稍后重试");
            }
            catch (HttpRequestException ex)
            {
                return (false, "", $"网络请求失败: {ex.Message}");
            }
            catch (JsonException)
            {
                // A success response whose body is not valid JSON lands here.
                return (false, "", "解析响应JSON失败");
            }
            catch (System.Exception ex)
            {
                return (false, "", $"未知错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 带联网工具的聊天（OpenAI 兼容 function calling）。
        /// 模型会按需自行调用 web_search 获取最新信息。
        /// </summary>
        public async Task<(bool success, string response, string errorMessage)> ChatWithToolsAsync(
            string userMessage,
            string systemPrompt,
            string model = "glm-4-flash",
            System.Collections.Generic.IEnumerable<ChatMessage> history = null,
            bool enableWebSearch = true,
            bool enableWeather = true,
            bool enableTime = true,
            int maxToolRounds = 3,
            string customSearchUrl = null,
            string customSearchKey = null,
            string customSearchModel = null,
            string customWeatherUrl = null,
            string customWeatherKey = null,
            string customWeatherFormat = "wttr")
        {
            // Unlike ChatAsync, an empty userMessage is not rejected on this path; it is sent as
            // an empty user turn.
            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, "", "AI API Key 未配置（文字回复设置中填写）");
            }

            // The default glm-4-flash is not in NormalizeModel's allowlist, so on the default
            // endpoint this request goes out as glm-4v-flash.
            model = NormalizeModel(model);

            // 启用的工具集
            bool useCustomSearch = !string.IsNullOrWhiteSpace(customSearchUrl);
            // 联网工具为空：强制关闭 web_search（不调用官方接口）
            bool webSearchEnabled = enableWebSearch && useCustomSearch;

            try
            {
                var messages = new JArray();
                if (!string.IsNullOrWhiteSpace(systemPrompt))
                {
                    messages.Add(new JObject { ["role"] = "system", ["content"] = systemPrompt });
                }
                if (history != null)
                {
                    foreach (var h in history)
                    {
                        // History here is text only: entries with blank content are skipped even
                        // if they carry images or video frames.
                        if (string.IsNullOrWhiteSpace(h.Role) || string.IsNullOrWhiteSpace(h.Content)) continue;
                        messages.Add(new JObject { ["role"] = h.Role, ["content"] = h.Content });
                    }
                }
                // The current message is always plain string content; this path sends no
                // attachments.
                messages.Add(new JObject { ["role"] = "user", ["content"] = userMessage });

                // 组装工具定义
                var tools = new JArray();
                // web_search is offered only when enableWebSearch is true and customSearchUrl is
                // non-blank. The same flag guards the switch below, so with no URL the tool is
                // neither advertised nor executed.
                if (webSearchEnabled)
                {
                    tools.Add(new JObject
                    {
                        ["type"] = "function",
                        ["function"] = new JObject
                        {
                            ["name"] = "web_search",
                            ["description"] = "联网搜索最新资讯（新闻/热搜/实时信息），返回相关网页摘要",
                            ["parameters"] = new JObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JObject
                                {
                                    ["query"] = new JObject { ["type"] = "string", ["description"] = "搜索关键词" }
                                },
                                ["required"] = new JArray { "query" }
                            }
                        }
                    });
                }
                // The weather and time tools need no URL; the custom weather settings are passed
                // unchanged to WeatherToolInvoker when the model calls get_weather.
                if (enableWeather)
                {
                    tools.Add(new JObject
                    {
                        ["type"] = "function",
                        ["function"] = new JObject
                        {
                            ["name"] = "get_weather",
                            ["description"] = "查询指定城市的天气：实时温度/体感/天气状况/湿度/风力，以及今日最高最低气温和明后两天预报。问气温、最低/最高温度、下雨下雪等都用此工具",
                            ["parameters"] = new JObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JObject
                                {
                                    ["city"] = new JObject { ["type"] = "string", ["description"] = "城市名，如：北京、上海、Tokyo" }
                                },
                                ["required"] = new JArray { "city" }
                            }
                        }
                    });
                }
                // get_time declares no required fields, so the model may call it with empty
                // arguments.
                if (enableTime)
                {
                    tools.Add(new JObject
                    {
                        ["type"] = "function",
                        ["function"] = new JObject
                        {
                            ["name"] = "get_time",
                            ["description"] = "查询当前真实日期时间：公历日期、星期、时分、农历日期与生肖、当天节日。问几点、几号、星期几、农历、节日、放假等问题时必须调用（模型自身不知道现在的日期时间）",
                            ["parameters"] = new JObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JObject
                                {
                                    ["date"] = new JObject
                                    {
                                        ["type"] = "string",
                                        ["description"] = "要查的日期，可选：今天/明天/后天/昨天 或 YYYY-MM-DD，默认今天"
                                    }
                                }
                            }
                        }
                    });
                }

                // round counts finished tool rounds, and the loop runs while round is at most
                // Max(1, maxToolRounds). The default 3 therefore permits up to four requests. Zero
                // or a negative value still permits two, and the last of them must return a final
                // answer.
                int round = 0;
                while (round <= System.Math.Max(1, maxToolRounds))
                {
                    var requestBody = new JObject
                    {
                        ["model"] = model,
                        ["messages"] = messages,
                        ["temperature"] = 0.7,
                        ["top_p"] = 0.9,
                        ["max_tokens"] = 4096
                    };
                    // The tools key is left out when every tool is disabled, so the request is
                    // then an ordinary chat completion.
                    if (tools.Count > 0)
                    {
                        requestBody["tools"] = tools;
                    }

                    // using var disposes the content and response at the end of each iteration,
                    // before the next round builds fresh ones.
                    using var content = new StringContent(requestBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    using var response = await _httpClient.PostAsync(_baseUrl, content);
                    var responseString = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        // No error-body parsing on this path: only the status name and the first
                        // 200 characters of the body are returned.
                        return (false, "", $"API错误 [{response.StatusCode}]: {responseString.Substring(0, System.Math.Min(200, responseString.Length))}");
                    }

                    var responseObj = JObject.Parse(responseString);
                    // The null-conditional index avoids a throw when choices is missing. An empty
                    // choices array makes the JArray indexer throw, which the outer catch reports.
                    var choice = responseObj["choices"]?[0];
                    var msg = choice?["message"];
                    if (msg == null)
                    {
                        return (false, "", "API返回结果为空");
                    }

                    // A reply without a non-empty tool_calls array is taken as the final answer,
                    // and its content is returned even when empty.
                    var toolCalls = msg["tool_calls"] as JArray;
                    if (toolCalls == null || !toolCalls.HasValues)
                    {
                        // 模型已产出最终回答
                        return (true, msg["content"]?.ToString() ?? "", "");
                    }

                    // 将助手的工具调用沉淀到对话，供下一轮上下文读取
                    messages.Add(new JObject
                    {
                        ["role"] = "assistant",
                        ["content"] = msg["content"]?.ToString() ?? "",
                        ["tool_calls"] = toolCalls
                    });

                    // 执行每个工具调用并回填结果
                    foreach (var call in toolCalls)
                    {
                        // The id is echoed back as tool_call_id so the endpoint can pair each
                        // result with its call; a missing id is sent as an empty string.
                        var callId = call["id"]?.ToString() ?? "";
                        var fnName = call["function"]?["name"]?.ToString() ?? "";
                        JObject args;
                        try
                        {
                            // Arguments arrive as a JSON string. A malformed or missing string
                            // yields an empty object, leaving each invoker to handle absent
                            // fields.
                            args = JObject.Parse(call["function"]?["arguments"]?.ToString() ?? "{}");
                        }
                        catch
                        {
                            args = new JObject();
                        }

                        string toolResult;
                        // The when guards send a tool the model names but that is disabled to the
                        // default branch. That way every call still gets a tool message and the
                        // next request stays well formed.
                        switch (fnName)
                        {
                            case "get_weather" when enableWeather:
                                toolResult = await WeatherToolInvoker.ExecuteAsync(
                                    args, customWeatherUrl, customWeatherKey, customWeatherFormat);
                                break;
                            case "web_search" when webSearchEnabled:
                                // A null search key is passed as an empty string, while the URL
                                // and model go through as given.
                                toolResult = await WebSearchInvoker.ExecuteAsync(args, customSearchUrl, customSearchKey ?? "", customSearchModel);
                                break;
                            case "get_time" when enableTime:
                                toolResult = TimeToolInvoker.Execute(args);
                                break;
                            default:
                                // Unknown or disabled names get a text reply instead of failing
                                // the whole exchange, letting the model answer without that tool.
                                toolResult = "未支持的工具：" + fnName;
                                break;
                        }

                        // One tool message per call, placed after the assistant message that
                        // carries tool_calls, is the order the OpenAI-style protocol expects.
                        messages.Add(new JObject
                        {
                            ["role"] = "tool",
                            ["tool_call_id"] = callId,
                            ["content"] = toolResult
                        });
                    }

                    round++;
                }

                // Reached only when the model still asks for tools on the last allowed request.
                return (false, "", "工具调用轮次超限");
            }
            catch (TaskCanceledException)
            {
                return (false, "", "请求超时（60秒），请稍后重试");
            }
            catch (System.Exception ex)
            {
                // Exceptions thrown by a tool invoker or by parsing a response also end here, so
                // one failing tool fails the whole call.
                return (false, "", "工具调用异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 流式发送聊天消息
        /// </summary>
        public async Task<(bool success, string errorMessage)> ChatStreamAsync(
            string userMessage, 
            System.Action<string> onChunkReceived,
            string systemPrompt = "",
            string model = "glm-4v-flash",
            System.Collections.Generic.IEnumerable<ChatMessage> history = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Text is required here because this path sends no attachments.
            if (string.IsNullOrWhiteSpace(userMessage))
            {
                return (false, "用户消息不能为空");
            }

            // Checked up front because the callback is invoked for each chunk without a null check
            // later.
            if (onChunkReceived == null)
            {
                return (false, "回调函数不能为null");
            }

            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, "AI API Key 未配置（文字回复设置中填写）");
            }

            model = NormalizeModel(model);

            try
            {
                var messages = new JArray();
                
                if (!string.IsNullOrWhiteSpace(systemPrompt))
                {
                    messages.Add(new JObject { ["role"] = "system", ["content"] = systemPrompt });
                }
                
                if (history != null)
                {
                    foreach (var h in history)
                    {
                        // Text-only history, the same filtering as ChatWithToolsAsync.
                        if (string.IsNullOrWhiteSpace(h.Role) || string.IsNullOrWhiteSpace(h.Content)) continue;
                        messages.Add(new JObject { ["role"] = h.Role, ["content"] = h.Content });
                    }
                }
                
                messages.Add(new JObject { ["role"] = "user", ["content"] = userMessage });
                
                var requestBody = new JObject
                {
                    ["model"] = model,
                    ["messages"] = messages,
                    ["temperature"] = 0.7,
                    ["top_p"] = 0.9,
                    ["max_tokens"] = 4096,
                    ["stream"] = true  // 启用流式输出
                };

                var content = new StringContent(requestBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                
                // 使用 ResponseHeadersRead 以支持流式读取
                using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl) { Content = content };
                // The caller's token is honoured here and in every read below, which the
                // non-streaming methods do not offer.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                
                // A non-success status throws HttpRequestException, reported through the
                // network-failure catch without the response body.
                response.EnsureSuccessStatusCode();
                
                using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var reader = new StreamReader(stream, Encoding.UTF8);

                string line;
                // The body uses server-sent events. Payload lines start with "data: ", and lines
                // without that prefix, such as blank separators, are ignored.
                while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
                {
                    // Checked between lines so a cancellation noticed after a read ends the loop;
                    // the method then still returns success.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (line.StartsWith("data: "))
                    {
                        // Six is the length of the "data: " prefix.
                        string jsonData = line.Substring(6);
                        // [DONE] marks the end of the stream; the loop also ends normally if the
                        // stream closes without it.
                        if (jsonData == "[DONE]")
                        {
                            break;
                        }

                        try
                        {
                            var jsonObj = JObject.Parse(jsonData);
                            // Only delta.content of the first choice is forwarded, so role-only or
                            // empty deltas produce no callback.
                            string deltaContent = jsonObj["choices"]?[0]?["delta"]?["content"]?.ToString();
                            if (!string.IsNullOrEmpty(deltaContent))
                            {
                                onChunkReceived(deltaContent);
                            }
                        }
                        catch (JsonException)
                        {
                            // A chunk that fails to parse is skipped instead of aborting the
                            // stream.
                            continue;
                        }
                    }
                }

                // Success means the stream ended; chunks already delivered through the callback
                // are not undone by anything later.
                return (true, "");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Filtered on the caller's token and placed first. TaskCanceledException derives
                // from OperationCanceledException, so the filter lets a timeout fall through to
                // the next catch rather than being reported as a user cancel.
                return (false, "请求已取消");
            }
            catch (TaskCanceledException)
            {
                // Any other cancellation, normally the HttpClient timeout, lands here.
                return (false, "请求超时（60秒）");
            }
            catch (HttpRequestException ex)
            {
                return (false, $"网络请求失败: {ex.Message}");
            }
            catch (System.Exception ex)
            {
                return (false, $"流式调用错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 使用AI进行文本审核，返回违规概率（0~1，0=安全，1=必然违规）
        /// </summary>
        public async Task<float?> ModerateTextAsync(string text, string model = "glm-4v-flash", string customPrompt = null)
        {
            // Converts the 0 to 100 score to 0 to 1, so 85 becomes 0.85. A failed request or an
            // unparsable reply gives null. Blank text gives 0, because the detailed method treats
            // it as safe without sending a request.
            var result = await ModerateTextWithDetailsAsync(text, model, customPrompt);
            return result.success ? (result.probability.HasValue ? result.probability.Value / 100f : (float?)null) : null;
        }

        /// <summary>
        /// 使用AI进行文本审核（含原始输出与概率），返回结构化结果
        /// </summary>
        public async Task<(bool success, int? probability, string rawOutput, string errorMessage)> ModerateTextWithDetailsAsync(
            string text, string model = "glm-4v-flash", string customPrompt = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank text is treated as safe without a request and reports success with
                // probability 0.
                return (true, 0, "", "");
            }

            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, null, "", "API Key 未配置");
            }

            model = NormalizeModel(model);

            // A custom prompt replaces the built-in one entirely and is sent as the system
            // message, so it must ask for output the parser below can read.
            string moderationPrompt = string.IsNullOrWhiteSpace(customPrompt)
                ? "你是一个QQ群内容审核助手。请判断这条消息的违规概率（涉黄、暴力、血腥、违禁品、诈骗、广告刷屏等都算违规）。只回复一个 0 到 100 的整数，表示违规概率百分比，不要输出任何解释、JSON 或其他文字。"
                : customPrompt.Trim();
            try
            {
                var messages = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = moderationPrompt },
                    new JObject { ["role"] = "user", ["content"] = text }
                };

                // Low temperature and a 50-token limit keep the reply short and steady, which
                // suits the number parsing that follows.
                var requestBody = new JObject
                {
                    ["model"] = model,
                    ["messages"] = messages,
                    ["temperature"] = 0.1,
                    ["top_p"] = 0.9,
                    ["max_tokens"] = 50  // 审核场景：概率百分比，很短
                };

                var content = new StringContent(requestBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_baseUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    string shortError = responseString.Length > 200 ? responseString.Substring(0, 200) : responseString;
                    string errMsg = $"API错误 ({(int)response.StatusCode}): {shortError}";
                    // The full body goes back as rawOutput, while the message carries only its
                    // first 200 characters.
                    return (false, null, responseString, errMsg);
                }

                var responseObj = JObject.Parse(responseString);
                var choices = responseObj["choices"];
                if (choices == null || !choices.HasValues)
                {
                    string errMsg = $"API返回结果为空: {responseString}";
                    return (false, null, responseString, errMsg);
                }

                string aiResponse = choices[0]?["message"]?["content"]?.ToString() ?? "";
                // ParseModerationProbability accepts integers, percentages, fractions, small JSON
                // objects and safe or violation words; anything else is a failure that keeps the
                // raw text.
                var probability = ParseModerationProbability(aiResponse);
                if (probability == null)
                {
                    return (false, null, aiResponse, "无法解析模型输出: " + aiResponse);
                }

                return (true, probability, aiResponse, "");
            }
            catch (System.Exception ex)
            {
                // Unlike ChatAsync, every exception here, timeouts included, collapses into one
                // message.
                return (false, null, "", $"请求异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 对图片进行视觉审核（GLM vision 多模态，Base64 传入），返回违规概率 0~100
        /// </summary>
        public async Task<(bool success, int? probability, string rawOutput, string errorMessage)> ModerateImageWithDetailsAsync(
            string imagePath, string model = "glm-4v-flash", string customPrompt = null)
        {
            // The file is checked before the key, so a missing file is reported even when no key
            // is set.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return (false, null, "", "图片文件不存在");
            }
            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, null, "", "API Key 未配置");
            }

            model = NormalizeModel(model);

            // Here the prompt goes into the user turn next to the image, not into a system
            // message.
            string userText = string.IsNullOrWhiteSpace(customPrompt)
                ? "你是一个QQ群图片审核助手。请判断这张图片的违规概率（涉黄、暴力、血腥、违禁品等都算违规）。只回复一个 0 到 100 的整数，表示违规概率百分比，不要输出任何解释、JSON 或其他文字。"
                : customPrompt.Trim();

            try
            {
                // The whole file is loaded and Base64-encoded, which makes the payload about a
                // third larger than the file.
                var bytes = await File.ReadAllBytesAsync(imagePath);
                var b64 = Convert.ToBase64String(bytes);
                var ext = Path.GetExtension(imagePath).ToLowerInvariant();
                // Only .png is labelled image/png; every other extension is declared as
                // image/jpeg.
                var mime = ext == ".png" ? "image/png" : "image/jpeg";

                var messages = new JArray
                {
                    new JObject
                    {
                        ["role"] = "user",
                        // 视觉审核使用 content 数组（image_url + text）
                        ["content"] = new JArray
                        {
                            new JObject
                            {
                                // The image part comes first, followed by the instruction text.
                                ["type"] = "image_url",
                                ["image_url"] = new JObject { ["url"] = "data:" + mime + ";base64," + b64 }
                            },
                            new JObject { ["type"] = "text", ["text"] = userText }
                        }
                    }
                };

                var requestBody = new JObject
                {
                    ["model"] = model,
                    ["messages"] = messages,
                    ["temperature"] = 0.1,
                    ["top_p"] = 0.9,
                    ["max_tokens"] = 50  // 审核场景：概率百分比，很短
                };

                var content = new StringContent(requestBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_baseUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    string shortError = responseString.Length > 200 ? responseString.Substring(0, 200) : responseString;
                    string errMsg = $"API错误 ({(int)response.StatusCode}): {shortError}";
                    return (false, null, responseString, errMsg);
                }

                var responseObj = JObject.Parse(responseString);
                var choices = responseObj["choices"];
                if (choices == null || !choices.HasValues)
                {
                    string errMsg = $"API返回结果为空: {responseString}";
                    return (false, null, responseString, errMsg);
                }

                // Same parsing and failure rules as ModerateTextWithDetailsAsync.
                string aiResponse = choices[0]?["message"]?["content"]?.ToString() ?? "";
                var probability = ParseModerationProbability(aiResponse);
                if (probability == null)
                {
                    return (false, null, aiResponse, "无法解析模型输出: " + aiResponse);
                }

                return (true, probability, aiResponse, "");
            }
            catch (System.Exception ex)
            {
                return (false, null, "", $"请求异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 把一张图片以 Base64 data URI 形式作为对话中的一段 image_url 内容追加进去。
        /// 用于 ChatAsync 当前消息 / 历史消息的多模态组装。支持 jpg/png/gif/webp/bmp。
        /// </summary>
        private static void AddImagePart(JArray parts, string imagePath)
        {
            try
            {
                // Blank or missing paths return without adding a part, leaving the array
                // unchanged.
                if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return;
                var bytes = File.ReadAllBytes(imagePath);
                var b64 = Convert.ToBase64String(bytes);
                var ext = Path.GetExtension(imagePath).ToLowerInvariant();
                // The MIME type comes from the file name only, not the file contents; unknown
                // extensions fall back to image/jpeg.
                var mime = ext switch
                {
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    ".bmp" => "image/bmp",
                    _ => "image/jpeg"
                };
                parts.Add(new JObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JObject { ["url"] = "data:" + mime + ";base64," + b64 }
                });
            }
            catch { /* 单张图片加载失败不影响整体请求 */ }
        }

        /// <summary>
        /// 模型名兼容处理：
        /// - 如果是智谱官方接口：只接受已知的智谱模型名，其余回退为 glm-4v-flash
        /// - 如果是第三方 OpenAI 兼容接口：原样透传（去除首尾空白），为空时使用 glm-4v-flash
        /// </summary>
        private string NormalizeModel(string model)
        {
            // The set is rebuilt on each call. Lookup ignores case, so GLM-4V-Flash passes and is
            // returned in the caller's casing.
            var allowedModels = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "glm-4v-flash",
                "glm-4-flash-250414",
                "glm-4.7-flash",
                "glm-4.6v-flash",
                "glm-4.1v-thinking-flash"
            };

            // Exact case-insensitive match against the default URL. Any other URL, even one with
            // the same host and a different path, takes the pass-through branch below.
            if (_baseUrl.Equals(DefaultBaseUrl, System.StringComparison.OrdinalIgnoreCase))
            {
                // 智谱官方：若模型名无效，回退默认视觉模型
                if (allowedModels.Contains(model))
                {
                    // Returned untrimmed; a name with surrounding spaces fails the lookup above
                    // and falls back to glm-4v-flash.
                    return model;
                }

                return "glm-4v-flash";
            }
            
            // 对于第三方平台，直接使用用户配置的模型名，信任用户输入
            if (string.IsNullOrWhiteSpace(model)) return "glm-4v-flash";
            // Only surrounding whitespace is removed, so a name padded with spaces is sent without
            // them.
            return model.Trim();
        }

        /// <summary>
        /// 解析审核模型返回的概率数值
        /// </summary>
        private static int? ParseModerationProbability(string content)
        {
            // Tries three readings in order: a JSON object with a known key, then numbers in the
            // text, then keyword matching.
            if (string.IsNullOrWhiteSpace(content)) return null;

            string normalized = content.Trim();

            try
            {
                // A bare reply such as 85 is not a JSON object, so JObject.Parse throws and the
                // empty catch moves on to text parsing.
                var json = JObject.Parse(normalized);
                // Keys are checked in this order and the first value that yields a number wins;
                // for a score of 0.3, the value text 0.3 becomes 30.
                string[] probKeys = { "probability", "violation_probability", "violationProbability", "score", "percent", "违规概率", "概率", "值", "value" };
                foreach (var key in probKeys)
                {
                    if (json[key] != null)
                    {
                        int? parsed = TryExtractNumber(json[key].ToString());
                        if (parsed.HasValue) return parsed;
                    }
                }
            }
            catch { /* 非 JSON 格式，走文本解析 */ }

            // Runs even after a successful JSON parse, so an object without a usable key can still
            // yield a number from its raw text, such as a lone integer value inside it.
            var numeric = TryExtractNumber(normalized);
            if (numeric != null) return numeric;

            if (TryMatchViolation(normalized, out bool isViolated))
            {
                // Keyword answers map to the ends of the scale: 100 for a violation, 0 for safe.
                return isViolated ? 100 : 0;
            }

            return null;
        }

        private static int? TryExtractNumber(string content)
        {
            // Chinese and English label prefixes are removed first, so a reply such as "score: 1"
            // becomes a bare 1 that the anchored 0/1 check below can match.
            string cleaned = content.Trim().Replace("违规概率：", "").Replace("违规概率:", "")
                                                .Replace("概率：", "").Replace("概率:", "")
                                                .Replace("得分：", "").Replace("得分:", "")
                                                .Replace("Score:", "").Replace("score:", "")
                                                .Replace("Score：", "").Trim();

            // Percentages are tried first: 85% gives 85, and 150% is clamped to 100.
            var pct = System.Text.RegularExpressions.Regex.Match(cleaned, @"(\d{1,3})\s*%");
            if (pct.Success && int.TryParse(pct.Groups[1].Value, out int p))
                return System.Math.Clamp(p, 0, 100);

            // Then fractions: 0.85 or .85 gives 85, and 1.0 gives 100. The lookarounds keep this
            // from matching inside a number like 10.5, which matches none of the patterns here.
            var frac = System.Text.RegularExpressions.Regex.Match(cleaned, @"(?<![\d.])0?\.\d+|(?<![\d.])1\.0*(?![\d.])");
            if (frac.Success && float.TryParse(frac.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f))
            {
                // The value is clamped to 0..1 before scaling and then rounded, so 0.856 gives 86.
                return (int)System.Math.Round(System.Math.Clamp(f, 0f, 1f) * 100f);
            }

            // 兼容 0/1 形式（任务要求 0=安全，1=必然违规）
            var binOnly = System.Text.RegularExpressions.Regex.Match(cleaned, @"^(0|1)$");
            // Only a bare 0 or 1 gets here, since a fraction would have matched above. 1 means
            // certain violation, so it maps to 100 rather than 1.
            if (binOnly.Success)
            {
                return binOnly.Value == "1" ? 100 : 0;
            }

            // Last comes the first standalone integer of one to three digits: "risk 75" gives 75.
            // Only that first match is tried, so a leading 150 fails the range check and returns
            // null without looking at later numbers.
            var integerMatch = System.Text.RegularExpressions.Regex.Match(cleaned, @"(?<![\d.])(\d{1,3})(?![\d.%])");
            if (integerMatch.Success && int.TryParse(integerMatch.Groups[1].Value, out int n) && n <= 100)
                return n;

            return null;
        }

        /// <summary>
        /// Negations are collected first because several contain a safe keyword: 不安全 contains 安全,
        /// and unsafe contains safe. Without this step an unsafe answer would be read as safe.
        /// </summary>
        private static bool TryMatchViolation(string value, out bool isViolated)
        {
            isViolated = false;
            if (string.IsNullOrWhiteSpace(value)) return false;

            var lower = value.ToLowerInvariant();

            string[] negationKeywords = { "不安全", "不通过", "不合法", "未通过", "没通过", "不合规", "不正常", "unsafe" };
            bool hasNegation = negationKeywords.Any(k => lower.Contains(k));

            string[] safeKeywords = { "安全", "通过", "合法", "无违规", "低风险", "无害", "safe", "passed", "pass", "合规", "正常" };
            if (!hasNegation && safeKeywords.Any(k => lower.Contains(k)))
            {
                isViolated = false;
                return true;
            }

            // Checked only after the safe test, so a reply holding both a safe word and a
            // violation word, with no negation, counts as safe.
            string[] violationKeywords = { "违规", "不通过", "不合法", "未通过", "高风险", "有害", "违法", "恶意", "不良", "不安全", "violat", "harmful", "unsafe", "inappropriate", "blocked", "banned" };
            if (violationKeywords.Any(k => lower.Contains(k)))
            {
                isViolated = true;
                return true;
            }

            // bool.TryParse accepts true or false in any case.
            if (bool.TryParse(value, out bool b))
            {
                isViolated = b;
                return true;
            }

            // 兼容 0/1 形式（任务要求 0=安全，1=必然违规）
            if (value == "1")
            {
                // Within this file a bare 0 or 1 is already caught by TryExtractNumber before this
                // method runs, so these literal checks rarely decide the result.
                isViolated = true;
                return true;
            }
            if (value == "0")
            {
                isViolated = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// After disposal, requests through this instance fail with the disposed client's
        /// exception, which each method's general catch turns into an error tuple.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // disposing is false only when called from a finalizer, where managed objects
                    // such as the HttpClient must not be touched.
                    _httpClient?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
