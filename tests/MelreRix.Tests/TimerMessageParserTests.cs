/*
 * Tests TimerMessageParser, which reads timer lines of the form time|||groups|||content. Parse
 * returns the valid items plus per-line errors, ToText writes items back to the same text, and
 * ContainsForbiddenImageSyntax flags CQ image codes, img tags and markdown images pointing at
 * local files. Resolve rechecks AppConfig.TimerMessages and falls back to TimerTextContent when
 * that list is empty.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class TimerMessageParserTests
    {
        [Fact]
        public void ParseThenToTextGivesTheSameLines()
        {
            // The escaped \n in the first content becomes a real newline and the second line's
            // empty group field stays an empty string; ToText escapes it back, so the round trip
            // matches exactly.
            const string text = "08:00|||123456789|||早安！\\n今天也要加油\n21:30||||||**晚安** ![月亮](https://img.example/moon.png)";
            var (items, errors) = TimerMessageParser.Parse(text);
            Assert.Empty(errors);
            Assert.Equal("早安！\n今天也要加油", items[0].Content);
            Assert.Equal("", items[1].GroupIds);
            Assert.Equal(text, TimerMessageParser.ToText(items));
        }

        [Fact]
        public void BadLinesGiveTheirErrorsAndAreDropped()
        {
            var (items, errors) = TimerMessageParser.Parse(
                "7:05|||g1|||ok\n25:00|||g1|||x\n只有内容\n09:00|||g1|||   \n10:00|||g1|||看图 [CQ:image,file=a.jpg]\n11:00|||g1|||![x](C:\\pics\\a.png)");
            // Only 7:05 survives, padded to 07:05; errors use 1-based line numbers and each bad
            // line gets one error.
            Assert.Equal("07:05", Assert.Single(items).Time);
            Assert.Collection(errors,
                e => Assert.StartsWith("第 2 行：时间「25:00」无效", e),
                e => Assert.StartsWith("第 3 行：格式应为", e),
                e => Assert.StartsWith("第 4 行：内容为空", e),
                e => Assert.StartsWith("第 5 行：含禁用图片语法", e),
                e => Assert.StartsWith("第 6 行：含禁用图片语法", e));
        }

        [Fact]
        public void ForbiddenImageSyntaxIsCaught()
        {
            Assert.True(TimerMessageParser.ContainsForbiddenImageSyntax("<IMG src=\"a.png\">"));
            Assert.True(TimerMessageParser.ContainsForbiddenImageSyntax("![a](file:///tmp/a.png)"));
            Assert.False(TimerMessageParser.ContainsForbiddenImageSyntax("![a](https://img.example/a.png) 文字"));
        }

        [Fact]
        public void ResolveRechecksEntriesAndFallsBackToLegacyText()
        {
            var config = new AppConfig
            {
                TimerMessages = new() { new TimerMessageItem { Time = "8:00", GroupIds = "", Content = "a" }, new TimerMessageItem { Time = "99:00", Content = "b" } },
                TimerTextContent = "12:00|||g|||旧版"
            };
            var (items, warnings, legacy) = TimerMessageParser.Resolve(config);
            // Resolve pads 8:00 to 08:00, drops 99:00 with a warning numbered by entry, and legacy
            // stays false while the list is non-empty.
            Assert.Equal("08:00", Assert.Single(items).Time);
            Assert.StartsWith("第 2 条：时间", Assert.Single(warnings));
            Assert.False(legacy);

            config.TimerMessages = new();
            (items, _, legacy) = TimerMessageParser.Resolve(config);
            Assert.True(legacy);
            Assert.Equal("旧版", Assert.Single(items).Content);
        }
    }
}
