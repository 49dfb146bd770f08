using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class AiReplyServiceTests
    {
        private const string Reply =
            "## 周末去哪玩\n\n推荐你几个地方：\n\n1. **西湖**：适合*散步*，傍晚最美\n2. `灵隐寺`：记得早点去\n- 河坊街 ~~人多~~ 小吃很多\n\n> 小贴士：带把伞\n\n---\n玩得开心__哦__！";

        [Fact]
        public void StripMarkdownFormattingKeepsOnlyTheText()
        {
            Assert.Equal("周末去哪玩\n\n推荐你几个地方：\n\n西湖：适合散步，傍晚最美\n灵隐寺：记得早点去\n河坊街 人多 小吃很多\n\n小贴士：带把伞\n\n玩得开心哦！",
                AiReplyService.StripMarkdownFormatting(Reply));
        }

        [Fact]
        public void FilterLinksBlocksAReplyWithAnyLink()
        {
            Assert.Equal(Reply.Trim(), AiReplyService.FilterLinks(" " + Reply + "\n"));
            Assert.Equal("", AiReplyService.FilterLinks("官网在 www.example.org 可以看看"));
            Assert.Equal("", AiReplyService.FilterLinks("去 bilibili.com 搜一下就有"));
            Assert.Equal("", AiReplyService.FilterLinks("详见 https://a.example/x?y=1"));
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
    }
}
