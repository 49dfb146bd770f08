// Host of the stand-in servers (QQ platform, account server, AI providers, TTS): one web app,
// each party mapped by its own file. Tests start it in-process on 127.0.0.1, port 0.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class StandInHost
    {
        /// <summary>建立映射了全部替身服务的 Web 应用。</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            app.UseWebSockets();
            QqPlatform.Map(app);
            AccountServer.Map(app);
            AiProviders.Map(app);
            ReadAloudTts.Map(app);
            PersonaServer.Map(app);
            return app;
        }

        /// <summary>在 127.0.0.1 的空闲端口上启动，返回应用和它的根地址（无尾斜杠）。</summary>
        public static async Task<(WebApplication app, string baseUrl)> StartAsync()
        {
            var app = Build(new[] { "--urls", "http://127.0.0.1:0" });
            await app.StartAsync();
            var addr = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return (app, addr.TrimEnd('/'));
        }

        /// <summary>读取请求体 JSON 对象：空体给空对象，不是 JSON 对象时给 null。</summary>
        internal static async Task<JObject?> ReadJsonAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, System.Text.Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            try { return text.Trim().Length == 0 ? new JObject() : JObject.Parse(text); }
            catch (JsonException) { return null; }
        }

        /// <summary>账号服务器的 {code, msg, data} 回复：data 为空时不写，extra 的字段并到顶层。</summary>
        internal static IResult Reply(int code, string msg, JToken? data = null, JObject? extra = null)
        {
            var json = new JObject { ["code"] = code, ["msg"] = msg };
            if (data != null) json["data"] = data;
            if (extra != null) json.Merge(extra);
            return Results.Text(json.ToString(Formatting.None), "application/json; charset=utf-8");
        }
    }
}
