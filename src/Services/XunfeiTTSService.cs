/*
 * Turns text into audio by opening a WebSocket to a remote text-to-speech endpoint whose address
 * carries an HMAC-SHA256 signature. SynthesizeSpeechAsync checks the input and credentials, gets a
 * signed address from BuildAuthUrl, and sends one JSON request holding the whole text. It then
 * gathers audio from the replies until the socket stops being open. Results come back as a
 * (success, audio, error) tuple. Failures carry a message and, where known, the session id and
 * frame counts. The three credentials set in the constructor are the only state the calls share.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace MelreRix.Services
{
    public class XunfeiTTSService : IDisposable
    {
        private readonly string _appId;
        private readonly string _apiSecret;
        private readonly string _apiKey;
        private bool _disposed;
        /// <summary>
        /// Voice names that SynthesizeSpeechAsync accepts. The caller's name is lowercased only for
        /// this lookup, so "XiaoYan" passes, but the original casing is what goes into the request.
        /// </summary>
        public static readonly HashSet<string> FreeVoiceNames = new()
        {
            "xiaoyan", "xiaofeng", "aisjiuxu", "aisxping", "aisjinger", "aisbabyxu",
            "aixiaoxin", "aisjianguo"
        };
        public XunfeiTTSService(string appId, string apiSecret, string apiKey)
        {
            _appId = appId; _apiSecret = apiSecret; _apiKey = apiKey;
        }
        /// <summary>
        /// Timeouts, socket errors and other exceptions inside the try all become a false result
        /// with an empty array and a message. The checks above the try read voiceName with
        /// ToLowerInvariant, so voiceName must not be null.
        /// </summary>
        public async Task<(bool success, byte[] audioData, string error)> SynthesizeSpeechAsync(string text, string voiceName = "xiaoyan")
        {
            if (string.IsNullOrWhiteSpace(text)) return (false, System.Array.Empty<byte>(), "合成文本不能为空");
            if (string.IsNullOrEmpty(_appId) || string.IsNullOrEmpty(_apiSecret) || string.IsNullOrEmpty(_apiKey)) return (false, System.Array.Empty<byte>(), "讯飞TTS配置不完整");
            if (!FreeVoiceNames.Contains(voiceName.ToLowerInvariant())) return (false, System.Array.Empty<byte>(), $"发音人 '{voiceName}' 不在免费列表中");
            ClientWebSocket? ws = null;
            try
            {
                string authUrl = BuildAuthUrl();
                ws = new ClientWebSocket();
                ws.Options.SetBuffer(65536, 65536);
                // This single 30-second token covers the connect, the send and every receive
                // together, not each step on its own.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await ws.ConnectAsync(new Uri(authUrl), timeoutCts.Token);
                // The UTF-8 bytes of the text are base64-encoded before they go into the data
                // section of the request.
                string textBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                string payload = new JObject
                {
                    ["common"] = new JObject { ["app_id"] = _appId },
                    ["business"] = new JObject { ["aue"] = "lame", ["auf"] = "audio/L16;rate=16000", ["vcn"] = voiceName, ["speed"] = 50, ["volume"] = 50, ["pitch"] = 50, ["tte"] = "UTF8" },
                    ["data"] = new JObject { ["text"] = textBase64, ["status"] = 2 }
                }.ToString(Newtonsoft.Json.Formatting.None);
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                await ws.SendAsync(new ArraySegment<byte>(payloadBytes), WebSocketMessageType.Text, true, timeoutCts.Token);
                var audioBytes = new System.Collections.Generic.List<byte>();
                byte[] buffer = new byte[65536];
                string? sid = null;
                string? lastTextResponse = null;
                int textFrameCount = 0;
                int binaryFrameCount = 0;
                // Audio may arrive as raw binary frames or as base64 in the data.audio field of
                // JSON text frames. Both kinds are appended to audioBytes in the order they
                // arrive.
                while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                {
                    // Each receive reuses the buffer from index 0, so only the first result.Count
                    // bytes of it are valid for this frame.
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    else if (result.MessageType == WebSocketMessageType.Binary) { binaryFrameCount++; byte[] chunk = new byte[result.Count]; Array.Copy(buffer, 0, chunk, 0, result.Count); audioBytes.AddRange(chunk); }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        textFrameCount++;
                        string responseText = Encoding.UTF8.GetString(buffer, 0, result.Count);
                        lastTextResponse = responseText;
                        try
                        {
                            JObject response = JObject.Parse(responseText);
                            string errorCode = response["code"]?.ToString() ?? "";
                            // Keeps the most recent sid. A reply without one leaves the earlier
                            // value in place.
                            sid = response["sid"]?.ToString() ?? sid;
                            // Any non-empty code other than "0" ends the call at once with the
                            // server's message, and audio gathered so far is dropped. A reply with
                            // no code is treated like "0".
                            if (errorCode != "0" && !string.IsNullOrWhiteSpace(errorCode)) { string errorMessage = response["message"]?.ToString() ?? "未知错误"; return (false, System.Array.Empty<byte>(), $"TTS错误 [{errorCode}]: {errorMessage} | sid: {sid}"); }
                            var data = response["data"];
                            if (data != null) { string? audioBase64 = data["audio"]?.ToString(); if (!string.IsNullOrEmpty(audioBase64)) { audioBytes.AddRange(Convert.FromBase64String(audioBase64)); } }
                        }
                        catch (Exception) { }
                    }
                }
                // When no audio arrived, the error carries the frame counts, the final socket
                // state and at most 200 characters of the last text reply. For example, a
                // 350-character reply is cut to its first 200.
                if (audioBytes.Count == 0) { string debug = $"文本帧:{textFrameCount} 二进制帧:{binaryFrameCount} WS最终状态:{ws.State}"; if (!string.IsNullOrEmpty(lastTextResponse)) debug += $" | 最后响应: {lastTextResponse.Substring(0, Math.Min(200, lastTextResponse.Length))}"; return (false, System.Array.Empty<byte>(), $"TTS未返回音频数据 | sid: {sid} | {debug}"); }
                return (true, audioBytes.ToArray(), "");
            }
            catch (OperationCanceledException) { return (false, System.Array.Empty<byte>(), "语音合成请求超时（30秒）"); }
            catch (WebSocketException ex) { return (false, System.Array.Empty<byte>(), $"WebSocket连接失败: {ex.Message}"); }
            catch (Exception ex) { return (false, System.Array.Empty<byte>(), $"未知错误: {ex.Message}"); }
            finally
            {
                // Only a socket that is still open gets a close handshake. It uses
                // CancellationToken.None so it can run even after the timeout has fired, and
                // disposal happens in every case.
                if (ws != null && ws.State == WebSocketState.Open)
                {
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                }
                ws?.Dispose();
            }
        }

        /// <summary>
        /// Builds the string "host: …\ndate: …\nGET path HTTP/1.1" and hashes it with HMAC-SHA256
        /// keyed by the API secret. The base64 signature goes into an authorization line that names
        /// the API key. That line is base64-encoded and URL-encoded into the query, next to the
        /// date and host. The UTC date is taken on each call, so every connection gets a new
        /// signature.
        /// </summary>
        private string BuildAuthUrl()
        {
            var url = new Uri("wss://tts-api.xfyun.cn/v2/tts");
            string host = url.Host, requestLine = url.PathAndQuery;
            string date = DateTime.UtcNow.ToString("r");
            string signatureOrigin = $"host: {host}\ndate: {date}\nGET {requestLine} HTTP/1.1";
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_apiSecret));
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureOrigin)));
            string authorizationOrigin = $"api_key=\"{_apiKey}\", algorithm=\"hmac-sha256\", headers=\"host date request-line\", signature=\"{signature}\"";
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(authorizationOrigin));
            return $"{url.Scheme}://{url.Host}{url.PathAndQuery}?authorization={HttpUtility.UrlEncode(encoded)}&date={HttpUtility.UrlEncode(date)}&host={host}";
        }

        /// <summary>
        /// Only sets _disposed. Each synthesis call creates and disposes its own socket.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
