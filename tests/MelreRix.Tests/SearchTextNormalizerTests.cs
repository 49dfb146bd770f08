using System.Text;
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class SearchTextNormalizerTests
    {
        [Fact]
        public void TraditionalTextBecomesSimplified()
        {
            Assert.Equal("台湾电影《战争》2024 体验", SearchTextNormalizer.Normalize("臺灣電影《戰爭》2024 體驗"));
            Assert.Equal("", SearchTextNormalizer.Normalize(null));
            Assert.Equal("ㄅㄆ 電影", SearchTextNormalizer.Normalize("ㄅㄆ 電影"));
            // Hangul is outside GBK, so the GBK repair is not tried.
            Assert.Equal("韩国电影 한국 영화", SearchTextNormalizer.Normalize("韓國電影 한국 영화"));
        }

        [Fact]
        public void MojibakeIsRepairedBeforeConversion()
        {
            // UTF-8 bytes of traditional text read back as Latin-1, as some search APIs return it.
            var garbled = Encoding.Latin1.GetString(Encoding.UTF8.GetBytes("電影資訊"));
            Assert.Equal("电影资讯", SearchTextNormalizer.Normalize(garbled));
        }
    }
}
