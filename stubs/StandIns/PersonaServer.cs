// Stands in for the account server's cloud-persona endpoint (persona.php): per user token a persona
// book the web console edits ("save", "delete", "select") and the bot reads ("list"). Replies use
// the account server's {code, msg, data} shape; "list" answers data = {current, personas:[{id,
// name, description, prompt}]}. A new token starts with one persona written for its account.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class PersonaServer
    {
        private sealed class Book
        {
            public string Current = "";
            public readonly List<JObject> Personas = new();
        }

        private static readonly ConcurrentDictionary<string, Book> Books = new();

        public static void Map(WebApplication app)
        {
            app.MapPost("/api/persona.php", async (HttpContext ctx) =>
            {
                JObject req;
                try { req = JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
                catch { return Reply(400, "请求不是 JSON"); }
                string token = req.Value<string>("token") ?? "";
                if (string.IsNullOrWhiteSpace(token)) return Reply(401, "未登录");
                var book = Books.GetOrAdd(token, NewBook);
                lock (book)
                {
                    string id = req.Value<string>("id") ?? "";
                    switch (req.Value<string>("action") ?? "list")
                    {
                        case "list":
                            return Reply(0, "ok", new JObject { ["current"] = book.Current, ["personas"] = new JArray(book.Personas.Select(p => p.DeepClone())) });
                        case "save":
                            string name = (req.Value<string>("name") ?? "").Trim();
                            if (name.Length == 0) return Reply(422, "人设名称不能为空");
                            var existing = book.Personas.FirstOrDefault(p => p.Value<string>("id") == id);
                            if (existing == null)
                            {
                                id = "p_" + Guid.NewGuid().ToString("N")[..8];
                                book.Personas.Add(existing = new JObject { ["id"] = id });
                            }
                            existing["name"] = name;
                            existing["description"] = req.Value<string>("description") ?? "";
                            existing["prompt"] = req.Value<string>("prompt") ?? "";
                            return Reply(0, "已保存", new JObject { ["id"] = id });
                        case "delete":
                            if (book.Personas.RemoveAll(p => p.Value<string>("id") == id) == 0) return Reply(404, "人设不存在");
                            if (book.Current == id) book.Current = "";
                            return Reply(0, "已删除");
                        case "select":
                            if (id.Length > 0 && !book.Personas.Any(p => p.Value<string>("id") == id)) return Reply(404, "人设不存在");
                            book.Current = id;
                            return Reply(0, "已指定");
                        default:
                            return Reply(400, "未知 action");
                    }
                }
            });
        }

        private static Book NewBook(string token)
        {
            var book = new Book();
            string id = "p_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..8].ToLowerInvariant();
            book.Personas.Add(new JObject
            {
                ["id"] = id,
                ["name"] = "群助理",
                ["description"] = "账号默认人设",
                ["prompt"] = $"你是账号 {token[..Math.Min(4, token.Length)]}… 的群聊助理，说话简短自然，像群里的老朋友。"
            });
            book.Current = id;
            return book;
        }

        private static IResult Reply(int code, string msg, JToken? data = null)
            => Results.Content(new JObject { ["code"] = code, ["msg"] = msg, ["data"] = data }.ToString(Newtonsoft.Json.Formatting.None), "application/json");
    }
}
