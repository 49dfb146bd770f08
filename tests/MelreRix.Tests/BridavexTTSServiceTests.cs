/*
 * Runs BridavexTTSService end to end. One test synthesizes text over a WebSocket endpoint and
 * compares the returned audio with the saved file. The other checks the failure tuple for an
 * unreachable endpoint and the refusal after Dispose.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class BridavexTTSServiceTests
    {
        [Fact]
        public async Task ReturnsMp3FromTheReadAloudService()
        {
            var baseUrl = await TestEnv.StandInAsync();
            // The http base URL becomes a ws URL by dropping its first four characters and
            // prefixing "ws". The read-aloud path is then appended.
            using var tts = new BridavexTTSService("ws" + baseUrl["http".Length..] + StandIns.ReadAloudTts.Path);
            var (ok, audio, path) = await tts.SynthesizeSpeechAsync("你好，这是一段<测试>语音 & 朗读", "zh-CN-YunxiNeural", 50);
            // On success the third tuple element is the saved file path. It doubles as the
            // assertion message because on failure the same slot holds the error text.
            Assert.True(ok, path);
            Assert.Equal(new byte[] { 0xFF, 0xF3, 0x64, 0xC0 }, audio[..4]);
            Assert.Equal(audio, File.ReadAllBytes(path));
            Assert.Contains("zh-CN-YunxiNeural", BridavexTTSService.AvailableVoices.Keys);
        }

        [Fact]
        public async Task ReportsAnUnreachableServiceAndRefusesAfterDispose()
        {
            var tts = new BridavexTTSService("ws://127.0.0.1:1/edge/v1");
            var (ok, audio, error) = await tts.SynthesizeSpeechAsync("你好", "zh-CN-YunxiNeural", 0);
            Assert.False(ok);
            Assert.Empty(audio);
            Assert.StartsWith("连接TTS服务失败", error);
            tts.Dispose();
            Assert.Equal("TTS服务已释放", (await tts.SynthesizeSpeechAsync("你好", null, 0)).audioPath);
        }
    }
}
