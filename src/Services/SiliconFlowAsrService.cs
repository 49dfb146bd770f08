/*
 * Sends one local audio file to a speech-to-text endpoint as a multipart POST and returns a
 * success flag, the trimmed transcript and an error message instead of throwing.
 * TranscribeFileAsync checks the key, the file and its size, builds the URL through
 * NormalizeAsrUrl, and uses Truncate only to shorten error bodies. All calls share one static
 * HttpClient.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services;

/// <summary>硅基流动 SenseVoice 语音转文字。</summary>
public static class SiliconFlowAsrService
{
    public const string DefaultModel = "FunAudioLLM/SenseVoiceSmall";

    /// <summary>
    /// Reused by every call; when its 30-second timeout expires, the failure surfaces as
    /// TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<(bool Ok, string Text, string Error)> TranscribeFileAsync(
        string apiKey, string baseUrl, string filePath, string model = DefaultModel)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(apiKey)) return (false, "", "未配置 SiliconFlowApiKey，无法转写语音");
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return (false, "", "音频文件不存在");
            // The limit is 25 * 1024 * 1024 = 26,214,400 bytes, checked before anything is
            // uploaded.
            if (new FileInfo(filePath).Length > 25 * 1024 * 1024)
                return (false, "", "音频文件过大（>25MB）");

            var url = NormalizeAsrUrl(baseUrl);
            using var form = new MultipartFormDataContent();
            using var fs = File.OpenRead(filePath);
            var fileContent = new StreamContent(fs);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(fileContent, "file", Path.GetFileName(filePath));
            form.Add(new StringContent(string.IsNullOrWhiteSpace(model) ? DefaultModel : model), "model");

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("Authorization", $"Bearer {apiKey}");
            request.Content = form;
            using var response = await SharedClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (false, "", $"HTTP {(int)response.StatusCode}: {Truncate(body, 160)}");

            var jo = JObject.Parse(body);
            // Only the top-level "text" field is read, and a missing or whitespace-only value
            // counts as failure.
            var text = jo["text"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(text)) return (false, "", "转写结果为空");
            return (true, text, "");
        }
        catch (TaskCanceledException)
        {
            return (false, "", "转写请求超时（30秒）");
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Example: "…/v1/" becomes "…/v1/audio/transcriptions", while a URL already ending in that
    /// path, in any casing, is only trimmed.
    /// </summary>
    private static string NormalizeAsrUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return "https://api.siliconflow.cn/v1/audio/transcriptions";
        baseUrl = baseUrl.Trim().TrimEnd('/');
        if (baseUrl.EndsWith("/audio/transcriptions", StringComparison.OrdinalIgnoreCase))
            return baseUrl;
        return baseUrl + "/audio/transcriptions";
    }

    private static string Truncate(string s, int max)
    {
        // With max 160, a 200-character body comes back as its first 160 characters plus an
        // ellipsis; null or short input is returned as is.
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
        return s[..max] + "…";
    }
}
