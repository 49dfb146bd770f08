/*
 * Runs a web search for the query in args by POSTing JSON to a configured endpoint, then condenses
 * the reply to at most 1500 characters plus a marker. When a model is given, the request is a
 * chat-completion body with the query as the single user message, and the answer is read from the
 * first choice's message content. Otherwise the payload asks for five results, and ParseResults
 * searches several known result-array shapes. If nothing usable is found, the normalized raw body
 * is returned. Errors come back as text, and one shared HttpClient with a 15-second timeout serves
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// 内置联网搜索工具：向搜索接口或 OpenAI 兼容接口请求搜索结果。
    /// </summary>
    public static class WebSearchInvoker
    {
        private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(15) };

        public static async System.Threading.Tasks.Task<string> ExecuteAsync(
            JObject args, string url, string apiKey, string? model = null)
        {
            var query = args?["query"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(query))
                return "参数错误：缺少搜索关键词";

            try
            {
                // A non-blank model selects the chat-style request; the same test later sets
                // preferChatContent, so the request shape and the parser always agree.
                JObject payload;
                if (!string.IsNullOrWhiteSpace(model))
                {
                    payload = new JObject
                    {
                        ["model"] = model.Trim(),
                        ["messages"] = new JArray
                        {
                            new JObject { ["role"] = "user", ["content"] = query }
                        },
                        ["stream"] = false
                    };
                }
                else
                {
                    payload = new JObject
                    {
                        ["query"] = query,
                        ["count"] = 5
                    };
                }

                using var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };

                // The Bearer header is added only when the key is non-blank, so endpoints that
                // need no key can still be called.
                var key = apiKey?.Trim();
                if (!string.IsNullOrWhiteSpace(key))
                    request.Headers.Add("Authorization", "Bearer " + key);

                using var response = await SharedClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return $"联网搜索失败：HTTP {(int)response.StatusCode}（请检查接口地址与 Key）";

                var body = await response.Content.ReadAsStringAsync();
                return ParseResults(body, query, preferChatContent: !string.IsNullOrWhiteSpace(model));
            }
            catch (TaskCanceledException)
            {
                return "联网搜索超时，请稍后再问";
            }
            catch (Exception ex)
            {
                return "联网搜索异常：" + ex.Message;
            }
        }

        private static string ParseResults(string body, string query, bool preferChatContent)
        {
            JObject? root;
            try
            {
                root = JObject.Parse(body);
            }
            catch
            {
                // A body that is not a JSON object is normalized and returned as text instead of
                // being treated as an error.
                return Truncate(SearchTextNormalizer.Normalize(body));
            }

            if (preferChatContent)
            {
                // If the chat content is missing or blank, parsing falls through to the
                // result-array search below.
                var content = root!["choices"]?[0]?["message"]?["content"]?.ToString();
                if (!string.IsNullOrWhiteSpace(content))
                    return Truncate("「" + query + "」搜索结果：\n" + SearchTextNormalizer.Normalize(content.Trim()));
            }

            // The first shape found wins, checked in this order: results, data.webPages.value,
            // data as an array, webPages.value, items, organic.
            var results = root!["results"] as JArray
                          ?? ((root["data"] as JObject)?["webPages"]?["value"] as JArray)
                          ?? (root["data"] as JArray)
                          ?? ((root["webPages"] as JObject)?["value"] as JArray)
                          ?? (root["items"] as JArray)
                          ?? (root["organic"] as JArray);
            // An empty array is treated the same as no array and falls back to the raw body.
            if (results == null || !results.HasValues)
                return Truncate(SearchTextNormalizer.Normalize(body));

            var lines = new List<string>();
            // At most five items are read; items with neither a title nor a snippet are skipped
            // and not replaced, so fewer than five lines can come out.
            foreach (var item in results.Take(5))
            {
                var title = SearchTextNormalizer.Normalize(item["title"]?.ToString() ?? item["name"]?.ToString() ?? "");
                var snippet = SearchTextNormalizer.Normalize(
                    item["content"]?.ToString() ?? item["snippet"]?.ToString()
                    ?? item["summary"]?.ToString() ?? item["description"]?.ToString() ?? "");
                var link = item["url"]?.ToString() ?? item["link"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(snippet))
                    continue;
                // Example: title "A", snippet "B" and link "u" give "A：B（u）"; if one of the two
                // texts is blank, the other stands alone.
                var line = string.IsNullOrWhiteSpace(title) ? snippet
                    : string.IsNullOrWhiteSpace(snippet) ? title : title + "：" + snippet;
                if (!string.IsNullOrWhiteSpace(link))
                    line += "（" + link + "）";
                lines.Add(line);
            }

            if (lines.Count == 0)
                return Truncate(SearchTextNormalizer.Normalize(body));

            var sb = new StringBuilder("「" + query + "」搜索结果：\n");
            foreach (var line in lines)
                sb.AppendLine("- " + line);
            return Truncate(sb.ToString());
        }

        private static string Truncate(string text)
        {
            // The limit counts string characters and includes the heading, so a 1600-character
            // text keeps its first 1500 characters followed by the marker.
            return text.Length <= 1500 ? text : text[..1500] + "…（已截断）";
        }
    }
}
