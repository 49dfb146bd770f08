/*
 * Looks up the weather for the city in args and returns a short text for the caller. ExecuteAsync
 * checks the city and builds the request URL with BuildUrl. It fetches the URL with one shared
 * HttpClient that has an eight-second timeout. When format is "raw", it returns the body cut to
 * 1200 characters; otherwise ParseWttrJson turns the JSON into current conditions plus forecast
 * lines for up to three days. Every failure comes back as a returned message instead of an
 * exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// 内置天气工具（查实时天气与预报）
    /// </summary>
    public static class WeatherToolInvoker
    {
        /// <summary>
        /// The timeout shows up as a TaskCanceledException, which ExecuteAsync catches separately
        /// from other errors.
        /// </summary>
        private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(8) };

        public static async System.Threading.Tasks.Task<string> ExecuteAsync(JObject args,
            string? urlTemplate = null, string? apiKey = null, string format = "wttr")
        {
            // Null args, a missing city key, or a blank value all lead to the parameter error.
            var city = args?["city"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(city))
                return "参数错误：缺少城市名";

            try
            {
                var url = BuildUrl(urlTemplate, city, apiKey);
                using var response = await SharedClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                    return $"天气查询失败：HTTP {(int)response.StatusCode}（城市名可能无效）";

                var body = await response.Content.ReadAsStringAsync();
                // Only "raw", in any letter case, skips parsing; any other format, including the
                // default "wttr", goes through the wttr parser.
                if (string.Equals(format, "raw", StringComparison.OrdinalIgnoreCase))
                    return body.Length > 1200 ? body[..1200] + "…（已截断）" : body;

                return ParseWttrJson(body, city);
            }
            catch (TaskCanceledException)
            {
                return "天气查询超时，请稍后再问";
            }
            catch (Exception ex)
            {
                return "天气查询异常：" + ex.Message;
            }
        }

        private static string BuildUrl(string? urlTemplate, string city, string? apiKey)
        {
            var template = urlTemplate?.Trim();
            if (string.IsNullOrWhiteSpace(template))
                template = "https://wttr.in/{city}?format=j1&lang=zh";

            string url;
            // A template without a {city} placeholder gets the escaped city added as a final path
            // segment after any trailing slash is trimmed.
            if (template.Contains("{city}", StringComparison.OrdinalIgnoreCase))
                url = template.Replace("{city}", Uri.EscapeDataString(city), StringComparison.OrdinalIgnoreCase);
            else
                url = template.TrimEnd('/') + "/" + Uri.EscapeDataString(city);

            // The lang check looks at the template, not the built URL, so it tests what the
            // configuration already supplied.
            if (template.Contains("wttr.in", StringComparison.OrdinalIgnoreCase) &&
                !template.Contains("lang=", StringComparison.OrdinalIgnoreCase))
                url += url.Contains('?') ? "&lang=zh" : "?lang=zh";

            var key = apiKey?.Trim();
            if (!string.IsNullOrWhiteSpace(key))
                url += url.Contains('?') ? ("&key=" + Uri.EscapeDataString(key)) : ("?key=" + Uri.EscapeDataString(key));

            return url;
        }

        private static string ParseWttrJson(string body, string city)
        {
            JObject root;
            try
            {
                root = JObject.Parse(body);
            }
            catch
            {
                return body.Length > 1200 ? body[..1200] + "…（已截断）" : body;
            }

            // Only the first entry of current_condition is read; a missing or empty array gives
            // the no-data message.
            var cur = root["current_condition"]?[0];
            if (cur == null)
                return "天气查询失败：接口无当前天气数据";

            var temp = cur["temp_C"]?.ToString() ?? "?";
            var feels = cur["FeelsLikeC"]?.ToString() ?? "?";
            var humidity = cur["humidity"]?.ToString() ?? "?";
            var wind = cur["windspeedKmph"]?.ToString() ?? "?";
            var desc = cur["lang_zh"]?[0]?["value"]?.ToString()
                       ?? cur["weatherDesc"]?[0]?["value"]?.ToString()
                       ?? "未知";

            var sb = new System.Text.StringBuilder();
            sb.Append($"{city} 当前天气：{desc}，气温 {temp}°C（体感 {feels}°C），湿度 {humidity}%，风速 {wind}km/h");

            if (root["weather"] is JArray days)
            {
                var today = DateTime.Today;
                var labels = new[] { "今日", "明日", "后天" };
                for (int i = 0; i < Math.Min(3, days.Count); i++)
                {
                    var d = days[i];
                    if (!DateTime.TryParse(d["date"]?.ToString(), out var dt)) continue;
                    // The label comes from the date's distance from the local today, not from the
                    // array index, so a reply that starts on yesterday still labels correctly.
                    // Offsets outside 0 to 2 are skipped, which keeps labels[offset] in range; for
                    // example, a date one day ahead gives offset 1 and the second label.
                    var offset = (int)(dt.Date - today).TotalDays;
                    if (offset < 0 || offset > 2) continue;

                    var min = d["mintempC"]?.ToString();
                    var max = d["maxtempC"]?.ToString();
                    if (string.IsNullOrEmpty(min) || string.IsNullOrEmpty(max)) continue;

                    var rain = 0;
                    if (d["hourly"] is JArray hourly)
                        rain = hourly.Select(h => int.TryParse(h?["chanceofrain"]?.ToString(), out var r) ? r : 0).DefaultIfEmpty(0).Max();

                    sb.Append($"\n{labels[offset]}（{dt:M月d日}）最低 {min}°C，最高 {max}°C");
                    if (rain > 0) sb.Append($"，降水概率最高 {rain}%");
                }
            }

            return sb.ToString();
        }
    }
}
