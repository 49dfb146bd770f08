/*
 * Wraps an image generation endpoint that follows the OpenAI request style. The constructor stores
 * the API key and normalizes the base URL. GenerateImagesFullAsync builds a JSON payload, posts it
 * to the base URL plus /images/generations, and collects image URLs and base64 data from the
 * response. Every failure, from an empty prompt to a timeout or unreadable JSON, is returned as a
 * false flag with a message rather than thrown. Each instance owns its own HttpClient with a
 * 120-second timeout, which Dispose releases.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services;

public class SiliconFlowService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    private readonly string _baseUrl;
    private bool _disposed;

    public SiliconFlowService(string apiKey, string baseUrl = "https://api.siliconflow.cn/v1")
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };
        _apiKey = apiKey;
        // 确保baseUrl不包含末尾斜杠，并补全协议头
        baseUrl = baseUrl.Trim().TrimEnd('/');
        if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = "https://" + baseUrl;
        }
        _baseUrl = baseUrl;
    }

    /// <summary>完整图像生成（硅基流动 OpenAI 兼容 /images/generations）。</summary>
    /// <param name="prompt">英文/中文关键词提示词。</param>
    /// <param name="negativePrompt">负面提示词（可选）。</param>
    /// <param name="referenceImageDataUri">参考图（data:image/png;base64,…），用于图生图。</param>
    /// <param name="referenceStrength">参考图强度 0.05~1。</param>
    /// <param name="model">模型，默认 Kolors。</param>
    /// <param name="size">输出尺寸如 1024x1024。</param>
    /// <param name="steps">推理步数 1~50。</param>
    /// <param name="guidanceScale">提示词引导系数。</param>
    /// <param name="count">张数 1~4（batch_size）。</param>
    public async Task<(bool Success, List<string> Urls, List<string> Base64Datas, string Error)> GenerateImagesFullAsync(
        string prompt,
        string? negativePrompt = null,
        string? referenceImageDataUri = null,
        double? referenceStrength = null,
        string model = "Kwai-Kolors/Kolors",
        string size = "1024x1024",
        int steps = 20,
        double guidanceScale = 7.5,
        int count = 1)
    {
        // The count is clamped before validation, so 0 becomes 1 and 9 becomes 4; the clamped
        // value is what goes out as batch_size.
        count = Math.Clamp(count, 1, 4);
        if (string.IsNullOrWhiteSpace(prompt))
            return (false, new(), new(), "提示词不能为空");
        if (string.IsNullOrEmpty(_apiKey))
            return (false, new(), new(), "API Key 未配置");

        try
        {
            // Steps are clamped to 1..50 inside the payload, while size and guidanceScale are sent
            // exactly as given.
            var payload = new JObject
            {
                ["model"] = model,
                ["prompt"] = prompt,
                ["image_size"] = size,
                ["num_inference_steps"] = Math.Clamp(steps, 1, 50),
                ["guidance_scale"] = guidanceScale,
                ["batch_size"] = count
            };

            if (!string.IsNullOrWhiteSpace(negativePrompt))
                payload["negative_prompt"] = negativePrompt.Trim();

            // Image-to-image is used only when a reference is present. A null strength defaults to
            // 0.75, and any value is clamped into 0.05..1.0, so 1.5 becomes 1.0.
            if (!string.IsNullOrWhiteSpace(referenceImageDataUri))
            {
                // 图生图：image + strength
                payload["image"] = referenceImageDataUri.Trim();
                payload["strength"] = Math.Clamp(referenceStrength ?? 0.75, 0.05, 1.0);
            }

            var content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/images/generations");
            request.Headers.Add("Authorization", $"Bearer {_apiKey}");
            request.Content = content;
            
            using var response = await _httpClient.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The code first tries to read "code" and "message" from a JSON error body. If the
                // body does not parse, the catch reports the numeric status and at most the first
                // 200 characters of the body.
                try
                {
                    var errorJson = JObject.Parse(responseJson);
                    var errorCode = errorJson["code"]?.ToString() ?? response.StatusCode.ToString();
                    var errorMsg = errorJson["message"]?.ToString() ?? responseJson;
                    return (false, new(), new(), $"API错误 [{errorCode}]: {errorMsg}");
                }
                catch
                {
                    return (false, new(), new(), $"HTTP错误: {(int)response.StatusCode} - {responseJson.Substring(0, Math.Min(200, responseJson.Length))}");
                }
            }

            var jsonObj = JObject.Parse(responseJson);
            var images = jsonObj["images"];

            // A missing or empty "images" array is reported as an error even though the HTTP
            // status was a success.
            if (images == null || !images.HasValues)
                return (false, new(), new(), "API返回结果为空");

            var urls = new List<string>();
            var base64Datas = new List<string>();

            foreach (var img in images)
            {
                var url = img["url"]?.ToString() ?? "";
                var base64 = img["b64_json"]?.ToString() ?? "";
                
                // An entry is kept when it has either a url or b64_json. Both lists get an item
                // together, so they stay index-aligned, with an empty string standing in for
                // whichever field is absent.
                if (!string.IsNullOrEmpty(url) || !string.IsNullOrEmpty(base64))
                {
                    urls.Add(url);
                    base64Datas.Add(base64);
                }
            }

            // Success is false when every entry lacked both fields, and in that case the error
            // text is empty.
            return (urls.Count > 0, urls, base64Datas, "");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as TaskCanceledException, which is why this case
            // gets the timeout message.
            return (false, new(), new(), "请求超时（120秒），请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            return (false, new(), new(), $"网络请求失败: {ex.Message}");
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return (false, new(), new(), "解析响应JSON失败");
        }
        catch (Exception ex)
        {
            return (false, new(), new(), $"未知错误: {ex.Message}");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The client is disposed at most once, and only on the explicit Dispose path, not from a
    /// finalizer.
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
