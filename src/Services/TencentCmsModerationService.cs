/*
 * Sends text, images and short audio clips to the Tencent Cloud content-safety APIs and returns
 * tuples instead of throwing. Each public method checks the credentials and its input, builds a
 * JSON body carrying the content as Base64, and hands it to SendAsync. SendAsync signs the request
 * with TC3-HMAC-SHA256 and returns either the inner Response node or an error. A successful
 * response goes through SummarizeSuggestion, which turns the Suggestion string into a fixed
 * probability plus a short text summary. One HttpClient with a 30-second timeout serves every call
 * until Dispose releases it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MelreRix.Services
{
    /// <summary>
    /// 腾讯云内容安全（CMS）：文本（TextModeration）、图片（ImageModeration）、短音频（创建同步任务 CreateAudioModerationSyncTask）。
    /// 使用 TC3-HMAC-SHA256 签名认证（Authorization）。
    /// </summary>
    public class TencentCmsModerationService : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and reused by every SendAsync call; Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _secretId;
        private readonly string _secretKey;
        private readonly string _region;
        /// <summary>
        /// Read only by ModerateAudioBytesAsync; the image request body sets its own BizType value.
        /// </summary>
        private readonly string _audioBizType;
        /// <summary>
        /// Lets Dispose run its body only once, so repeated calls do nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Null keys become empty strings so every public method can reject an unconfigured service
        /// with an error result instead of throwing. Region defaults to ap-guangzhou and the audio
        /// BizType to melrerix when blank.
        /// </summary>
        public TencentCmsModerationService(string secretId, string secretKey, string region = null, string audioBizType = null)
        {
            _secretId = secretId ?? "";
            _secretKey = secretKey ?? "";
            _region = string.IsNullOrWhiteSpace(region) ? "ap-guangzhou" : region.Trim();
            _audioBizType = string.IsNullOrWhiteSpace(audioBizType) ? "melrerix" : audioBizType.Trim();
            // A request that exceeds 30 seconds throws inside SendAsync, where the catch turns it
            // into an error tuple carrying the exception message.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>文本审核（TextModeration）。</summary>
        public async Task<(bool IsOk, float? HateRatio, string RawScores, string Error)> ModerateTextAsync(string text)
        {
            // Blank input is rejected before the credential check, so the empty-text error wins
            // even on an unconfigured service.
            if (string.IsNullOrWhiteSpace(text))
                return (false, null, "", "文本为空");

            if (string.IsNullOrEmpty(_secretId) || string.IsNullOrEmpty(_secretKey))
                return (false, null, "", "腾讯云 SecretId/Key 未配置");

            // The text is UTF-8 encoded and then Base64 encoded, so "hi" is sent as "aGk=".
            var body = new JObject { ["Content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) };
            var (ok, resp, raw, error) = await SendAsync("tms", "tms.tencentcloudapi.com", "TextModeration", "2020-12-29", body);
            // The raw response body is passed back even on failure, so callers can log what the
            // API actually returned.
            if (!ok) return (false, null, raw, error);

            // The float in the result is the Suggestion-based value from SummarizeSuggestion, not
            // a per-category score taken from the response.
            return SummarizeSuggestion(resp);
        }

        /// <summary>图片审核（ImageModeration，FileContent 上传单张）。</summary>
        public async Task<(bool IsOk, float? PornProb, string RawScores, string Error)> ModerateImageAsync(string imagePath)
        {
            // Credentials are checked before the file is touched, so nothing is read when the
            // service is unconfigured.
            if (string.IsNullOrEmpty(_secretId) || string.IsNullOrEmpty(_secretKey))
                return (false, null, "", "腾讯云 SecretId/Key 未配置");

            byte[] data;
            try
            {
                // Any read failure, such as a missing file or a null path, becomes an error tuple
                // carrying the exception message.
                data = await File.ReadAllBytesAsync(imagePath);
            }
            catch (Exception ex)
            {
                return (false, null, "", "读取图片失败: " + ex.Message);
            }
            if (data.Length == 0)
                return (false, null, "", "图片内容为空");

            // The limit is 10485760 raw bytes, checked before encoding; Base64 adds about a third,
            // so a file at the limit produces roughly a 14 MB request body.
            const int maxSize = 10 * 1024 * 1024; // 10MB
            if (data.Length > maxSize)
                return (false, null, "", "图片超过 10MB，内容安全接口不支持");

            var body = new JObject
            {
                ["FileContent"] = Convert.ToBase64String(data),
                ["BizType"] = "melrerix"
            };

            var (ok, resp, raw, error) = await SendAsync("ims", "ims.tencentcloudapi.com", "ImageModeration", "2020-12-29", body);
            if (!ok) return (false, null, raw, error);

            return SummarizeSuggestion(resp);
        }

        /// <summary>
        /// Matching is case-insensitive, so "block" gives 0.95 and "Review" gives 0.6. Null,
        /// missing or unrecognised suggestions, including "Pass", all fall to 0.02.
        /// </summary>
        private static float SuggestionToProbability(string suggestion)
        {
            return suggestion?.ToUpperInvariant() switch
            {
                "BLOCK" => 0.95f,
                "REVIEW" => 0.6f,
                _ => 0.02f
            };
        }

        /// <summary>短音频单文件上限（约 2 分钟录音）。</summary>
        private const int AudioMaxBytes = 5 * 1024 * 1024;

        /// <summary>
        /// Detects the format from leading magic bytes, checked in this order. "RIFF" followed by
        /// "WAVE" at offset 8 means wav. An "ID3" tag, or an MPEG frame sync, means mp3; for
        /// example FF FB qualifies because 0xFB &amp; 0xE0 equals 0xE0. "ftyp" at offset 4 means
        /// m4a. Anything else is reported as wav.
        /// </summary>
        private static string DetectAudioFormat(byte[] b)
        {
            if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' &&
                b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E')
                return "wav";
            if (b.Length >= 3 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')
                return "mp3";
            if (b.Length >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0)
                return "mp3";
            if (b.Length >= 8 && b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p')
                return "m4a";
            return "wav";
        }

        /// <summary>读取 wav/mp3/m4a 等录音文件后审核（Base64 上传）。</summary>
        public async Task<(bool IsOk, float? ProbSexy, string RawScores, string Error)> ModerateAudioFileAsync(string audioPath)
        {
            byte[] data;
            try
            {
                // The whole file is read before the 5 MB limit and the credentials are checked in
                // ModerateAudioBytesAsync, so an oversized file is loaded fully and then rejected.
                data = await File.ReadAllBytesAsync(audioPath);
            }
            catch (Exception ex)
            {
                return (false, null, "", "读取音频失败: " + ex.Message);
            }

            return await ModerateAudioBytesAsync(data);
        }

        /// <summary>
        /// 创建同步短音频审核任务（CreateAudioModerationSyncTask），结果为综合建议 Suggestion。
        /// https://cloud.tencent.com/document/product/1124/115776
        /// </summary>
        public async Task<(bool IsOk, float? ProbSexy, string RawScores, string Error)> ModerateAudioBytesAsync(byte[] audioBytes)
        {
            if (string.IsNullOrEmpty(_secretId) || string.IsNullOrEmpty(_secretKey))
                return (false, null, "", "腾讯云 SecretId/Key 未配置");

            if (audioBytes == null || audioBytes.Length == 0)
                return (false, null, "", "音频内容为空");

            // The limit is 5242880 raw bytes, applied before Base64 encoding.
            if (audioBytes.Length > AudioMaxBytes)
                return (false, null, "", "音频超过 5MB（约 2 分钟以上），短音频审核接口不支持");

            var body = new JObject
            {
                ["BizType"] = _audioBizType,
                ["DataId"] = $"bridavex_{Guid.NewGuid():N}",
                ["FileFormat"] = DetectAudioFormat(audioBytes),
                ["FileContent"] = Convert.ToBase64String(audioBytes)
            };

            // Timing starts before SendAsync, so the reported seconds include signing, the network
            // round trip and JSON parsing.
            var sw = Stopwatch.StartNew();
            var (ok, resp, raw, error) = await SendAsync("ams", "ams.tencentcloudapi.com",
                "CreateAudioModerationSyncTask", "2020-12-29", body);
            if (!ok)
                return (false, null, raw, error);

            // Only reached on success; SummarizeSuggestion itself never reports failure.
            var (summaryOk, prob, detail, summaryError) = SummarizeSuggestion(resp);

            // The cast truncates elapsed time, so 2.9 seconds is shown as 2 and appended to the
            // summary text.
            return (summaryOk, prob,
                $"{detail}（{(int)sw.Elapsed.TotalSeconds}秒）", summaryError);
        }

        /// <summary>
        /// Always returns IsOk true. A response with Suggestion "Block" and no Label yields (true,
        /// 0.95, "Suggestion=Block Label=", ""). A response with no Suggestion yields 0.02 and an
        /// empty Suggestion value.
        /// </summary>
        private static (bool IsOk, float? ProbSexy, string RawScores, string Error) SummarizeSuggestion(JObject resp)
        {
            var suggestion = resp["Suggestion"]?.ToString();
            var prob = SuggestionToProbability(suggestion);
            var label = resp["Label"]?.ToString() ?? "";
            return (true, prob, $"Suggestion={suggestion} Label={label}", "");
        }

        /// <summary>发送已签名的 POST 请求。</summary>
        private async Task<(bool IsOk, JObject Response, string RawResponse, string Error)> SendAsync(
            string service, string host, string action, string version, JObject body)
        {
            try
            {
                // Serialized once and compactly, because the string that is hashed into the
                // signature must be byte-for-byte the string that is sent.
                var bodyJson = body.ToString(Formatting.None);
                // The timestamp header and the date in the credential scope come from the same
                // instant. Near midnight UTC they therefore cannot disagree.
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string date = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture);

                // TC3-HMAC 签名
                var canonicalHeaders = $"content-type:application/json; charset=utf-8\nhost:{host}\n";
                // These header names and values must match what is actually sent; StringContent
                // with UTF-8 and "application/json" sends exactly "application/json;
                // charset=utf-8".
                var signedHeaders = "content-type;host";
                // The canonical request is built from the method, the path "/", an empty query
                // string, the canonical headers, the signed header names and the lowercase hex
                // SHA-256 of the body.
                var canonicalRequest = $"POST\n/\n\n{canonicalHeaders}\n{signedHeaders}\n{Sha256Hex(bodyJson)}";
                var credentialScope = $"{date}/{service}/tc3_request";
                var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{credentialScope}\n{Sha256Hex(canonicalRequest)}";
                // Derives the signing key by chained HMACs: "TC3" plus the secret key signs the
                // date, that result signs the service name, and that result signs "tc3_request".
                // The final key signs stringToSign, and the signature is formatted as lowercase
                // hex without dashes.
                var signature = BitConverter.ToString(HmacSha256Bytes(HmacSha256Bytes(
                    HmacSha256Bytes(HmacSha256Bytes(Encoding.UTF8.GetBytes("TC3" + _secretKey), Encoding.UTF8.GetBytes(date)),
                        Encoding.UTF8.GetBytes(service)), Encoding.UTF8.GetBytes("tc3_request")), Encoding.UTF8.GetBytes(stringToSign)))
                    .Replace("-", "").ToLowerInvariant();
                // Only the SecretId and the derived signature go into the header; the secret key
                // itself is never transmitted.
                var authorization = $"TC3-HMAC-SHA256 Credential={_secretId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";

                using var request = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/");
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                // TryAddWithoutValidation adds these headers without header-value parsing, so the
                // comma-separated Authorization value is sent as built.
                request.Headers.TryAddWithoutValidation("X-TC-Action", action);
                request.Headers.TryAddWithoutValidation("X-TC-Version", version);
                request.Headers.TryAddWithoutValidation("X-TC-Region", _region);
                request.Headers.TryAddWithoutValidation("X-TC-Timestamp", timestamp.ToString());
                request.Headers.TryAddWithoutValidation("Authorization", authorization);

                using var response = await _httpClient.SendAsync(request);
                // The body is read whatever the HTTP status; the status code only surfaces when
                // the body cannot be parsed.
                var text = await response.Content.ReadAsStringAsync();

                JObject json;
                try
                {
                    json = JObject.Parse(text);
                }
                catch
                {
                    // A non-JSON body is returned as raw text, with an error naming the HTTP
                    // status code.
                    return (false, null, text, $"响应解析失败（HTTP {(int)response.StatusCode}）");
                }

                // The pattern also rejects a Response node that exists but is not a JSON object.
                if (json["Response"] is not JObject rsp)
                    return (false, null, text, "响应缺少 Response 节点");

                var err = rsp["Error"];
                // API-level failures arrive inside Response as an Error node and are reported as
                // "Code: Message".
                if (err != null)
                {
                    var code = err["Code"]?.ToString() ?? "";
                    var message = err["Message"]?.ToString() ?? "";
                    return (false, null, text, $"{code}: {message}");
                }

                return (true, rsp, text, "");
            }
            catch (Exception ex)
            {
                // Catches network, timeout and serialization exceptions; no raw text exists at
                // that point, so an empty string is returned.
                return (false, null, "", ex.Message);
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 input as 64 lowercase hex characters, the form the
        /// signature steps hash and embed.
        /// </summary>
        private static string Sha256Hex(string input)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A fresh HMACSHA256 is created per call and disposed afterwards, because each step of the
        /// key chain uses a different key.
        /// </summary>
        private static byte[] HmacSha256Bytes(byte[] key, byte[] input)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(input);
        }

        /// <summary>
        /// Repeated calls are harmless because of the _disposed flag; any use of the service after
        /// disposal fails inside SendAsync and is returned as an error tuple.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _httpClient?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
