/*
 * Checks TimeToolInvoker.Execute, which reads an optional date from a JObject and returns text:
 * weekday, lunar date and festival for fixed dates, including a leap month and the eve of the
 * lunar new year, plus relative words, a missing date and an unsupported word.
 */
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelreRix.Tests
{
    public class TimeToolInvokerTests
    {
        [Theory]
        [InlineData("2024-02-10", "2024年2月10日 是星期六", "甲辰年（龙年）正月初一", "春节")]
        [InlineData("2024-02-09", "星期五", "癸卯年（兔年）腊月三十", "除夕")]
        [InlineData("2023-03-22", "星期三", "闰二月初一", "节日：无")]
        [InlineData("2025-10-06", "星期一", "八月十五", "中秋节")]
        public void GivesSolarLunarAndFestival(string date, string week, string lunar, string festival)
        {
            var text = TimeToolInvoker.Execute(new JObject { ["date"] = date });
            Assert.Contains(week, text);
            Assert.Contains(lunar, text);
            Assert.Contains(festival, text);
        }

        [Fact]
        public void RelativeAndBadDates()
        {
            Assert.Contains(DateTime.Now.AddDays(1).ToString("yyyy年M月d日"), TimeToolInvoker.Execute(new JObject { ["date"] = "明天" }));
            Assert.StartsWith("现在是 " + DateTime.Now.ToString("yyyy年M月d日"), TimeToolInvoker.Execute(new JObject()));
            // 下个月 is not accepted and yields a text starting 参数错误 rather than an exception.
            Assert.StartsWith("参数错误", TimeToolInvoker.Execute(new JObject { ["date"] = "下个月" }));
        }
    }
}
