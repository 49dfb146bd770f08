/*
 * Walks one MemeCaptionService session, keyed by group and user, through its stages. An image sent
 * before StartSession fails. A failed download or an early caption leaves the session waiting for
 * an image. An image uploaded through QQOfficialService moves the session to waiting for text and
 * returns the configured prompt.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class MemeCaptionServiceTests
    {
        private const string Png1x1 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        [Fact]
        public async Task SessionGoesFromImageToTextAndFailuresKeepTheStage()
        {
            var meme = new MemeCaptionService(new AppConfig { MemeCaptionTimeoutMinutes = 5, MemeCaptionWaitingTextText = "请发文字" });
            Assert.False((await meme.SetImageAsync("g1", "u1", "http://127.0.0.1:1/a.png")).Success);

            meme.StartSession("g1", "u1");
            Assert.False(meme.HasSession("g1", "u2"));
            Assert.Equal(MemeCaptionStage.WaitingImage, meme.GetStage("g1", "u1"));
            Assert.Equal((false, "", "还没有收到图片"), await meme.RenderAsync("g1", "u1", "太难了"));
            Assert.Equal((false, "图片下载失败"), await meme.SetImageAsync("g1", "u1", "http://127.0.0.1:1/a.png"));
            Assert.Equal(MemeCaptionStage.WaitingImage, meme.GetStage("g1", "u1"));

            // A group image as the bot sees it: a URL on the QQ platform's media host.
            var qq = new QQOfficialService(await QQOfficialServiceTests.NewBotConfigAsync("meme-app"));
            var (ok, reference, err) = await qq.UploadMarkdownImageAsync(Convert.FromBase64String(Png1x1), "image/png", "a.png");
            Assert.True(ok, err);
            // The upload returns a media reference. The part after the scheme is the file uuid
            // that the download endpoint takes.
            var url = await TestEnv.StandInAsync() + "/download?file_uuid=" + reference["qqbot-media://".Length..];

            Assert.Equal((true, "请发文字"), await meme.SetImageAsync("g1", "u1", url));
            Assert.Equal(MemeCaptionStage.WaitingText, meme.GetStage("g1", "u1"));
            // Once the stage is WaitingText, a second image is refused.
            Assert.False((await meme.SetImageAsync("g1", "u1", url)).Success);

            meme.RemoveSession("g1", "u1");
            Assert.False(meme.HasSession("g1", "u1"));
        }
    }
}
