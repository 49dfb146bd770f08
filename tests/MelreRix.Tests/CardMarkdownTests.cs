/*
 * Checks how card pages and keyboards become QQ markdown and button JSON. The first test builds
 * one page with every block kind and compares the full markdown, then compares a two-row keyboard
 * with literal JSON. The second drives MenuCardRenderer.ForArg through the home page, a category,
 * an unknown category and a feature page. It then feeds every button's data back through ForArg to
 * prove each button lands on the page it names.
 */
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelreRix.Tests
{
    public class CardMarkdownTests
    {
        /// <summary>
        /// Line endings are normalised to \n so the expected strings hold whatever newline the
        /// renderer emits.
        /// </summary>
        private static string Md(CardPage page) => CardMarkdown.ToMarkdown(page).Replace("\r\n", "\n");

        [Fact]
        public void PageWithSeveralBlocksAndKeyboard_GivesQqMarkdownAndKeyboardJson()
        {
            var page = new CardPage { Icon = "cal", Title = "签到成功", HeadRight = "15:00" };
            // Only LeftN reaches the markdown, in bold; the avatar and key text are not shown.
            page.Blocks.Add(new PairBlock { LeftAva = "小", LeftK = "今日签到", LeftN = "小明" });
            page.Blocks.Add(new BigBlock("+1,200", "积分", "连签 3 天"));
            // 60% of a ten-cell bar gives six filled and four empty cells, as the expected text
            // shows.
            page.Blocks.Add(new ProgressBlock(60f));
            page.Blocks.Add(new NoteBlock("每天 0 点重置", "info"));
            page.Blocks.Add(new DividerBlock());
            // The \r\n inside the quote must still yield one "> " prefixed line per source line.
            page.Blocks.Add(new QuoteBlock("第一行\r\n第二行"));
            var podium = new PodiumBlock { Footnote = "共 23 条" };
            // Rank 1 is drawn as a medal while rank 4 is numbered. The row's short second field
            // does not appear in the markdown.
            podium.Pods.Add((1, "小明", "12 条", true));
            podium.Rows.Add((4, "刚", "小刚", "3 条"));
            page.Blocks.Add(podium);
            // In each stone the first value picks the row and the second the column, both
            // zero-based, and true is black. The last move (2, 3) is printed as 4-3, column then
            // row counted from one, with 白 because that point holds a white stone.
            var goban = new GobanBlock { Size = 5, LastMove = (2, 3) };
            goban.Stones.Add((0, 1, true));
            goban.Stones.Add((2, 3, false));
            page.Blocks.Add(goban);

            // Builds the keycap emoji for digit n (digit, variation selector, combining keycap),
            // used as the board's coordinate labels.
            string k(int n) => $"{n}\ufe0f\u20e3";
            Assert.Equal(
                "# 签到成功\n**15:00**\n\n" +
                "**小明**\n\n" +
                "**+1,200** 积分  连签 3 天\n\n" +
                "▰▰▰▰▰▰▱▱▱▱ 60%\n\n" +
                "· 每天 0 点重置\n\n" +
                "———\n" +
                "> 第一行\n> 第二行\n\n" +
                "🥇 小明：12 条\n4. 小刚：3 条\n共 23 条\n\n" +
                $"> {k(1)}{k(2)}{k(3)}{k(4)}{k(5)}\n" +
                $"> ⬜⚫⬜⬜⬜\u3000{k(1)}\n" +
                $"> ⬜⬜⬜⬜⬜\u3000{k(2)}\n" +
                $"> ⬜⬜⬜⭕⬜\u3000{k(3)}\n" +
                $"> ⬜⬜⬜⬜⬜\u3000{k(4)}\n" +
                $"> ⬜⬜⬜⬜⬜\u3000{k(5)}\n" +
                "> 最后一手：4-3（白）",
                Md(page));

            // Button ids run across rows starting at 1. The primary button gets style 1 and enter
            // true, while the plain one gets style 0 and enter false.
            var kb = CardKeyboard.Of(new CardButton("签到", "签到", false));
            kb.AddRow(new CardButton("菜单", "菜单", primary: true));
            var expected = JObject.Parse(@"{""content"":{""rows"":[
                {""buttons"":[{""id"":""1"",""render_data"":{""label"":""签到"",""visited_label"":""签到"",""style"":0},
                  ""action"":{""type"":2,""permission"":{""type"":2},""data"":""签到"",""enter"":false,""unsupport_tips"":""当前 QQ 版本不支持此按钮，请升级""}}]},
                {""buttons"":[{""id"":""2"",""render_data"":{""label"":""菜单"",""visited_label"":""菜单"",""style"":1},
                  ""action"":{""type"":2,""permission"":{""type"":2},""data"":""菜单"",""enter"":true,""unsupport_tips"":""当前 QQ 版本不支持此按钮，请升级""}}]}]}}");
            // DeepEquals ignores property order, and the actual JSON is printed when the check
            // fails.
            Assert.True(JToken.DeepEquals(expected, kb.ToJObject()), kb.ToJObject().ToString());
        }

        /// <summary>
        /// Collects the action data of every button in every row, in order.
        /// </summary>
        private static IEnumerable<string> Data(CardKeyboard kb) =>
            kb.ToJObject()["content"]!["rows"]!.SelectMany(r => r["buttons"]!).Select(b => (string)b["action"]!["data"]!);

        [Fact]
        public void MenuCommand_HomeCategoryAndUnknownCategory()
        {
            // 别的 is not in the catalog and is not counted, so three known features are on, which
            // gives 3/total on the home page.
            var status = new Dictionary<string, bool> { ["签到"] = true, ["五子棋"] = true, ["图片监控"] = true, ["切磋"] = false, ["别的"] = true };

            var (home, homeKb, _) = MenuCardRenderer.ForArg(null, status);
            // Ties TotalCount to the sum over all categories, so the header figure must match the
            // catalog.
            Assert.Equal(MenuCatalog.TotalCount, MenuCatalog.Categories.Sum(c => c.Features.Length));
            Assert.Equal(
                $"# 功能菜单\n**3/{MenuCatalog.TotalCount} 开启**\n\n" +
                "> 点击分类查看功能介绍与用法 · 群内发送「菜单」随时打开\n\n" +
                "**娱乐功能**：已开启 2/6\n**实用功能**：已开启 0/11\n**AI回复**：已开启 0/6\n**群管功能**：已开启 1/20\n\n" +
                $"· 共 {MenuCatalog.TotalCount} 项功能，当前开启 3 项",
                Md(home));

            // Surrounding spaces are trimmed before the category name is matched.
            var (cat, catKb, _) = MenuCardRenderer.ForArg("  娱乐功能 ", status);
            Assert.Equal(
                "# 娱乐功能\n**6 项 · 开启 2**\n\n" +
                "✓ 签到\n✕ 切磋\n✕ 小金库\n✕ 今日缘分\n✕ 今日男神\n✓ 五子棋\n\n" +
                "· 点击按钮查看对应功能的介绍与用法",
                Md(cat));
            var catRows = (JArray)catKb.ToJObject()["content"]!["rows"]!;
            // The six feature buttons wrap after five, and one more row holds a single button.
            Assert.Equal(new[] { 5, 1, 1 }, catRows.Select(r => ((JArray)r["buttons"]!).Count));

            // An unknown name falls back to the home page, with the same keyboard.
            var (unknown, unknownKb, _) = MenuCardRenderer.ForArg("不存在的分类", status);
            Assert.Equal(Md(home), Md(unknown));
            Assert.True(JToken.DeepEquals(homeKb.ToJObject(), unknownKb.ToJObject()));

            // Every button's data is sent back as a group message ("菜单 <arg>"), so each must lead
            // to the page it names and never fall back to the home page.
            foreach (var data in Data(homeKb).Concat(Data(catKb)))
            {
                Assert.StartsWith("菜单", data);
                // data[3..] skips 菜单 and the following space. A bare 菜单 gives a null argument,
                // which must open the page titled 功能菜单.
                var arg = data.Length > 2 ? data[3..] : null;
                var (p, _, _) = MenuCardRenderer.ForArg(arg, status);
                Assert.Equal(arg ?? "功能菜单", p.Title);
            }

            var (feat, featKb, _) = MenuCardRenderer.ForArg("切磋", status);
            Assert.Equal(
                "# 切磋\n**✕ 未开启**\n\n娱乐功能\n\n———\n" +
                "> @一位成员并发送「切磋」，用战力一决高下，胜方赢得对方部分积分。\n\n" +
                "**用法**\n· 发送「切磋 @对方」发起切磋\n\n· 胜负与战力相关，积分随胜负转移",
                Md(feat));
            // A feature page offers two buttons: back to the menu and back to its category.
            Assert.Equal(new[] { "菜单", "菜单 娱乐功能" }, Data(featKb));
        }
    }
}
