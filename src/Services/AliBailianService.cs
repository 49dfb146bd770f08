/*
 * Sends a text prompt to a remote image-generation HTTP endpoint and turns the JSON reply into
 * tuples of success flag, image URL(s), revised-prompt text and error message. Each call builds a
 * one-message chat-style request body, posts it with a bearer key through the single shared
 * HttpClient, and reads the body before checking the status. The negative-prompt variant only
 * rewrites the prompt and then delegates to the single-image method. The batch method builds its
 * own request with up to four images. Failures come back as an error string in the tuple rather
 * than as exceptions, and no method should be called after Dispose.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// 阿里百炼 AI API 服务
    /// 支持文生图功能
    /// </summary>
    public class AliBailianService : IDisposable
    {
        /// <summary>
        /// One client per instance, reused by every generate call and released only through
        /// Dispose(bool).
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        /// <summary>
        /// Guards against disposing the client twice when Dispose is called repeatedly.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 初始化 AI 服务
        /// </summary>
        public AliBailianService(string apiKey)
        {
            // When a request runs past 120 seconds, SendAsync throws TaskCanceledException, which
            // the generate methods turn into their timeout message.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(120)
            };
            
            // Stored unchecked; a null or empty key is rejected later by GenerateImageAsync but
            // not by the batch method.
            _apiKey = apiKey;
        }

        /// <summary>
        /// 生成图片
        /// </summary>
        public async Task<(bool Success, string ImageUrl, string RevisedPrompt, string Error)> GenerateImageAsync(string prompt, string model = "z-image-turbo", string size = "1024*1024")
        {
            // A blank or whitespace-only prompt is rejected before any network work.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return (false, "", "", "提示词不能为空");
            }
            
            if (string.IsNullOrEmpty(_apiKey))
            {
                return (false, "", "", "API Key 未配置");
            }
            
            try
            {
                // The body holds one user message whose content array has a single text part; n is
                // fixed at 1, so only one image is requested.
                var requestBody = new JObject
                {
                    ["model"] = model,
                    ["input"] = new JObject
                    {
                        ["messages"] = new JArray
                        {
                            new JObject
                            {
                                ["role"] = "user",
                                ["content"] = new JArray
                                {
                                    new JObject
                                    {
                                        ["text"] = prompt
                                    }
                                }
                            }
                        }
                    },
                    ["parameters"] = new JObject
                    {
                        ["size"] = size,
                        ["n"] = 1,
                        ["watermark"] = false
                    }
                };
                
                // The JSON is sent compact, encoded as UTF-8, with the application/json media
                // type.
                var content = new StringContent(
                    requestBody.ToString(Newtonsoft.Json.Formatting.None),
                    Encoding.UTF8,
                    "application/json");
                
                // A fresh request is built per call because an HttpRequestMessage cannot be sent
                // twice; the using disposes it, along with its content, after the call.
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation");
                request.Content = content;
                request.Headers.Add("Authorization", $"Bearer {_apiKey}");
                
                // The body is read whatever the status is, so the error branch can parse it.
                using var response = await _httpClient.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();
                
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Error bodies are read as JSON with message and code fields; for example,
                        // a 401 reply whose body has no code field gives the code "Unauthorized"
                        // from the status enum.
                        var errorJson = JObject.Parse(responseBody);
                        var errorMessage = errorJson["message"]?.ToString() ?? responseBody;
                        var errorCode = errorJson["code"]?.ToString() ?? response.StatusCode.ToString();
                        return (false, "", "", $"API错误 [{errorCode}]: {errorMessage}");
                    }
                    catch
                    {
                        // A non-JSON error body is cut to at most 200 characters; Math.Min keeps
                        // Substring in range, so a 50-character body is shown whole.
                        return (false, "", "", $"HTTP错误: {(int)response.StatusCode} - {responseBody.Substring(0, Math.Min(200, responseBody.Length))}");
                    }
                }
                
                // A malformed success body throws a JsonReaderException, which derives from
                // JsonException and is caught below.
                var json = JObject.Parse(responseBody);
                
                // 检查是否有错误结构
                var outputObj = json["output"];
                // A 2xx reply can still report a failed task inside output.task_status, so that
                // case is checked before any choices are read.
                if (outputObj?["task_status"]?.ToString() == "FAILED")
                {
                    var errorCode = outputObj["code"]?.ToString() ?? "UNKNOWN";
                    var errorMessage = outputObj["message"]?.ToString() ?? "图片生成失败";
                    return (false, "", "", $"生成失败 [{errorCode}]: {errorMessage}");
                }
                
                var choices = outputObj?["choices"];
                
                if (choices == null || !choices.HasValues)
                {
                    return (false, "", "", "API返回结果为空");
                }
                
                // Only the first choice is read, matching the single image requested.
                var messageContent = choices[0]["message"]?["content"];
                
                if (messageContent == null || !messageContent.HasValues)
                {
                    return (false, "", "", "消息内容为空");
                }
                
                var imageUrl = "";
                var revised = "";
                
                // The first content item typed "image" wins; text parts and any later images are
                // skipped.
                foreach (var item in messageContent)
                {
                    if (item["type"]?.ToString() == "image")
                    {
                        imageUrl = item["image"]?.ToString() ?? "";
                        break;
                    }
                }
                
                // Success depends only on a non-empty URL, so an image item without an image field
                // yields false with an empty Error string.
                return (!string.IsNullOrEmpty(imageUrl), imageUrl, revised, "");
            }
            catch (TaskCanceledException)
            {
                // Reached on the client timeout, because HttpClient reports it as a cancelled
                // task.
                return (false, "", "", "请求超时（120秒），请稍后重试");
            }
            catch (HttpRequestException ex)
            {
                return (false, "", "", $"网络请求失败: {ex.Message}");
            }
            catch (JsonException)
            {
                // Covers parse failures of the success body; parse errors in the error branch are
                // already swallowed by its own bare catch.
                return (false, "", "", "解析响应JSON失败");
            }
            catch (Exception ex)
            {
                // The catch-all makes the method return a failure tuple instead of throwing to
                // callers.
                return (false, "", "", $"未知错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 使用负面提示词生成图片
        /// </summary>
        public async Task<(bool Success, string ImageUrl, string RevisedPrompt, string Error)> GenerateImageWithNegativePromptAsync(string prompt, string negativePrompt, string model = "z-image-turbo", string size = "1024*1024")
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return (false, "", "", "提示词不能为空");
            }
            
            try
            {
                // With no usable negative prompt, the text passes through unchanged.
                var fullPrompt = prompt;
                
                if (!string.IsNullOrWhiteSpace(negativePrompt))
                {
                    // The negative prompt is folded into the prompt text itself; for example,
                    // "cat" with "blur" becomes "cat（避免：blur）".
                    fullPrompt = $"{prompt}（避免：{negativePrompt}）";
                }
                
                // Key checks, HTTP errors and exceptions are all handled inside
                // GenerateImageAsync, which returns tuples rather than throwing.
                return await GenerateImageAsync(fullPrompt, model, size);
            }
            catch (Exception ex)
            {
                return (false, "", "", $"错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 批量生成图片
        /// </summary>
        public async Task<(bool Success, System.Collections.Generic.List<string> ImageUrls, System.Collections.Generic.List<string> RevisedPrompts, string Error)> GenerateBatchImagesAsync(string prompt, int n = 1, string model = "z-image-turbo", string size = "1024*1024")
        {
            // Clamping runs before validation, so n = 0 becomes 1 and n = 10 becomes 4.
            n = Math.Clamp(n, 1, 4);
            
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "提示词不能为空");
            }
            
            try
            {
                var requestBody = new JObject
                {
                    ["model"] = model,
                    ["input"] = new JObject
                    {
                        ["messages"] = new JArray
                        {
                            new JObject
                            {
                                ["role"] = "user",
                                ["content"] = new JArray
                                {
                                    new JObject
                                    {
                                        ["text"] = prompt
                                    }
                                }
                            }
                        }
                    },
                    ["parameters"] = new JObject
                    {
                        ["size"] = size,
                        ["n"] = n,
                        ["watermark"] = false
                    }
                };
                
                var content = new StringContent(
                    requestBody.ToString(Newtonsoft.Json.Formatting.None),
                    Encoding.UTF8,
                    "application/json");
                
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation");
                request.Content = content;
                request.Headers.Add("Authorization", $"Bearer {_apiKey}");
                
                using var response = await _httpClient.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();
                
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        var errorJson = JObject.Parse(responseBody);
                        // Only the message field is reported here; unlike the single-image path,
                        // no error code is included.
                        return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), $"API错误: {(errorJson["message"]?.ToString() ?? responseBody)}");
                    }
                    catch
                    {
                        return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), $"HTTP错误: {(int)response.StatusCode}");
                    }
                }
                
                var json = JObject.Parse(responseBody);
                // task_status is not checked here, so a failed task without choices surfaces as
                // "API返回结果为空".
                var choices = json["output"]?["choices"];
                
                if (choices == null || !choices.HasValues)
                {
                    return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "API返回结果为空");
                }
                
                var urls = new System.Collections.Generic.List<string>();
                var revisedPrompts = new System.Collections.Generic.List<string>();
                
                // Image items are gathered from every choice and every content item, not only the
                // first.
                foreach (var choice in choices)
                {
                    var messageContent = choice["message"]?["content"];
                    
                    if (messageContent != null)
                    {
                        foreach (var item in messageContent)
                        {
                            if (item["type"]?.ToString() == "image")
                            {
                                // An image item without an image field still adds an empty string,
                                // which counts toward success.
                                urls.Add(item["image"]?.ToString() ?? "");
                            }
                        }
                    }
                }
                
                // Success means at least one entry was collected; revisedPrompts is returned as
                // the empty list created above.
                return (urls.Count > 0, urls, revisedPrompts, "");
            }
            catch (TaskCanceledException)
            {
                // The HttpClient timeout lands here, since it surfaces as TaskCanceledException.
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), "请求超时（120秒）");
            }
            catch (Exception ex)
            {
                // JSON parse errors and network failures both fall through to this general
                // message.
                return (false, new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(), $"错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the managed cleanup, then suppresses finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only the managed HttpClient is released, and only on the explicit Dispose
                    // path.
                    _httpClient?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
