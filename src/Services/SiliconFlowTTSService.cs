/*
 * Turns text into MP3 audio through a speech endpoint and returns a success flag, the audio bytes
 * and an error text. The constructor keeps the key and creates an instance-owned HttpClient with a
 * 30-second timeout. SynthesizeSpeechAsync checks the text, the key and the voice name against
 * SupportedVoices before posting a JSON request, and treats the raw success body as audio.
 * Disposing the service disposes its client.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services;

/// <summary>硅基流动 TTS（CosyVoice）。</summary>
public class SiliconFlowTTSService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    private bool _disposed;

    /// <summary>可用音色列表。</summary>
    public static readonly HashSet<string> SupportedVoices = new()
    {
        "alex", "benjamin", "charles", "david",
        "anna", "bella", "claire", "diana"
    };

    public SiliconFlowTTSService(string apiKey)
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _apiKey = apiKey;
    }

    /// <summary>合成语音，返回音频字节数组。</summary>
    public async Task<(bool Success, byte[] AudioData, string Error)> SynthesizeSpeechAsync(
        string text, string voiceName = "charles", string model = "FunAudioLLM/CosyVoice2-0.5B")
    {
        if (string.IsNullOrWhiteSpace(text))
            return (false, Array.Empty<byte>(), "合成文本不能为空");

        if (string.IsNullOrEmpty(_apiKey))
            return (false, Array.Empty<byte>(), "硅基流动 TTS API Key 未配置");

        // The check ignores case because the name is lowercased and every entry in the set is
        // lowercase. The original casing, however, is what goes into the request.
        if (!SupportedVoices.Contains(voiceName.ToLowerInvariant()))
            return (false, Array.Empty<byte>(), $"音色 '{voiceName}' 不支持，可用: {string.Join(", ", SupportedVoices)}");

        try
        {
            // The voice field joins model and voice name, so model "M" with voice "anna" sends
            // "M:anna". Format, sample rate 44100, speed 1.0 and gain 0.0 are fixed.
            var payload = new JObject
            {
                ["model"] = model,
                ["input"] = text,
                ["voice"] = $"{model}:{voiceName}",
                ["response_format"] = "mp3",
                ["sample_rate"] = 44100,
                ["speed"] = 1.0,
                ["gain"] = 0.0
            };

            var content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.siliconflow.cn/v1/audio/speech");
            request.Headers.Add("Authorization", $"Bearer {_apiKey}");
            request.Content = content;

            using var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // The body is read as text only on failure. A body that is not JSON falls back to
                // reporting just the numeric status.
                try
                {
                    var errorJson = await response.Content.ReadAsStringAsync();
                    var errorObj = JObject.Parse(errorJson);
                    var errorCode = errorObj["code"]?.ToString() ?? response.StatusCode.ToString();
                    var errorMsg = errorObj["message"]?.ToString() ?? errorJson;
                    return (false, Array.Empty<byte>(), $"TTS错误 [{errorCode}]: {errorMsg}");
                }
                catch
                {
                    return (false, Array.Empty<byte>(), $"HTTP错误: {(int)response.StatusCode}");
                }
            }

            // The content type is not checked, so any non-empty success body is returned as audio
            // bytes.
            var audioData = await response.Content.ReadAsByteArrayAsync();

            if (audioData == null || audioData.Length == 0)
                return (false, Array.Empty<byte>(), "TTS返回了空数据");

            return (true, audioData, "");
        }
        catch (TaskCanceledException)
        {
            return (false, Array.Empty<byte>(), "语音合成请求超时（30秒）");
        }
        catch (HttpRequestException ex)
        {
            return (false, Array.Empty<byte>(), $"网络请求失败: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, Array.Empty<byte>(), $"未知错误: {ex.Message}");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The client is released at most once, and only on the explicit Dispose path.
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
