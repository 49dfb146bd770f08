// Stands in for the online read-aloud TTS (the Edge "read aloud" WebSocket service) used for
// voice replies. Same protocol: a speech.config text message, then an SSML text message; the
// answer is turn.start, binary frames (2-byte header length, header with Path:audio, MP3 data)
// and turn.end. The audio is generated per request: silent MPEG-2 Layer III frames whose count
// follows the length of the spoken text and the prosody rate, so it is a valid, playable MP3.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class ReadAloudTts
    {
        public const string Path = "/consumer/speech/synthesize/readaloud/edge/v1";
        private const string TrustedClientToken = "6A5AA1D4EAFF4E9FB37E23D68491D6F4";
        private const string Mp3Format = "audio-24khz-48kbitrate-mono-mp3";
        private static readonly Regex ShortVoice = new(@"^[a-z]{2}-[A-Z]{2}(-[a-z]+)?-[A-Za-z]+Neural$");

        public static void Map(WebApplication app)
        {
            app.Map(Path, async (HttpContext ctx) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
                // Like the real service, a connection without a current Sec-MS-GEC token is refused.
                if (!GecIsCurrent(ctx.Request.Query["Sec-MS-GEC"].ToString())) { ctx.Response.StatusCode = 403; return; }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                await ServeAsync(ws, ctx.RequestAborted);
            });
        }

        private static bool GecIsCurrent(string gec)
        {
            long ticks = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 11644473600L) * 10_000_000L;
            ticks -= ticks % 3_000_000_000L;
            // The previous 5-minute window is accepted too, for a client that rounded just before a boundary.
            foreach (var t in new[] { ticks, ticks - 3_000_000_000L })
                if (string.Equals(gec, Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(t + TrustedClientToken))), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static async Task ServeAsync(WebSocket ws, CancellationToken ct)
        {
            string format = Mp3Format;
            var buffer = new byte[8192];
            while (ws.State == WebSocketState.Open)
            {
                using var msg = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ct);
                    msg.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                    return;
                }
                if (r.MessageType != WebSocketMessageType.Text) continue;

                var (headers, body) = Split(Encoding.UTF8.GetString(msg.ToArray()));
                headers.TryGetValue("Path", out var path);
                if (path == "speech.config")
                {
                    format = JObject.Parse(body).SelectToken("context.synthesis.audio.outputFormat")?.ToString() ?? Mp3Format;
                    continue;
                }
                if (path != "ssml") continue;

                if (format != Mp3Format)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unsupported outputFormat " + format, ct);
                    return;
                }
                XElement voice;
                try
                {
                    voice = XDocument.Parse(body).Root!.Elements().First(e => e.Name.LocalName == "voice");
                }
                catch (Exception ex)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.InvalidPayloadData, "bad SSML: " + ex.Message, ct);
                    return;
                }
                headers.TryGetValue("X-RequestId", out var requestId);
                string prefix = $"X-RequestId:{requestId}\r\n";
                await SendTextAsync(ws, prefix + "Content-Type:application/json; charset=utf-8\r\nPath:turn.start\r\n\r\n{\"context\":{\"serviceTag\":\"" + Guid.NewGuid().ToString("N") + "\"}}", ct);

                // An unknown voice gets no audio, only the end of the turn, as with the real service.
                string voiceName = voice.Attribute("name")?.Value ?? "";
                if (ShortVoice.IsMatch(voiceName))
                {
                    var prosody = voice.Descendants().FirstOrDefault(e => e.Name.LocalName == "prosody");
                    int rate = int.TryParse(Regex.Match(prosody?.Attribute("rate")?.Value ?? "", @"^[+-]?\d+").Value, out var rv) ? rv : 0;
                    byte[] audio = GenerateMp3(voice.Value, rate);
                    byte[] header = Encoding.UTF8.GetBytes(prefix + "Content-Type:audio/mpeg\r\nX-StreamId:" + Guid.NewGuid().ToString("N") + "\r\nPath:audio\r\n");
                    // Audio goes out in chunks of whole frames, several messages per turn like the real service.
                    for (int off = 0; off < audio.Length; off += FrameBytes * 16)
                    {
                        int n = Math.Min(FrameBytes * 16, audio.Length - off);
                        var frame = new byte[2 + header.Length + n];
                        frame[0] = (byte)(header.Length >> 8);
                        frame[1] = (byte)header.Length;
                        header.CopyTo(frame, 2);
                        Array.Copy(audio, off, frame, 2 + header.Length, n);
                        await ws.SendAsync(frame, WebSocketMessageType.Binary, true, ct);
                    }
                }
                await SendTextAsync(ws, prefix + "Content-Type:application/json; charset=utf-8\r\nPath:turn.end\r\n\r\n{}", ct);
            }
        }

        // MPEG-2 Layer III, 24 kHz, 48 kbit/s, mono: 576 samples (24 ms) in 72 * 48000 / 24000 = 144 bytes.
        private const int FrameBytes = 144;

        /// <summary>Silent MP3 lasting about a quarter second per spoken character, scaled by the rate.</summary>
        private static byte[] GenerateMp3(string text, int ratePercent)
        {
            int chars = text.Count(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c));
            double seconds = Math.Max(0.3, chars * 0.25 / Math.Max(0.1, 1 + ratePercent / 100.0));
            int frames = (int)Math.Ceiling(seconds / 0.024);
            var mp3 = new byte[frames * FrameBytes];
            for (int i = 0; i < frames; i++)
            {
                // Sync + MPEG-2 + Layer III + no CRC; bitrate index 6 (48k), rate index 1 (24k); mono.
                // The 9-byte side info and the main data stay zero: no Huffman bits, i.e. silence.
                mp3[i * FrameBytes] = 0xFF;
                mp3[i * FrameBytes + 1] = 0xF3;
                mp3[i * FrameBytes + 2] = 0x64;
                mp3[i * FrameBytes + 3] = 0xC0;
            }
            return mp3;
        }

        private static (Dictionary<string, string> headers, string body) Split(string message)
        {
            int end = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in (end >= 0 ? message[..end] : message).Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            return (headers, end >= 0 ? message[(end + 4)..] : "");
        }

        private static Task SendTextAsync(WebSocket ws, string text, CancellationToken ct)
            => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
    }
}
