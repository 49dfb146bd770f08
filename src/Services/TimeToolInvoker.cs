/*
 * Answers a date question with a Chinese text block computed on the spot from the machine clock.
 * Execute turns the date argument (a relative keyword or a formatted date) into a day and checks
 * that ChineseLunisolarCalendar supports it. It then derives the stem-branch year, zodiac animal,
 * lunar month and lunar day, and looks the day up in a solar festival table and a lunar festival
 * table. It adds 除夕 when the next day starts a new lunar year. All shared state is read-only
 * static tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// 内置日期时间工具（公历/星期/时分/农历与生肖/节日），纯本地计算
    /// </summary>
    public static class TimeToolInvoker
    {
        private static readonly ChineseLunisolarCalendar Lunar = new();
        private static readonly string[] WeekNames = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
        private static readonly string[] Stems = { "甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸" };
        private static readonly string[] Branches = { "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥" };
        private static readonly string[] Zodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
        private static readonly string[] LunarMonths = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
        /// <summary>
        /// Indexed by day / 10 in LunarDay, so 23 gives 廿; days 10, 20 and 30 are spelled out there
        /// instead.
        /// </summary>
        private static readonly string[] DayTens = { "初", "十", "廿", "三" };
        /// <summary>
        /// Indexed by day % 10, so index 0 holds 十, the digit for a multiple of ten.
        /// </summary>
        private static readonly string[] Digits = { "十", "一", "二", "三", "四", "五", "六", "七", "八", "九" };

        /// <summary>
        /// Keys are zero-padded MM-dd and are matched against date.ToString("MM-dd").
        /// </summary>
        private static readonly Dictionary<string, string> SolarFestivals = new()
        {
            ["01-01"] = "元旦", ["02-14"] = "情人节", ["03-08"] = "妇女节", ["03-12"] = "植树节", ["04-01"] = "愚人节",
            ["05-01"] = "劳动节", ["05-04"] = "青年节", ["06-01"] = "儿童节", ["07-01"] = "建党节", ["08-01"] = "建军节",
            ["09-10"] = "教师节", ["10-01"] = "国庆节", ["12-24"] = "平安夜", ["12-25"] = "圣诞节"
        };

        /// <summary>
        /// Keys are unpadded lunar month-day, matched after the leap-month adjustment, so the 8th
        /// month 15th gives "8-15".
        /// </summary>
        private static readonly Dictionary<string, string> LunarFestivals = new()
        {
            ["1-1"] = "春节", ["1-15"] = "元宵节", ["2-2"] = "龙抬头", ["5-5"] = "端午节", ["7-7"] = "七夕节",
            ["7-15"] = "中元节", ["8-15"] = "中秋节", ["9-9"] = "重阳节", ["12-8"] = "腊八节", ["12-23"] = "小年"
        };

        /// <summary>执行 get_time 工具：date 可为 今天/明天/后天/昨天/前天 或 YYYY-MM-DD（默认今天），返回给模型的文字结果。</summary>
        public static string Execute(JObject args)
        {
            var now = DateTime.Now;
            var arg = args?["date"]?.ToString()?.Trim() ?? "";
            DateTime date;
            switch (arg)
            {
                case "": case "今天": case "今日": case "today": date = now.Date; break;
                case "明天": case "tomorrow": date = now.Date.AddDays(1); break;
                case "后天": date = now.Date.AddDays(2); break;
                case "昨天": case "yesterday": date = now.Date.AddDays(-1); break;
                case "前天": date = now.Date.AddDays(-2); break;
                default:
                    // Any text that is not a keyword and none of these exact formats returns an
                    // error message to the model rather than throwing.
                    if (!DateTime.TryParseExact(arg, new[] { "yyyy-MM-dd", "yyyy-M-d", "yyyy/M/d", "yyyy年M月d日" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        return $"参数错误：无法识别的日期「{arg}」，请用 今天/明天/后天/昨天 或 YYYY-MM-DD";
                    break;
            }
            // ChineseLunisolarCalendar only covers 1901-02-19 .. 2101-01-28.
            if (date < Lunar.MinSupportedDateTime || date > Lunar.MaxSupportedDateTime)
                return $"参数错误：日期「{arg}」超出可查询范围（1901~2100 年）";

            // The lunar year can differ from the Gregorian one: a January day before the Spring
            // Festival still belongs to the previous lunar year.
            int year = Lunar.GetYear(date), monthIndex = Lunar.GetMonth(date), day = Lunar.GetDayOfMonth(date);
            // GetMonth counts a leap month as its own month: in a leap year the leap month follows
            // the month it repeats, and every later month index is one higher.
            int leap = Lunar.GetLeapMonth(year);
            bool isLeap = leap > 0 && monthIndex == leap;
            // Example: GetLeapMonth gives 5 when the 4th month repeats. Index 5 is then the leap
            // 4th month (isLeap, month 4), and index 6 becomes the 5th month.
            int month = leap > 0 && monthIndex >= leap ? monthIndex - 1 : monthIndex;
            int cycle = Lunar.GetSexagenaryYear(date);
            // Stem and branch are 1-based, hence the minus one. The zodiac shares the branch
            // index, so 子 pairs with 鼠.
            int stem = Lunar.GetCelestialStem(cycle) - 1, branch = Lunar.GetTerrestrialBranch(cycle) - 1;
            string lunarText = $"{Stems[stem]}{Branches[branch]}年（{Zodiacs[branch]}年）{(isLeap ? "闰" : "")}{LunarMonths[month - 1]}月{LunarDay(day)}";

            var festivals = new List<string>();
            if (SolarFestivals.TryGetValue(date.ToString("MM-dd"), out var sf)) festivals.Add(sf);
            // A leap month never yields a lunar festival, so a leap 8th month 15th is not a second
            // 中秋节.
            if (!isLeap && LunarFestivals.TryGetValue($"{month}-{day}", out var lf)) festivals.Add(lf);
            // New Year's Eve is the last day of the lunar year, the 29th or the 30th.
            if (date < Lunar.MaxSupportedDateTime && Lunar.GetYear(date.AddDays(1)) != year) festivals.Add("除夕");

            // For today the heading shows the clock time. Otherwise it shows the distance in days,
            // e.g. 2 days ahead gives "距今天还有 2 天".
            bool isToday = date == now.Date;
            var head = isToday
                ? $"现在是 {now:yyyy年M月d日} {WeekNames[(int)now.DayOfWeek]} {now:HH:mm}"
                : $"{date:yyyy年M月d日} 是{WeekNames[(int)date.DayOfWeek]}（{(date > now.Date ? $"距今天还有 {(date - now.Date).Days} 天" : $"已过去 {(now.Date - date).Days} 天")}；现在是 {now:yyyy年M月d日 HH:mm}）";
            return $"{head}\n农历：{lunarText}\n节日：{(festivals.Count > 0 ? string.Join("、", festivals) : "无")}";
        }

        /// <summary>农历日的中文写法：初一…初十、十一…二十、廿一…三十。</summary>
        private static string LunarDay(int day) => day switch
        {
            10 => "初十",
            20 => "二十",
            30 => "三十",
            _ => DayTens[day / 10] + Digits[day % 10]
        };
    }
}
