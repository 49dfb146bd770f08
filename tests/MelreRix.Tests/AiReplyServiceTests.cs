using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class AiReplyServiceTests
    {
        /// <summary>
        /// The sample covers a heading, numbered and bulleted items, bold, italic, inline code,
        /// strikethrough, a quote, a rule and underscore bold. It holds no link, which the filter
        /// test relies on.
        /// </summary>
        private const string Reply =
            "## 周末去哪玩\n\n推荐你几个地方：\n\n1. **西湖**：适合*散步*，傍晚最美\n2. `灵隐寺`：记得早点去\n- 河坊街 ~~人多~~ 小吃很多\n\n> 小贴士：带把伞\n\n---\n玩得开心__哦__！";

        [Fact]
        public void StripMarkdownFormattingKeepsOnlyTheText()
        {
            // Markers go but their text stays: list numbers and "- " vanish, and the "---" line is
            // dropped with its newline, so the quote paragraph runs straight into the last line.
            Assert.Equal("周末去哪玩\n\n推荐你几个地方：\n\n西湖：适合散步，傍晚最美\n灵隐寺：记得早点去\n河坊街 人多 小吃很多\n\n小贴士：带把伞\n\n玩得开心哦！",
                AiReplyService.StripMarkdownFormatting(Reply));
        }

        [Fact]
        public void FilterLinksBlocksAReplyWithAnyLink()
        {
            // Text without a link comes back trimmed and otherwise unchanged, while a www host, a
            // bare domain or a full URL each empties the whole reply.
            Assert.Equal(Reply.Trim(), AiReplyService.FilterLinks(" " + Reply + "\n"));
            Assert.Equal("", AiReplyService.FilterLinks("官网在 www.example.org 可以看看"));
            Assert.Equal("", AiReplyService.FilterLinks("去 bilibili.com 搜一下就有"));
            Assert.Equal("", AiReplyService.FilterLinks("详见 https://a.example/x?y=1"));
        }

        [Fact]
        public async Task GetReplyAsyncKeepsALinkOnlyWhileTheLinkFilterIsOff()
        {
            var baseUrl = await TestEnv.StandInAsync();
            foreach (var filterOn in new[] { true, false })
            {
                using var ai = new AiReplyService(new AppConfig
                {
                    ZhipuAIApiKey = "test-key",
                    AIApiBaseUrl = baseUrl + "/v1",
                    AIReplyLinkFilterEnabled = filterOn
                });
                var reply = await ai.GetReplyAsync("去 example.com 看看", enableImage: false, enableVoice: false);
                // One assertion covers both passes: with the filter on, the reply must fail or
                // lack the domain; with it off, it must succeed and keep the domain.
                Assert.Equal(!filterOn, reply.Success && reply.Content.Contains("example.com"));
            }
        }

        [Fact]
        public async Task SynthesizeVoiceAsyncReadsTheCleanedReplyAloud()
        {
            var baseUrl = await TestEnv.StandInAsync();
            var config = new AppConfig
            {
                EdgeTtsUrl = "ws" + baseUrl["http".Length..] + StandIns.ReadAloudTts.Path,
                BridavexTTSVoiceName = "zh-CN-XiaoxiaoNeural",
                BridavexTTSRate = 0
            };
            using var ai = new AiReplyService(config);
            var (ok, audio, error) = await ai.SynthesizeVoiceAsync("今天天气真好😀（笑）我们去公园吧");
            Assert.True(ok, error);
            Assert.Equal(new byte[] { 0xFF, 0xF3 }, audio![..2]);

            config.BridavexTTSVoiceName = "no-such-voice";
            using var bad = new AiReplyService(config);
            (ok, audio, error) = await bad.SynthesizeVoiceAsync("你好");
            Assert.False(ok);
            Assert.Null(audio);
            Assert.Contains("未返回音频", error);
        }

        [Fact]
        public async Task GetReplyAsyncRunsTheWeatherToolThroughZhipuAIService()
        {
            var baseUrl = await TestEnv.StandInAsync();
            using var ai = new AiReplyService(new AppConfig
            {
                ZhipuAIApiKey = "test-key",
                AIApiBaseUrl = baseUrl + "/v1",
                AIToolsEnabled = true,
                AIToolWeather = true,
                AIToolWeatherCustom = true,
                AIToolWeatherUrl = baseUrl + "/weather/{city}?format=j1&lang=zh"
            });
            var reply = await ai.GetReplyAsync("北京今天天气怎么样", enableImage: false, enableVoice: false);
            Assert.True(reply.Success, reply.Error);
            // WeatherToolInvoker's own wording, so the answer came from the tool round.
            Assert.Contains("北京 当前天气：", reply.Content);
        }

        [Fact]
        public async Task GenerateImageSetAsyncReturnsAPngFromEitherProvider()
        {
            var baseUrl = await TestEnv.StandInAsync();
            foreach (var provider in new[] { "siliconflow", "openai" })
            {
                using var ai = new AiReplyService(new AppConfig
                {
                    AIImageProvider = provider,
                    AIImageApiKey = "test-key",
                    AIImageApiBaseUrl = baseUrl + "/v1",
                    AIImageOpenaiApiKey = "test-key",
                    AIImageOpenaiBaseUrl = baseUrl + "/v1"
                });
                var set = await ai.GenerateImageSetAsync("一只在窗台上晒太阳的橘猫");
                Assert.True(set.Success, provider + ": " + set.Error);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, set.Datas[0][..4]);
            }
        }
    }
}
