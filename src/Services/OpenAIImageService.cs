/*
 * Generates images through an OpenAI-compatible HTTP API and returns either hosted URLs or base64
 * payloads. GenerateAsync validates its input, then builds one of two request shapes. With no
 * reference image it sends a JSON body through SendImageRequestAsync; with one it posts a
 * multipart form to the edits endpoint. In both cases the response body is read once, non-success
 * statuses become a readable message, and successful bodies go to ParseImagesResponse. The
 * HttpClient and the normalized base URL are fixed at construction and shared by all calls until
 * Dispose.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// OpenAI 图片生成 API 服务（gpt-image-1 / dall-e-3）
    /// </summary>
    public class OpenAIImageService : IDisposable
    {
        /// <summary>
        /// Shared by every request this instance sends. Its 300-second timeout is the limit that
        /// the timeout messages below refer to.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Sent as a Bearer token. A null or empty key makes GenerateAsync fail before any request
        /// is built.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Already trimmed, stripped of trailing slashes and given a scheme, so paths such as
        /// /images/generations can be appended directly.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Set by Dispose(bool) so that repeated Dispose calls release the HttpClient only once.
        /// </summary>
        private bool _disposed;

        public OpenAIImageService(string apiKey, string baseUrl = "https://api.openai.com/v1")
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
            _apiKey = apiKey;

            // 自动规范化 base URL：去掉末尾斜杠，补全 scheme
            baseUrl = baseUrl.Trim().TrimEnd('/');
            if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "https://" + baseUrl;
            }
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// 发送文生图 API 请求
        /// </summary>
        private async Task<(HttpResponseMessage response, string error)> SendImageRequestAsync(
            JObject body)
        {
            // Always posts to the generations endpoint, so it serves only the JSON text-to-image
            // path. It hands the response back undisposed for the caller to own. On a timeout or
            // network failure it returns a null response with a message instead. Other exceptions
            // propagate to the handlers in GenerateAsync.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/images/generations");
                request.Content = new StringContent(body.ToString(Formatting.None),
                    Encoding.UTF8, "application/json");
                request.Headers.Add("Authorization", $"Bearer {_apiKey}");
                var response = await _httpClient.SendAsync(request);
                return (response, "");
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException here is reported as the 300-second client timeout.
                return (null, "请求超时（300秒），请稍后重试");
            }
            catch (HttpRequestException ex)
            {
                return (null, "网络请求失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 使用 OpenAI 图片 API（gpt-image-1 / dall-e-3）
        /// </summary>
        /// <param name="prompt">图片描述提示词</param>
        /// <param name="model">模型名</param>
        /// <param name="quality">图片质量</param>
        /// <param name="size">图片尺寸</param>
        /// <param name="background">背景模式</param>
        /// <param name="outputFormat">输出格式</param>
        /// <param name="referenceImageBase64">参考图（用于编辑模式）</param>
        /// <param name="count">生成数量（1~4）</param>
        public async Task<(bool Success, System.Collections.Generic.List<string> ImageUrls, System.Collections.Generic.List<string> Base64Data, string ErrorMessage)> GenerateAsync(
            string prompt,
            string model = "gpt-image-1",
            string quality = null,
            string size = null,
            string background = null,
            string outputFormat = null,
            string referenceImageBase64 = null,
            int count = 1)
        {
            // Out-of-range counts are coerced, not rejected: 0 becomes 1 and 10 becomes 4.
            count = Math.Clamp(count, 1, 4);
            // Checked before the key, so an empty prompt is reported even when no key is
            // configured.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "提示词不能为空");
            }

            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "OpenAI API Key 未配置");
            }

            try
            {
                // url is used only by the multipart branch; the JSON branch gets its endpoint from
                // SendImageRequestAsync.
                string url = string.IsNullOrWhiteSpace(referenceImageBase64)
                    ? _baseUrl + "/images/generations"
                    : _baseUrl + "/images/edits";

                HttpResponseMessage response;

                if (string.IsNullOrWhiteSpace(referenceImageBase64))
                {
                    // 文生图：纯 JSON 请求
                    var body = new JObject
                    {
                        ["model"] = model,
                        ["prompt"] = prompt,
                        ["n"] = count
                    };
                    // Each optional setting is sent only when non-blank, and it is trimmed first;
                    // otherwise its key is left out of the body entirely.
                    if (!string.IsNullOrWhiteSpace(size))
                        body["size"] = size.Trim();
                    if (!string.IsNullOrWhiteSpace(quality))
                        body["quality"] = quality.Trim();
                    if (!string.IsNullOrWhiteSpace(background))
                        body["background"] = background.Trim();
                    if (!string.IsNullOrWhiteSpace(outputFormat))
                        body["output_format"] = outputFormat.Trim();
                    // Asks for inline base64 data. The retry just below handles endpoints that
                    // reject this field.
                    body["response_format"] = "b64_json";

                    var (resp, errText) = await SendImageRequestAsync(body);
                    // On a 400 whose body mentions response_format, the first response is disposed
                    // and the same body is sent once more without that field. Any other 400 falls
                    // through with its response kept for the error handling further down.
                    if (resp != null && resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        // 检查是否是 response_format 不支持
                        var errBody = await resp.Content.ReadAsStringAsync();
                        if (errBody.Contains("response_format"))
                        {
                            resp.Dispose();
                            body.Remove("response_format");
                            (resp, errText) = await SendImageRequestAsync(body);
                        }
                    }
                    // resp is null only when SendImageRequestAsync caught a timeout or network
                    // failure, and errText then holds its message.
                    if (resp == null)
                        return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), errText);
                    response = resp;
                }
                else
                {
                    // 图生图：multipart/form-data 请求
                    byte[] imageBytes;
                    try
                    {
                        // Any decode failure, not only a FormatException, is reported as invalid
                        // reference data.
                        imageBytes = Convert.FromBase64String(referenceImageBase64);
                    }
                    catch
                    {
                        return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "参考图数据无效");
                    }

                    // Disposing the form when the branch ends also disposes the image and text
                    // parts added to it.
                    using var form = new MultipartFormDataContent();
                    var imageContent = new ByteArrayContent(imageBytes);
                    // The part is always labelled image/png with the file name reference.png,
                    // whatever format the decoded bytes are in.
                    imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    form.Add(imageContent, "image", "reference.png");
                    form.Add(new StringContent(model), "model");
                    form.Add(new StringContent(prompt), "prompt");
                    // Unlike the JSON branch, no response_format field is sent here.
                    form.Add(new StringContent(count.ToString()), "n");
                    if (!string.IsNullOrWhiteSpace(size))
                        form.Add(new StringContent(size.Trim()), "size");
                    if (!string.IsNullOrWhiteSpace(quality))
                        form.Add(new StringContent(quality.Trim()), "quality");
                    if (!string.IsNullOrWhiteSpace(background))
                        form.Add(new StringContent(background.Trim()), "background");
                    if (!string.IsNullOrWhiteSpace(outputFormat))
                        form.Add(new StringContent(outputFormat.Trim()), "output_format");

                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = form;
                    request.Headers.Add("Authorization", $"Bearer {_apiKey}");
                    // Exceptions from this send are not caught locally; the outer catch blocks
                    // turn them into messages.
                    response = await _httpClient.SendAsync(request);
                }

                // Disposes whichever response was chosen, after its body has been read.
                using (response)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // A JSON error body supplies the message from error.message, then a top-level
                    // message, then the raw body. The code comes from error.code, or else the
                    // numeric status. Example: a 429 with body {"error":{"message":"m"}} gives
                    // code 429 and message m.
                    if (!response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var errorObj = JObject.Parse(responseBody);
                            var errMsg = errorObj["error"]?["message"]?.ToString()
                                        ?? errorObj["message"]?.ToString()
                                        ?? responseBody;
                            var errCode = errorObj["error"]?["code"]?.ToString()
                                        ?? ((int)response.StatusCode).ToString();
                            return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), $"API错误 [{errCode}]: {errMsg}");
                        }
                        catch
                        {
                            // A non-JSON error body is cut to its first 200 characters.
                            return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), $"HTTP错误: {(int)response.StatusCode} - {responseBody.Substring(0, Math.Min(200, responseBody.Length))}");
                        }
                    }

                    return ParseImagesResponse(responseBody);
                }
            }
            catch (TaskCanceledException)
            {
                // Reached when the 300-second client timeout cancels the send in either branch.
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "请求超时（300秒），请稍后重试");
            }
            catch (HttpRequestException ex)
            {
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "网络请求失败: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Catch-all, so any other exception still yields a failure tuple rather than
                // escaping to the caller.
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "未知错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 解析图片 API 响应
        /// </summary>
        private static (bool Success, System.Collections.Generic.List<string> ImageUrls, System.Collections.Generic.List<string> Base64Data, string ErrorMessage) ParseImagesResponse(string responseBody)
        {
            // Accepts either a data array or an images array. Each entry contributes its url when
            // that is non-blank, otherwise its b64_json, so one entry never lands in both lists. A
            // missing or empty array, or entries with neither field, produce a failure message,
            // and unparsable JSON is caught below.
            try
            {
                var json = JObject.Parse(responseBody);
                var dataArr = json["data"] as JArray
                           ?? json["images"] as JArray; // 兼容部分中转站

                if (dataArr == null || !dataArr.HasValues)
                    return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "API返回结果为空");

                var urls = new System.Collections.Generic.List<string>();
                var b64s = new System.Collections.Generic.List<string>();
                foreach (var item in dataArr)
                {
                    var url = item?["url"]?.ToString() ?? "";
                    var b64 = item?["b64_json"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(url))
                        urls.Add(url);
                    else if (!string.IsNullOrWhiteSpace(b64))
                        b64s.Add(b64);
                }

                if (urls.Count == 0 && b64s.Count == 0)
                    return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "API未返回图片数据");

                // Example: two entries, one with a url and one with only b64_json, return one URL,
                // one base64 string and Success true.
                return (true, urls, b64s, "");
            }
            catch
            {
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "解析响应JSON失败");
            }
        }

        public void Dispose()
        {
            // Releases the HttpClient. Because of _disposed, further calls do nothing.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived classes can override this to release their own resources. The managed HttpClient
        /// is touched only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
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
