// Stands in for the account server's cloud-persona endpoint (persona.php), which PersonaService reads
// with action "list". Replies use the account server's {code, msg, data} shape; "list" answers
// data = {current, personas:[{id, name, description, prompt}]}. Each token has one persona,
// written for that token, which is also the current one.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using static StandIns.StandInHost;

namespace StandIns
{
    public static class PersonaServer
    {
        private static readonly ConcurrentDictionary<string, JObject> Personas = new();

        public static void Map(WebApplication app)
        {
            app.MapPost("/api/persona.php", async (HttpContext ctx) =>
            {
                JObject req;
                try { req = JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
                catch { return Reply(400, "请求不是 JSON"); }
                string token = req.Value<string>("token") ?? "";
                if (string.IsNullOrWhiteSpace(token)) return Reply(401, "未登录");
                if ((req.Value<string>("action") ?? "list") != "list") return Reply(400, "未知 action");
                var persona = Personas.GetOrAdd(token, NewPersona);
                return Reply(0, "ok", new JObject { ["current"] = persona.Value<string>("id"), ["personas"] = new JArray(persona.DeepClone()) });
            });
        }

        private static JObject NewPersona(string token) => new JObject
        {
            ["id"] = "p_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..8].ToLowerInvariant(),
            ["name"] = "群助理",
            ["description"] = "账号默认人设",
            ["prompt"] = $"你是账号 {token[..Math.Min(4, token.Length)]}… 的群聊助理，说话简短自然，像群里的老朋友。"
        };
    }
}
