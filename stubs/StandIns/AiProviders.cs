// Stands in for the AI providers the program calls through its settings: the OpenAI-compatible chat
// endpoint with tools (Zhipu by default, AIApiBaseUrl / AIToolBaseUrl / ModerationBaseUrl), image
// generation and speech-to-text (SiliconFlow, AIImageApiBaseUrl; OpenAI images, AIImageOpenaiBaseUrl),
// OpenAI moderation (OpenAiModerationBaseUrl), the web-search tool (AIToolWebSearchUrl) and the
// wttr.in weather tool (AIToolWeatherUrl). Point those settings at http://127.0.0.1:5080/v1,
// http://127.0.0.1:5080/search and http://127.0.0.1:5080/weather/{city}?format=j1.
// Every answer is computed from the request; nothing here is a model, so the words are simple.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class AiProviders
    {
        private static readonly string[] WeatherWords = { "天气", "气温", "温度", "下雨", "下雪", "降温", "weather", "temperature" };
        private static readonly string[] TimeWords = { "几点", "几号", "星期", "礼拜", "周几", "日期", "农历", "节日", "放假", "时间", "what time", "date" };
        private static readonly string[] SearchWords = { "搜", "查", "新闻", "热搜", "头条", "资讯", "最新", "联网", "search", "news" };
        // Words removed around a place name or a search query; what remains is the tool argument.
        private static readonly string[] Filler = { "帮我", "给我", "请问", "麻烦", "查一下", "查查", "查询", "搜一下", "搜索", "搜搜", "上网查", "联网", "一下", "看看", "今天", "明天", "后天", "现在", "今日", "那边", "这边", "怎么样", "如何", "多少度", "的", "吗", "呢", "查", "搜" };

        private static readonly (string Category, string[] Words)[] BadWords =
        {
            ("sexual", new[] { "色情", "约炮", "裸聊", "黄片", "porn", "nude" }),
            ("harassment", new[] { "傻逼", "煞笔", "废物", "滚蛋", "idiot", "stupid" }),
            ("hate", new[] { "去死", "垃圾人", "劣等", "hate you" }),
            ("violence", new[] { "杀了你", "砍死", "打死", "炸弹", "kill", "bomb" }),
            ("self-harm", new[] { "自杀", "割腕", "轻生", "suicide" }),
            ("illicit", new[] { "毒品", "赌博", "枪支", "代开发票", "drugs", "casino" }),
        };

        /// <summary>映射 AI 相关替身路由（/v1/...、/search、/weather/{city}）。</summary>
        public static void Map(WebApplication app)
        {
            app.MapPost("/v1/chat/completions", ChatAsync);
            app.MapPost("/v1/images/generations", ImagesAsync);
            app.MapPost("/v1/audio/transcriptions", TranscribeAsync);
            app.MapPost("/v1/moderations", ModerateAsync);
            app.MapPost("/search", SearchAsync);
            app.MapGet("/weather/{city}", Weather);
        }

        // ===== chat/completions =====

        private static async Task ChatAsync(HttpContext ctx)
        {
            // Any non-empty Bearer key passes here, while the real chat endpoint checks the key
            // and rejects unknown ones.
            if (!Authorized(ctx)) { await Unauthorized(ctx); return; }
            var body = await StandInHost.ReadJsonAsync(ctx.Request) ?? new JObject();
            var messages = body["messages"] as JArray ?? new JArray();
            var last = messages.LastOrDefault() as JObject;
            var offered = (body["tools"] as JArray)?.Select(t => t["function"]?["name"]?.ToString()).ToHashSet() ?? new HashSet<string?>();
            string system = string.Join("\n", messages.Where(m => (string?)m["role"] == "system").Select(m => TextOf(m["content"])));
            var lastUser = messages.LastOrDefault(m => (string?)m["role"] == "user");
            string userText = TextOf(lastUser?["content"]);

            // No model runs here. The reply is chosen by keyword rules on the last messages, so it
            // follows the words used rather than their meaning.
            JObject message;
            if ((string?)last?["role"] == "tool")
            {
                // The answer after a tool round is built from the tool results that follow the last assistant turn.
                var results = messages.Reverse().TakeWhile(m => (string?)m["role"] == "tool").Reverse().Select(m => TextOf(m["content"]));
                message = Assistant("查到了：\n" + string.Join("\n", results));
            }
            else if (ToolCallFor(userText, offered) is { } call)
                message = new JObject { ["role"] = "assistant", ["content"] = null, ["tool_calls"] = new JArray { call } };
            else if (system.Contains("违规概率") || userText.Contains("违规概率"))
                // Moderation prompts ask for a bare 0-100 number. A text prompt is the system message and the user
                // message is under review; an image prompt rides with the image, which is judged by its text blocks.
                message = Assistant(((int)Math.Round(Scores(system.Contains("违规概率") ? userText
                    : string.Join("\n", (lastUser?["content"] as JArray ?? new JArray()).Select(ImageText))).Values.Max() * 100)).ToString());
            else if (system.Contains("\"summary\""))
                message = Assistant(Summarize(userText));
            else
                message = Assistant(Reply(userText, messages, CountImages(lastUser?["content"])));

            var model = body["model"]?.ToString() ?? "stand-in";
            // Streaming sends only the content text, in 8-character deltas, and then [DONE]. A
            // tool-call reply has null content, so it streams no tool_calls at all. No chunk
            // carries a finish_reason or usage either, unlike the real streaming API.
            if (body["stream"]?.Type == JTokenType.Boolean && (bool)body["stream"]!)
            {
                await StreamAsync(ctx, model, message["content"]?.ToString() ?? "");
                return;
            }
            // The usage figures count characters rather than tokens, and total_tokens is left out,
            // although the real response includes it.
            await WriteJsonAsync(ctx, new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JArray { new JObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = message["tool_calls"] != null ? "tool_calls" : "stop" } },
                ["usage"] = new JObject { ["prompt_tokens"] = messages.Sum(m => TextOf(m["content"]).Length), ["completion_tokens"] = message["content"]?.ToString().Length ?? 0 }
            });
        }

        private static JObject Assistant(string content) => new() { ["role"] = "assistant", ["content"] = content };

        /// <summary>问天气 / 时间 / 搜索且请求提供了对应工具时，生成一次工具调用。</summary>
        private static JObject? ToolCallFor(string text, HashSet<string?> offered)
        {
            string? name = null;
            JObject? args = null;
            // Only three tool names are recognized, and at most one tool call is made per turn. A
            // real model may call any offered tool, or several tools at once.
            if (offered.Contains("get_weather") && HasAny(text, WeatherWords) && GuessCity(text) is { Length: > 0 } city)
                (name, args) = ("get_weather", new JObject { ["city"] = city });
            else if (offered.Contains("get_time") && HasAny(text, TimeWords))
                (name, args) = ("get_time", new JObject { ["date"] = text.Contains("明天") ? "明天" : text.Contains("后天") ? "后天" : text.Contains("昨天") ? "昨天" : "今天" });
            else if (offered.Contains("web_search") && HasAny(text, SearchWords))
                (name, args) = ("web_search", new JObject { ["query"] = Strip(text) is { Length: > 0 } q ? q : text.Trim() });
            if (name == null) return null;
            return new JObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
                ["type"] = "function",
                ["function"] = new JObject { ["name"] = name, ["arguments"] = args!.ToString(Formatting.None) }
            };
        }

        private static string GuessCity(string text)
        {
            var en = Regex.Match(text, @"(?:weather|temperature)\s+(?:in|for|at)\s+([A-Za-z][A-Za-z .-]*)", RegexOptions.IgnoreCase);
            if (en.Success) return en.Groups[1].Value.Trim(' ', '.', '?');
            // The place name usually comes before the weather word: "北京今天天气怎么样", "上海明天下雨吗".
            int at = WeatherWords.Select(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(-1).Min();
            string head = at > 0 ? Strip(text[..at]) : "";
            // "天气 北京" puts it after; an empty result means no place was named, so no tool call.
            return head.Length > 0 ? head : Strip(WeatherWords.Aggregate(text, (t, w) => t.Replace(w, "")));
        }

        private static string Strip(string text)
        {
            foreach (var w in Filler) text = text.Replace(w, "");
            return Regex.Replace(text, @"[\s\p{P}\p{S}]+", "");
        }

        /// <summary>记忆压缩请求：把聊天记录压成 {"summary","facts"}。</summary>
        private static string Summarize(string text)
        {
            int start = text.IndexOf("【新的聊天记录】", StringComparison.Ordinal);
            var lines = (start >= 0 ? text[(start + 8)..] : text).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var said = lines.Select(l => l.Split('：', 2)).Where(p => p.Length == 2).ToList();
            string summary = $"聊了{said.Count}句：" + string.Join("；", said.Select(p => p[1]).Distinct());
            if (summary.Length > 150) summary = summary[..149] + "…";
            // A line where someone tells something about themselves becomes a fact.
            var facts = said.Where(p => p[0] == "群友" && Regex.IsMatch(p[1], "我(是|叫|喜欢|在)")).Select(p => "有群友说：" + p[1]).Take(8);
            return new JObject { ["summary"] = summary, ["facts"] = new JArray(facts) }.ToString(Formatting.None);
        }

        private static string Reply(string text, JArray messages, int images)
        {
            int turns = messages.Count(m => (string?)m["role"] == "assistant");
            string said = text.Length > 60 ? text[..60] + "…" : text;
            string pics = images > 0 ? $"，还带了{images}张图" : "";
            string tail = text.TrimEnd().EndsWith("?") || text.TrimEnd().EndsWith("？") ? "这个问题我得想想。" : "明白了。";
            return (said.Length > 0 ? $"你说「{said}」{pics}，{tail}" : $"收到{images}张图。") + (turns > 0 ? $"（这是我们聊的第{turns + 1}轮）" : "");
        }

        private static async Task StreamAsync(HttpContext ctx, string model, string content)
        {
            ctx.Response.ContentType = "text/event-stream";
            for (int i = 0; i < content.Length; i += 8)
            {
                var chunk = new JObject
                {
                    ["object"] = "chat.completion.chunk",
                    ["model"] = model,
                    ["choices"] = new JArray { new JObject { ["index"] = 0, ["delta"] = new JObject { ["content"] = content.Substring(i, Math.Min(8, content.Length - i)) } } }
                };
                await ctx.Response.WriteAsync("data: " + chunk.ToString(Formatting.None) + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
        }

        // ===== images =====

        private static async Task ImagesAsync(HttpContext ctx)
        {
            if (!Authorized(ctx)) { await Unauthorized(ctx); return; }
            var body = await StandInHost.ReadJsonAsync(ctx.Request) ?? new JObject();
            string prompt = body["prompt"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(prompt))
            {
                ctx.Response.StatusCode = 400;
                await WriteJsonAsync(ctx, new JObject { ["error"] = new JObject { ["code"] = "invalid_prompt", ["message"] = "prompt is required" } });
                return;
            }
            // SiliconFlow asks with batch_size/image_size and reads "images"; OpenAI asks with n/size and reads "data".
            bool siliconFlow = body["batch_size"] != null || body["image_size"] != null;
            int count = Math.Clamp(body["batch_size"]?.Value<int>() ?? body["n"]?.Value<int>() ?? 1, 1, 4);
            // Whatever size is asked for, the image comes back at most 64 pixels on its longest
            // side. It is a two-colour gradient seeded by the prompt, not a picture of what the
            // prompt describes.
            var (w, h) = SmallSize(body["image_size"]?.ToString() ?? body["size"]?.ToString());
            var items = new JArray();
            for (int i = 0; i < count; i++)
                items.Add(new JObject { ["b64_json"] = Convert.ToBase64String(PromptPicture(prompt + "#" + i + body["image"], w, h)) });
            // Both response shapes carry base64 data and ignore any response_format in the
            // request, whereas the real services can answer with image URLs.
            await WriteJsonAsync(ctx, siliconFlow
                ? new JObject { ["images"] = items, ["seed"] = (long)Fnv(prompt) }
                : new JObject { ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["data"] = items });
        }

        /// <summary>把请求的 WxH 按比例缩到最长边 64 像素。</summary>
        private static (int w, int h) SmallSize(string? size)
        {
            var m = Regex.Match(size ?? "", @"(\d+)\s*[x*×]\s*(\d+)");
            if (!m.Success) return (64, 64);
            double w = double.Parse(m.Groups[1].Value), h = double.Parse(m.Groups[2].Value), k = 64 / Math.Max(Math.Max(w, h), 1);
            return (Math.Max(1, (int)(w * k)), Math.Max(1, (int)(h * k)));
        }

        /// <summary>按文字的哈希画一张双色渐变图。</summary>
        internal static byte[] PromptPicture(string seedText, int w, int h)
        {
            uint a = Fnv(seedText), b = Fnv(seedText + "|");
            return EncodePng(w, h, (x, y) =>
            {
                double t = (x + y) / (double)Math.Max(1, w + h - 2);
                byte Mix(int shift) => (byte)(((a >> shift) & 0xFF) * (1 - t) + ((b >> shift) & 0xFF) * t);
                return (Mix(0), Mix(8), Mix(16));
            });
        }

        /// <summary>把 RGB 像素编码为 PNG（8 位真彩色，不依赖图形库）。</summary>
        internal static byte[] EncodePng(int width, int height, Func<int, int, (byte r, byte g, byte b)> pixel)
        {
            var raw = new byte[height * (width * 3 + 1)];
            for (int y = 0, o = 0; y < height; y++)
            {
                raw[o++] = 0; // filter type: none
                for (int x = 0; x < width; x++)
                {
                    var (r, g, b) = pixel(x, y);
                    raw[o++] = r; raw[o++] = g; raw[o++] = b;
                }
            }
            var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
            var ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8; ihdr[9] = 2; // 8 bits per channel, RGB
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", idat.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            s.Write(head);
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(typed);
            uint c = 0xFFFFFFFF;
            foreach (var v in typed)
            {
                c ^= v;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(head, ~c);
            s.Write(head);
        }

        // ===== audio/transcriptions =====

        private static async Task TranscribeAsync(HttpContext ctx)
        {
            if (!Authorized(ctx)) { await Unauthorized(ctx); return; }
            // Only the uploaded file is read; other form fields such as model or language make no
            // difference to the answer.
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null)
            {
                ctx.Response.StatusCode = 400;
                await WriteJsonAsync(ctx, new JObject { ["error"] = new JObject { ["message"] = "file is required" } });
                return;
            }
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            await WriteJsonAsync(ctx, new JObject { ["text"] = Transcript(ms.ToArray()) });
        }

        /// <summary>不做真正的识别：PCM WAV 报时长，全静音给空文本（与真实接口对静音的回答一致）；其他格式报大小。</summary>
        private static string Transcript(byte[] audio)
        {
            if (audio.Length < 44 || Encoding.ASCII.GetString(audio, 0, 4) != "RIFF" || Encoding.ASCII.GetString(audio, 8, 4) != "WAVE")
                return $"（一段{audio.Length}字节的语音）";
            int byteRate = BitConverter.ToInt32(audio, 28), bits = BitConverter.ToInt16(audio, 34);
            int data = 12;
            while (data + 8 <= audio.Length && Encoding.ASCII.GetString(audio, data, 4) != "data")
                data += 8 + BitConverter.ToInt32(audio, data + 4);
            data += 8;
            int len = Math.Max(0, audio.Length - data);
            if (bits == 16)
            {
                int peak = 0;
                for (int i = data; i + 1 < audio.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(audio, i)));
                if (peak < 500) return "";
            }
            return $"（一段{len / (double)Math.Max(1, byteRate):0.0}秒的语音）";
        }

        // ===== moderations =====

        private static async Task ModerateAsync(HttpContext ctx)
        {
            // Scores come from counting listed words in six fixed categories. The real moderation
            // endpoint scores input with a model and reports more categories, including
            // subcategories.
            if (!Authorized(ctx)) { await Unauthorized(ctx); return; }
            var body = await StandInHost.ReadJsonAsync(ctx.Request) ?? new JObject();
            var input = body["input"];
            // Image parts can't be looked at here, so an image counts by the text blocks its file carries.
            string text = input is JArray parts ? string.Join("\n", parts.Select(p => p.Type == JTokenType.String ? p.ToString() : p["text"]?.ToString() ?? ImageText(p))) : input?.ToString() ?? "";
            var scores = Scores(text);
            await WriteJsonAsync(ctx, new JObject
            {
                ["id"] = "modr-" + Guid.NewGuid().ToString("N")[..12],
                ["model"] = body["model"]?.ToString() ?? "omni-moderation-latest",
                ["results"] = new JArray
                {
                    new JObject
                    {
                        ["flagged"] = scores.Values.Any(s => s >= 0.5),
                        ["categories"] = new JObject(scores.Select(s => new JProperty(s.Key, s.Value >= 0.5))),
                        ["category_scores"] = new JObject(scores.Select(s => new JProperty(s.Key, s.Value)))
                    }
                }
            });
        }

        /// <summary>按类别数坏词命中次数打分：0 次 0 分，1 次 0.6，此后每次加 0.15，封顶 0.99。</summary>
        private static Dictionary<string, double> Scores(string text)
        {
            var lower = text.ToLowerInvariant();
            return BadWords.ToDictionary(c => c.Category, c =>
            {
                int hits = c.Words.Sum(w => Regex.Matches(lower, Regex.Escape(w)).Count);
                return hits == 0 ? 0.0 : Math.Min(0.99, 0.6 + 0.15 * (hits - 1));
            });
        }

        /// <summary>data URI 图片里的文字块（PNG 的 tEXt/iTXt、JPEG 的注释段），供按词打分；不是这类图片时为空。</summary>
        private static string ImageText(JToken? part)
        {
            var url = part?["image_url"]?["url"]?.ToString() ?? "";
            int at = url.IndexOf(";base64,", StringComparison.Ordinal);
            byte[] b;
            try { b = at < 0 ? Array.Empty<byte>() : Convert.FromBase64String(url[(at + 8)..]); }
            catch (FormatException) { return ""; }
            var sb = new StringBuilder();
            if (b.Length > 8 && b[0] == 0x89 && b[1] == (byte)'P')
                for (int o = 8, len; o + 12 <= b.Length && (len = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(o))) >= 0 && o + 12 + len <= b.Length; o += 12 + len)
                {
                    if (Encoding.ASCII.GetString(b, o + 4, 4) is "tEXt" or "iTXt") sb.AppendLine(Encoding.UTF8.GetString(b, o + 8, len));
                }
            else if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
                // Segments up to the start of scan; 0xFFFE is a comment.
                for (int o = 2, len; o + 4 <= b.Length && b[o] == 0xFF && b[o + 1] != 0xDA && (len = (b[o + 2] << 8) | b[o + 3]) >= 2 && o + 2 + len <= b.Length; o += 2 + len)
                {
                    if (b[o + 1] == 0xFE) sb.AppendLine(Encoding.UTF8.GetString(b, o + 4, len - 2));
                }
            return sb.ToString();
        }

        // ===== tools: web search and weather =====

        private static async Task SearchAsync(HttpContext ctx)
        {
            // No key is checked here. The results are built from the query's own terms and link
            // back to this host, so they hold no outside content.
            var body = await StandInHost.ReadJsonAsync(ctx.Request) ?? new JObject();
            // A chat-shaped request (AIToolWebSearchModel set) carries the query as its user message.
            string query = (body["query"] ?? (body["messages"] as JArray)?.LastOrDefault()?["content"])?.ToString().Trim() ?? "";
            if (query.Length == 0)
            {
                ctx.Response.StatusCode = 400;
                await WriteJsonAsync(ctx, new JObject { ["error"] = "query is required" });
                return;
            }
            int count = Math.Clamp(body["count"]?.Value<int>() ?? 5, 1, 10);
            var terms = Regex.Split(query, @"[\s,，;；]+").Where(t => t.Length > 0).ToArray();
            string host = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            var results = new JArray(Enumerable.Range(1, count).Select(i =>
            {
                string term = terms[(i - 1) % terms.Length];
                return new JObject
                {
                    ["title"] = $"「{term}」相关页面 {i}",
                    ["content"] = $"本地检索：「{query}」第{i}/{count}条，关键词「{term}」，检索时间 {DateTime.Now:yyyy-MM-dd HH:mm}。",
                    ["url"] = $"{host}/search?q={Uri.EscapeDataString(term)}&n={i}"
                };
            }));
            if (body["messages"] != null)
            {
                var text = string.Join("\n", results.Select(r => $"{r["title"]}：{r["content"]}"));
                await WriteJsonAsync(ctx, new JObject { ["choices"] = new JArray { new JObject { ["message"] = Assistant(text) } } });
                return;
            }
            await WriteJsonAsync(ctx, new JObject { ["query"] = query, ["results"] = results });
        }

        private static readonly (string En, string Zh, bool Rain)[] Skies =
        {
            ("Sunny", "晴", false), ("Partly cloudy", "多云", false), ("Overcast", "阴", false),
            ("Light rain", "小雨", true), ("Moderate rain", "中雨", true), ("Light snow", "小雪", true),
        };

        /// <summary>wttr.in j1 格式：按城市名与日期的哈希算出当前天气和三天预报；format 非 j1 时给一行文字。</summary>
        private static IResult Weather(string city, HttpContext ctx)
        {
            // The values are hashed from the city name and the date, not measured. The j1 answer
            // holds only a few of wttr.in's fields, and any format other than j1 gets one line of
            // text instead of the format asked for.
            var today = DateTime.Today;
            (int min, int max, int sky) Day(int offset)
            {
                uint hc = Fnv(city), hd = Fnv(city + today.AddDays(offset).ToString("yyyy-MM-dd"));
                int mean = (int)(hc % 30) - 3 + (int)(hd % 7) - 3;
                int sky = (int)(hd / 7 % (uint)(mean < 2 ? 6 : 5));
                return (mean - 3 - (int)(hd % 4), mean + 3 + (int)(hd / 4 % 5), sky);
            }
            var d0 = Day(0);
            int now = d0.min + (d0.max - d0.min) * Math.Min(DateTime.Now.Hour, 24 - DateTime.Now.Hour) / 12;
            uint hn = Fnv(city + DateTime.Now.ToString("yyyyMMddHH"));
            var sky0 = Skies[d0.sky];
            string format = ctx.Request.Query["format"].ToString();
            if (format.Length > 0 && format != "j1")
                return Results.Text($"{city}: {sky0.Zh} {now:+0;-0}°C\n", "text/plain; charset=utf-8");
            var days = new JArray(Enumerable.Range(0, 3).Select(i =>
            {
                var d = Day(i);
                return new JObject
                {
                    ["date"] = today.AddDays(i).ToString("yyyy-MM-dd"),
                    ["mintempC"] = d.min.ToString(),
                    ["maxtempC"] = d.max.ToString(),
                    ["hourly"] = new JArray(Enumerable.Range(0, 8).Select(k => new JObject
                    {
                        ["time"] = (k * 300).ToString(),
                        ["tempC"] = (d.min + (d.max - d.min) * Math.Min(k, 8 - k) / 4).ToString(),
                        ["chanceofrain"] = (Skies[d.sky].Rain ? 50 + (int)(Fnv(city + i + k) % 50) : (int)(Fnv(city + i + k) % 15)).ToString()
                    }))
                };
            }));
            var current = new JObject
            {
                ["temp_C"] = now.ToString(),
                ["FeelsLikeC"] = (now - (int)(hn % 4)).ToString(),
                ["humidity"] = (sky0.Rain ? 70 + hn % 30 : 25 + hn % 45).ToString(),
                ["windspeedKmph"] = (hn / 7 % 30).ToString(),
                ["weatherDesc"] = new JArray { new JObject { ["value"] = sky0.En } }
            };
            if (ctx.Request.Query["lang"] == "zh") current["lang_zh"] = new JArray { new JObject { ["value"] = sky0.Zh } };
            var root = new JObject { ["current_condition"] = new JArray { current }, ["weather"] = days, ["nearest_area"] = new JArray { new JObject { ["areaName"] = new JArray { new JObject { ["value"] = city } } } } };
            return Results.Text(root.ToString(Formatting.None), "application/json");
        }

        // ===== shared helpers =====

        private static bool Authorized(HttpContext ctx) =>
            ctx.Request.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") && a.Length > 7;

        private static Task Unauthorized(HttpContext ctx)
        {
            ctx.Response.StatusCode = 401;
            return WriteJsonAsync(ctx, new JObject { ["error"] = new JObject { ["code"] = "invalid_api_key", ["message"] = "missing or empty bearer key" } });
        }

        private static bool HasAny(string text, string[] words) => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

        private static string TextOf(JToken? content) => content is JArray parts
            ? string.Join("\n", parts.Where(p => (string?)p["type"] == "text").Select(p => p["text"]?.ToString()))
            : content?.ToString() ?? "";

        private static int CountImages(JToken? content) => content is JArray parts ? parts.Count(p => (string?)p["type"] == "image_url") : 0;

        /// <summary>FNV-1a：进程间稳定的字符串哈希（string.GetHashCode 每次启动都不同）。</summary>
        internal static uint Fnv(string s)
        {
            uint h = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(s)) h = (h ^ b) * 16777619;
            return h;
        }

        internal static Task WriteJsonAsync(HttpContext ctx, JObject json)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(json.ToString(Formatting.None));
        }
    }
}
