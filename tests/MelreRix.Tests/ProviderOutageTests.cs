/*
 * Points each network-facing service at a loopback port nobody listens on and checks that each
 * returns its own failure value instead of throwing. Chat, moderation and both image services
 * report a 网络请求失败 message, transcription reports some error text, and the weather and search
 * invokers return strings with their own error prefixes.
 */
using System.Net;
using System.Net.Sockets;
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelreRix.Tests
{
    /// <summary>服务不可达（未监听的端口）时，每个调用方给出自己的失败结果而不抛异常。</summary>
    public class ProviderOutageTests
    {
        /// <summary>一个刚刚释放、无人监听的本机端口地址。</summary>
        public static string DownUrl()
        {
            // Port 0 lets the OS pick a free port; reading it back and stopping the listener
            // leaves an address that refuses connections, unless another process takes the port
            // meanwhile.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return $"http://127.0.0.1:{port}/v1";
        }

        [Fact]
        public async Task EachCallerReturnsItsOwnFailure()
        {
            var down = DownUrl();

            using var chat = new ZhipuAIService("k", down);
            var c = await chat.ChatAsync("你好");
            Assert.False(c.success);
            Assert.StartsWith("网络请求失败", c.errorMessage);

            using var mod = new OpenAiModerationService("k", down);
            var m = await mod.ModerateTextWithDetailsAsync("hello");
            Assert.False(m.Success);
            Assert.Contains("网络请求失败", m.ErrorMessage);

            using var sf = new SiliconFlowService("k", down);
            var img = await sf.GenerateImagesFullAsync("a cat");
            Assert.False(img.Success);
            Assert.StartsWith("网络请求失败", img.Error);

            using var oa = new OpenAIImageService("k", down);
            var oimg = await oa.GenerateAsync("a cat");
            Assert.False(oimg.Success);
            Assert.StartsWith("网络请求失败", oimg.ErrorMessage);

            // The file holds 64 zero bytes and is written under ConfigHome so the path exists when
            // TranscribeFileAsync reads it.
            var wav = Path.Combine(TestEnv.ConfigHome, "down.wav");
            File.WriteAllBytes(wav, new byte[64]);
            var asr = await SiliconFlowAsrService.TranscribeFileAsync("k", down, wav);
            Assert.False(asr.Ok);
            Assert.False(string.IsNullOrEmpty(asr.Error));

            var weather = await WeatherToolInvoker.ExecuteAsync(new JObject { ["city"] = "北京" }, down + "/weather/{city}");
            Assert.StartsWith("天气查询异常", weather);

            var search = await WebSearchInvoker.ExecuteAsync(new JObject { ["query"] = "新闻" }, down.Replace("/v1", "/search"), "");
            Assert.StartsWith("联网搜索异常", search);
        }
    }
}
