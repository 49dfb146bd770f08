/*
 * Turns text into audio through a remote endpoint. The text is sent as a query parameter, the JSON
 * reply is checked for a success code, an audio URL is pulled from it and downloaded, and the
 * bytes come back in a (success, data, error) tuple. Every failure, including timeouts and
 * exceptions, is returned as an error message rather than thrown. IsReady and StatusText are
 * constants and do not contact the service.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelreRix.Services
{
    /// <summary>
    /// 必剪泡芙 TTS 语音合成服务（通过远程API，15秒超时）
    /// </summary>
    public class LocalTTSService : IDisposable
    {
        private static readonly string BridavexApiUrl = "https://api.milorapart.top/apis/mbAIsc";
        /// <summary>
        /// One static client serves all instances. The 15-second timeout applies to each request
        /// separately, so the reply and the audio download can each take up to 15 seconds.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// 通过泡芙API合成语音，并下载返回的音频数据
        /// </summary>
        public async Task<(bool success, byte[] audioData, string error)> SynthesizeSpeechAsync(
            string text, string voiceName = "")
        {
            if (string.IsNullOrWhiteSpace(text))
                return (false, Array.Empty<byte>(), "合成文本不能为空");
            try
            {
                // Escaping keeps spaces, '&' and non-ASCII text intact inside the query string.
                var encoded = Uri.EscapeDataString(text);
                var url = $"{BridavexApiUrl}?text={encoded}";
                using var response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                    return (false, Array.Empty<byte>(), $"泡芙API请求失败: HTTP {(int)response.StatusCode}");
                // The success test below is a plain substring match, so it accepts only the
                // compact form "code":200 with no space. Error text quotes at most the first 200
                // characters of the reply.
                var json = await response.Content.ReadAsStringAsync();
                // API返回 JSON，"code":200 表示成功，"url" 字段为音频地址
                if (!json.Contains("\"code\":200"))
                    return (false, Array.Empty<byte>(), "泡芙API返回错误: " + json.Substring(0, Math.Min(200, json.Length)));
                // The URL is taken by regex, then JSON escapes such as \/ are unescaped.
                var urlMatch = Regex.Match(json, @"""url"":""([^""]+)""");
                if (!urlMatch.Success)
                    return (false, Array.Empty<byte>(), "泡芙API未返回音频URL: " + json.Substring(0, Math.Min(200, json.Length)));
                // Wrapping the captured text in quotes and deserializing it as a JSON string
                // undoes escapes, e.g. a\/b becomes a/b.
                var audioUrl = JsonSerializer.Deserialize<string>("\"" + urlMatch.Groups[1].Value + "\"");
                using var audioResponse = await _httpClient.GetAsync(audioUrl);
                if (!audioResponse.IsSuccessStatusCode)
                    return (false, Array.Empty<byte>(), $"音频下载失败: HTTP {(int)audioResponse.StatusCode}");
                var bytes = await audioResponse.Content.ReadAsByteArrayAsync();
                // Bodies under 100 bytes are treated as not being audio.
                if (bytes == null || bytes.Length < 100)
                    return (false, Array.Empty<byte>(), "音频数据无效或为空");
                return (true, bytes, "");
            }
            catch (HttpRequestException ex)
            {
                return (false, Array.Empty<byte>(), "网络请求异常: " + ex.Message);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so this catch must
                // stay ahead of the general one.
                return (false, Array.Empty<byte>(), "请求超时（15秒）");
            }
            catch (Exception ex)
            {
                return (false, Array.Empty<byte>(), "TTS合成异常: " + ex.Message);
            }
        }

        /// <summary>始终就绪</summary>
        public static bool IsReady => true;

        /// <summary>状态描述文本</summary>
        public static string StatusText => "[OK] 必剪泡芙TTS就绪: 远程API模式";

        /// <summary>
        /// Only sets a flag. The shared static HttpClient stays open for other instances.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        private bool _disposed;
    }
}
