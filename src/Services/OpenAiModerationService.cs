/*
 * Checks text or images against an OpenAI-compatible moderations endpoint and reduces the reply to
 * a success flag, a 0–100 risk score and a short summary. The constructor builds an ordered,
 * de-duplicated list of endpoint URLs from a primary base URL plus optional extra ones. The two
 * public methods each build a JSON body and pass it to SendAsync. SendAsync tries the endpoints in
 * turn from a rotating start and stops at the first success or a 401. SendSingleAsync makes one
 * POST and turns status codes, malformed replies and exceptions into messages, while the
 * category-score helpers derive the summary and the score.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// OpenAI /v1/moderations 内容审核服务
    /// 支持文本（omni-moderation-latest）与图片审核；图片部分中转站不支持、会自动降级
    /// </summary>
    public class OpenAiModerationService : IDisposable
    {
        /// <summary>
        /// Used when no base URL is given; NormalizeEndpoint appends /v1/moderations to it.
        /// </summary>
        private const string DefaultBaseUrl = "https://api.openai.com";
        private const string DefaultModel = "omni-moderation-latest";

        /// <summary>
        /// Has a 30-second timeout. The Authorization header is set on it once in the constructor,
        /// so every endpoint receives the same key.
        /// </summary>
        private readonly HttpClient _httpClient;
        // 可用的审核接口地址候选（主地址 + 备用地址），按轮询顺序尝试，前一个失败自动降级到下一个
        private readonly string[] _endpoints;
        /// <summary>
        /// Incremented atomically on each SendAsync call, so successive requests start at different
        /// endpoints.
        /// </summary>
        private int _cursor;
        private bool _disposed;

        /// <summary>
        /// extraBaseUrls may separate entries with newlines, semicolons, or ASCII or full-width
        /// commas. Each entry is normalized and then dropped if it matches an earlier endpoint,
        /// ignoring case.
        /// </summary>
        public OpenAiModerationService(string apiKey, string baseUrl = null, string extraBaseUrls = null)
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");

            // The primary endpoint is always first, even when baseUrl is blank and it becomes the
            // default endpoint.
            var list = new System.Collections.Generic.List<string> { NormalizeEndpoint(baseUrl) };
            if (!string.IsNullOrWhiteSpace(extraBaseUrls))
            {
                // Whitespace-only entries survive RemoveEmptyEntries but normalize to the default
                // endpoint. They are then kept only if that endpoint is not already listed.
                foreach (var extraUrl in extraBaseUrls.Split(new[] { '\r', '\n', ';', '，', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var endpoint = NormalizeEndpoint(extraUrl);
                    if (!list.Contains(endpoint, StringComparer.OrdinalIgnoreCase))
                        list.Add(endpoint);
                }
            }
            _endpoints = list.ToArray();
        }

        /// <summary>
        /// 规范化审核接口地址：允许用户填入 OpenAI 根地址 / /v1 中转地址 / 完整地址
        /// </summary>
        private static string NormalizeEndpoint(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                return DefaultBaseUrl.TrimEnd('/') + "/v1/moderations";

            baseUrl = baseUrl.Trim().TrimEnd('/');
            if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "https://" + baseUrl;
            }

            if (baseUrl.EndsWith("/moderations", StringComparison.OrdinalIgnoreCase))
                return baseUrl;
            if (baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                return baseUrl + "/moderations";
            return baseUrl + "/v1/moderations";
        }

        /// <summary>
        /// 审核文本，返回详细审核结果：(是否正常, 风险分数0-100, 摘要, 错误信息)
        /// 轮询所有候选审核接口，单点失败自动降级到下一个
        /// </summary>
        public async Task<(bool Success, int? RiskScore, string Summary, string ErrorMessage)> ModerateTextWithDetailsAsync(string text, string model = null)
        {
            // Blank text is not sent; it returns success with score 0. As elsewhere in this class,
            // Success means that a reply was obtained, not that the content passed.
            if (string.IsNullOrWhiteSpace(text))
                return (true, 0, "", "");

            var body = new JObject
            {
                ["model"] = NormalizeModel(model),
                ["input"] = text
            };

            return await SendAsync(body, "文字");
        }

        /// <summary>
        /// 审核图片（以 Base64 上传），返回详细审核结果：(是否正常, 风险分数0-100, 摘要, 错误信息)
        /// 注意：部分第三方中转站不支持图片输入审核，调用方可降级
        /// </summary>
        public async Task<(bool Success, int? RiskScore, string Summary, string ErrorMessage)> ModerateImageWithDetailsAsync(string imagePath, string model = null)
        {
            // A missing file fails without any request and returns a null score.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return (false, null, "", "图片文件不存在");

            try
            {
                // The whole file is read into memory and sent inline as a base64 data URL. Read
                // errors are caught below.
                var bytes = await File.ReadAllBytesAsync(imagePath);
                var base64 = Convert.ToBase64String(bytes);
                var ext = Path.GetExtension(imagePath).ToLowerInvariant();
                // Only .png is labelled image/png. Every other extension, including .gif or .webp,
                // is sent as image/jpeg.
                var mime = ext == ".png" ? "image/png" : "image/jpeg";

                var body = new JObject
                {
                    ["model"] = NormalizeModel(model),
                    ["input"] = new JArray
                    {
                        new JObject
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new JObject { ["url"] = $"data:{mime};base64,{base64}" }
                        }
                    }
                };

                // SendAsync reports its failures as tuples, so the catch below mostly sees file
                // reading and encoding errors.
                return await SendAsync(body, "图片");
            }
            catch (Exception ex)
            {
                return (false, null, "", "读取图片失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 轮询所有候选审核接口：从轮询起点开始依次尝试，单点失败自动降级到下一个
        /// </summary>
        private async Task<(bool Success, int? RiskScore, string Summary, string ErrorMessage)> SendAsync(JObject body, string tag)
        {
            // Example with three endpoints: the first call gets start 1 and tries indices 1, 2 and
            // 0; the next call gets start 2 and tries 2, 0 and 1.
            int start = Interlocked.Increment(ref _cursor);
            var errors = new System.Collections.Generic.List<string>();

            for (int i = 0; i < _endpoints.Length; i++)
            {
                var endpoint = _endpoints[(start + i) % _endpoints.Length];
                var (ok, score, summary, err) = await SendSingleAsync(endpoint, body, tag);
                if (ok)
                    return (ok, score, summary, err);

                // Each failure is recorded with its host, so the combined message shows which
                // endpoint gave which error. The 401 check that follows matches the exact text
                // SendSingleAsync writes for that status.
                errors.Add($"[{TryGetHost(endpoint)}] {err}");
                // 认证类错误：地址轮询也无法解决，直接终止（避免刷屏日志）
                if (err.Contains("(401)"))
                    return (false, null, summary, err);
            }
            // With a single endpoint its error is returned as is; otherwise all recorded errors
            // are joined into one message.
            var finalErr = errors.Count == 1
                ? errors[0]
                : $"全部 {_endpoints.Length} 个审核接口均失败：{string.Join("；", errors)}";
            return (false, null, "", finalErr);
        }

        /// <summary>
        /// Falls back to the raw string when it cannot be parsed as a URI, so building the error
        /// list cannot throw.
        /// </summary>
        private static string TryGetHost(string endpoint)
        {
            try { return new Uri(endpoint).Host; }
            catch { return endpoint; }
        }

        /// <summary>
        /// 向单个审核接口发送一次请求，异常转换为错误信息返回
        /// </summary>
        private async Task<(bool Success, int? RiskScore, string Summary, string ErrorMessage)> SendSingleAsync(string endpoint, JObject body, string tag)
        {
            // The same JObject is serialized again for each endpoint attempt. For the status codes
            // handled below, the raw response body goes into the Summary slot alongside the
            // message.
            try
            {
                var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(endpoint, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                switch ((int)response.StatusCode)
                {
                    case 401:
                        return (false, null, responseBody, "API Key 无效或未授权 (401)");
                    case 403:
                        return (false, null, responseBody, "无权访问该模型或接口 (403)，部分中转站不支持 moderations");
                    case 404:
                        return (false, null, responseBody, "接口地址不存在 (404)：请检查中转地址是否为 OpenAI 兼容的 /v1 接口");
                    case 429:
                        return (false, null, responseBody, "请求过于频繁 (429)：请稍后重试");
                    default:
                        if (!response.IsSuccessStatusCode)
                        {
                            // Other failures prefer error.message from a JSON body; otherwise they
                            // show the first 200 characters of the raw body.
                            var errMsg = TryExtractErrorMessage(responseBody);
                            var snippet = responseBody.Length > 200 ? responseBody.Substring(0, 200) : responseBody;
                            var friendly = $"API错误 ({(int)response.StatusCode}): {errMsg ?? snippet}";
                            return (false, null, responseBody, friendly);
                        }
                        break;
                }

                // Only the first element of results is used. A missing results field gives the
                // empty-result message, a non-JSON body is caught as JsonException, and other
                // shape problems fall to the general catch.
                var root = JObject.Parse(responseBody);
                var first = root["results"]?[0];
                if (first == null)
                {
                    var msg = "API返回结果为空: " + responseBody;
                    return (false, null, responseBody, msg);
                }

                // A missing flagged field counts as false.
                var isFlagged = (first["flagged"]?.Value<bool>()) ?? false;
                var summary = SummarizeCategories(first["category_scores"]);
                var score = MaxCategoryScore(first["category_scores"]);
                // 未返回 category_scores 时，API 分数缺失，回退为 0/100（flagged 决定正常/不正常）
                if (score == null)
                    score = isFlagged ? 100 : 0;

                // Example: flagged with scores violence 0.91 and hate 0.02 gives score 91 and
                // summary flagged=True, violence=0.91, hate=0.02.
                var summaryText = $"flagged={isFlagged}{(string.IsNullOrEmpty(summary) ? "" : ", " + summary)}";
                // Success is true even for flagged content; callers must judge the content by the
                // score or the flagged text.
                return (true, score, summaryText, "");
            }
            catch (TaskCanceledException)
            {
                // Reached when the 30-second client timeout cancels the request.
                return (false, null, "", "请求超时（30秒），请检查中转地址或网络是否可达");
            }
            catch (HttpRequestException ex)
            {
                return (false, null, "", "网络请求失败: " + ex.Message);
            }
            catch (JsonException)
            {
                return (false, null, "", "解析响应JSON失败");
            }
            catch (Exception ex)
            {
                return (false, null, "", "请求异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a non-JSON body or when error.message is absent, so the caller falls
        /// back to the raw snippet.
        /// </summary>
        private static string TryExtractErrorMessage(string responseBody)
        {
            try
            {
                var err = JObject.Parse(responseBody);
                return err["error"]?["message"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the top three categories by score, highest first, each formatted with two
        /// decimals. Null scores count as 0, and ties keep their property order because
        /// OrderByDescending is stable.
        /// </summary>
        private static string SummarizeCategories(JToken categoryScores)
        {
            if (categoryScores is not JObject scores || !scores.HasValues)
                return "";

            var ordered = scores.Properties()
                .Select(p => (Name: p.Name, Value: p.Value?.Value<float?>() ?? 0f))
                .OrderByDescending(x => x.Value)
                .Take(3)
                .Select(x => $"{x.Name}={x.Value:0.00}");

            return string.Join(", ", ordered);
        }

        /// <summary>
        /// 从 category_scores 中取最高分值，换算为 0-100 风险分数
        /// </summary>
        private static int? MaxCategoryScore(JToken categoryScores)
        {
            if (categoryScores is not JObject scores || !scores.HasValues)
                return null;

            // Starting from 0 means a negative score never wins, and the clamp caps values above 1
            // at 100. Example: a maximum of 0.456 becomes 46. With no categories, null is returned
            // and the caller falls back to the flagged value.
            float max = 0f;
            foreach (var p in scores.Properties())
                max = Math.Max(max, p.Value?.Value<float?>() ?? 0f);

            // 分值通常在 0-1 之间，换算为 0-100 整数风险分数
            return (int)Math.Round(Math.Clamp(max, 0f, 1f) * 100f);
        }

        private static string NormalizeModel(string model)
        {
            // A blank model means the default model; any other value is only trimmed.
            if (string.IsNullOrWhiteSpace(model))
                return DefaultModel;
            return model.Trim();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless; the HttpClient is released only when
            // disposing is true.
            if (!_disposed)
            {
                if (disposing)
                {
                    _httpClient?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
