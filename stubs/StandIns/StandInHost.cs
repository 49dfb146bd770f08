// Host of the stand-in servers (QQ platform, account server, AI providers, TTS): one web app,
// each party mapped by its own file. Tests start it in-process on 127.0.0.1, port 0.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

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
    }
}
