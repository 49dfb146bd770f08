using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace MelreRix
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
        {
            /// <summary>
            /// A ConcurrentDictionary is used so several threads can add and remove group keys
            /// without taking a lock.
            /// </summary>
            private static readonly ConcurrentDictionary<string, byte> ScheduledGoneGroups = new ConcurrentDictionary<string, byte>();

            /// <summary>
            /// A token matches only when it stands alone. It must be preceded by the start of the
            /// text, whitespace, a full-width space or an opening or separating mark, and followed
            /// by the end of the text or a closing or separating mark. Any separators after it are
            /// consumed too. In "一只猫 横屏 2张 4K", the matches are "横屏 ", "2张 " and "4K". IgnoreCase
            /// lets "Steps=30" and "4k" match as well.
            /// </summary>
            private static readonly Regex InlineTokenAll = new Regex(
                "(?:^|(?<=[\\s\u3000，,、。；;！!？?（(「『【]))(不透明背景|透明背景|横屏|横图|竖屏|竖图|方图|(?:品质|质量|quality|背景|background|步数|steps|引导|guidance|重绘|强度|strength)\\s*[=＝:：][^\\s\u3000，,、。；;！!？?）)」』】]+|[1-4一二三四]张|(?:16|9|4|3|1)[:：](?:9|16|3|4|1)|[1-4][Kk])(?=$|[\\s\u3000，,、。；;！!？?）)」』】])[\\s\u3000，,、。；;！!？?]*",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            /// <summary>
            /// FromRgb always sets alpha to 255, so every color here is fully opaque.
            /// </summary>
            private static readonly Dictionary<string, Color> _originalColors = new Dictionary<string, Color>
            {
                ["SurfaceColor"] = Color.FromRgb(255, 255, 255),
                ["TextPrimaryColor"] = Color.FromRgb(28, 23, 18),
                ["TextSecondaryColor"] = Color.FromRgb(110, 99, 87),
                ["TextMutedColor"] = Color.FromRgb(154, 141, 128),
                ["PrimaryColor"] = Color.FromRgb(224, 68, 124),
                ["PrimaryLightColor"] = Color.FromRgb(236, 108, 155),
                ["PrimaryDarkColor"] = Color.FromRgb(194, 56, 103),
                ["SuccessColor"] = Color.FromRgb(22, 163, 74),
                ["WarningColor"] = Color.FromRgb(217, 119, 6),
                ["DangerColor"] = Color.FromRgb(220, 38, 38),
                ["InfoColor"] = Color.FromRgb(78, 127, 176),
                ["CardTintPinkColor"] = Color.FromRgb(251, 243, 241),
                ["CardTintBlueColor"] = Color.FromRgb(240, 242, 244),
                ["CardTintColor"] = Color.FromRgb(246, 241, 233),
                ["CardTintGreenColor"] = Color.FromRgb(239, 243, 236),
                ["CardTintPurpleColor"] = Color.FromRgb(243, 240, 248),
                ["CardTintLavenderColor"] = Color.FromRgb(245, 240, 248),
                ["CardTintOrangeColor"] = Color.FromRgb(248, 241, 233),
                ["CardTintMintColor"] = Color.FromRgb(237, 243, 239),
                ["SurfaceSecondaryColor"] = Color.FromRgb(250, 247, 242),
                ["BorderColor"] = Color.FromRgb(233, 225, 215),
                ["BorderColorLight"] = Color.FromRgb(240, 234, 225),
                ["LogEntryBgColor"] = Color.FromRgb(244, 239, 232),
                ["TextChromeColor"] = Color.FromRgb(138, 126, 113),
                ["TextChromeMutedColor"] = Color.FromRgb(168, 155, 140),
                ["TextCloseColor"] = Color.FromRgb(154, 141, 128)
            };
        }
}
