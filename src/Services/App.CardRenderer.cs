/*
 * Builds the card color palette from the active theme and assembles the group menu as CardPage and
 * CardKeyboard pairs, using MenuCatalog data and a map from feature name to enabled flag. ForArg
 * is the dispatcher: it normalizes the argument and picks the home, category or feature page
 * together with its matching buttons. Button callbacks use the same "菜单 name" shape ForArg parses,
 * so their names must match catalog entries exactly. A feature absent from the status map is shown
 * as off.
 */
using System.Drawing;

namespace MelreRix.Services;

/// <summary>当前主题的卡片配色</summary>
public sealed class CardPalette
{
    /// <summary>
    /// Tuple order is Card, Text, Muted, Border, Soft; the constructor copies whichever set matches
    /// the mode.
    /// </summary>
    private static readonly (Color Card, Color Text, Color Muted, Color Border, Color Soft) LightSet =
        (Color.FromArgb(255, 255, 255), Color.FromArgb(0x23, 0x27, 0x2E), Color.FromArgb(0x8B, 0x93, 0xA0), Color.FromArgb(0xE4, 0xE7, 0xEB), Color.FromArgb(0xF3, 0xF5, 0xF8));

    private static readonly (Color Card, Color Text, Color Muted, Color Border, Color Soft) DarkSet =
        (Color.FromArgb(0x24, 0x28, 0x30), Color.FromArgb(0xE8, 0xEB, 0xF0), Color.FromArgb(0x8B, 0x93, 0xA1), Color.FromArgb(0x33, 0x39, 0x45), Color.FromArgb(0x2C, 0x31, 0x3B));

    public bool Dark { get; }
    public Color Acc { get; }
    public Color AccSoft { get; }
    public Color CardBg { get; }
    public Color Text { get; }
    public Color Muted { get; }
    public Color Border { get; }
    public Color Soft { get; }
    public Color White { get; } = Color.White;

    /// <summary>
    /// Private, so palettes are only built through Current.
    /// </summary>
    private CardPalette(bool dark, Color acc)
    {
        Dark = dark;
        Acc = acc;
        var set = dark ? DarkSet : LightSet;
        CardBg = set.Card;
        Text = set.Text;
        Muted = set.Muted;
        Border = set.Border;
        Soft = set.Soft;
        // The theme accent with a fixed alpha that is higher in dark mode (0x2B) than in light
        // mode (0x1F).
        AccSoft = Color.FromArgb(dark ? 0x2B : 0x1F, acc);
    }

    /// <summary>按当前主题（含深色模式）建立调色盘</summary>
    public static CardPalette Current()
    {
        bool dark = ThemeManager.DarkMode;
        // An unknown theme key falls back to the "pink" entry, which must then exist in Themes.
        if (!ThemeManager.Themes.TryGetValue(ThemeManager.CurrentTheme, out var theme))
            theme = ThemeManager.Themes["pink"];
        var accHex = dark ? theme.DarkPrimary : theme.Primary;
        return new CardPalette(dark, ParseHex(accHex));
    }

    /// <summary>
    /// Reads exactly six hex digits after any leading '#' and always returns an opaque color, so
    /// "#FF8800" gives (255,136,0). A string shorter than six digits makes Substring throw.
    /// </summary>
    private static Color ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        return Color.FromArgb(
            Convert.ToInt32(hex.Substring(0, 2), 16),
            Convert.ToInt32(hex.Substring(2, 2), 16),
            Convert.ToInt32(hex.Substring(4, 2), 16));
    }
}

/// <summary>
/// 群菜单渲染（点击式卡片菜单）。按钮回调串为「菜单」（回主菜单）或「菜单 分类/功能名」。
/// </summary>
public static class MenuCardRenderer
{
    /// <summary>「菜单 [参数]」的分派：无参数回主页，分类名/功能名到对应页，其余回主页；Desc 用于日志。</summary>
    public static (CardPage Page, CardKeyboard Keyboard, string Desc) ForArg(string? arg, IReadOnlyDictionary<string, bool> status)
    {
        if (string.IsNullOrWhiteSpace(arg)) return (Home(status), HomeKeyboard(), "主页");
        // Collapses runs of spaces and drops leading and trailing ones, because the catalog
        // lookups compare names exactly.
        arg = string.Join(' ', arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Categories are checked before features, so a name used by both opens the category page.
        var category = MenuCatalog.FindCategory(arg);
        if (category != null) return (Category(category, status), CategoryKeyboard(category), $"分类 {category.Name}");
        // Feature and FeatureKeyboard dereference their lookups without null checks, so this
        // existence check must come first.
        if (MenuCatalog.FindFeature(arg) != null) return (Feature(arg, status), FeatureKeyboard(arg), $"功能 {arg}");
        return (Home(status), HomeKeyboard(), "主页（未知参数）");
    }

    public static CardPage Home(IReadOnlyDictionary<string, bool> status)
    {
        // Counts only features in the catalog whose status is true; extra keys in the map are
        // ignored.
        int on = 0;
        foreach (var cat in MenuCatalog.Categories)
            foreach (var f in cat.Features)
                if (status.TryGetValue(f.Name, out bool b) && b) on++;
        var page = new CardPage
        {
            Icon = "grid",
            Title = "功能菜单",
            HeadRight = $"{on}/{MenuCatalog.TotalCount} 开启"
        };
        page.Blocks.Add(new QuoteBlock("点击分类查看功能介绍与用法 · 群内发送「菜单」随时打开"));
        foreach (var cat in MenuCatalog.Categories)
        {
            int onCat = 0;
            foreach (var f in cat.Features)
                if (status.TryGetValue(f.Name, out bool b) && b) onCat++;
            page.Blocks.Add(new CatRowBlock(cat.Icon, cat.Name, onCat, cat.Features.Length));
        }

        page.Blocks.Add(new NoteBlock($"共 {MenuCatalog.TotalCount} 项功能，当前开启 {on} 项"));
        return page;
    }

    public static CardKeyboard HomeKeyboard()
    {
        var kb = new CardKeyboard();
        kb.AddRow(new CardButton("娱乐功能", "菜单 娱乐功能", primary: true),
            new CardButton("实用功能", "菜单 实用功能"));
        kb.AddRow(new CardButton("AI回复", "菜单 AI回复"),
            new CardButton("群管功能", "菜单 群管功能"));
        return kb;
    }

    public static CardPage Category(MenuCategory cat, IReadOnlyDictionary<string, bool> status)
    {
        int on = 0;
        var items = new List<(string, bool)>();
        foreach (var f in cat.Features)
        {
            bool b = status.TryGetValue(f.Name, out var v) && v;
            if (b) on++;
            items.Add((f.Name, b));
        }

        var page = new CardPage
        {
            Icon = cat.Icon,
            Title = cat.Name,
            HeadRight = $"{cat.Features.Length} 项 · 开启 {on}"
        };
        page.Blocks.Add(new FeatListBlock(items));
        page.Blocks.Add(new NoteBlock("点击按钮查看对应功能的介绍与用法"));
        return page;
    }

    public static CardKeyboard CategoryKeyboard(MenuCategory cat)
    {
        var kb = new CardKeyboard();
        // Example: the 11 features of 实用功能 give rows of 5, 5 and 1, followed by the back row.
        for (int i = 0; i < cat.Features.Length; i += 5)
        { // 每行最多 5 个按钮
            var row = new List<CardButton>();
            for (int j = i; j < cat.Features.Length && j < i + 5; j++)
                row.Add(new CardButton(cat.Features[j].Name, "菜单 " + cat.Features[j].Name));
            kb.Rows.Add(row);
        }

        kb.AddRow(new CardButton("返回主菜单", "菜单"));
        return kb;
    }

    public static CardPage Feature(string name, IReadOnlyDictionary<string, bool> status)
    {
        var f = MenuCatalog.FindFeature(name);
        var cat = MenuCatalog.CategoryOf(name);
        bool on = status.TryGetValue(name, out var v) && v;
        var page = new CardPage
        {
            Icon = cat.Icon,
            Title = f.Name,
            HeadRight = on ? "✓ 已开启" : "✕ 未开启",
            HeadRightAcc = on,
            ShowDivider = false
        };
        page.Blocks.Add(new MutedBlock(cat.Name));
        page.Blocks.Add(new DividerBlock());
        page.Blocks.Add(new QuoteBlock(f.Quote));
        page.Blocks.Add(new UsageBlock(f.Usage));
        // Note defaults to "" and must not be null, since its Length is read here.
        if (f.Note.Length > 0) page.Blocks.Add(new NoteBlock(f.Note));
        return page;
    }

    public static CardKeyboard FeatureKeyboard(string featureName)
    {
        var cat = MenuCatalog.CategoryOf(featureName);
        // Two buttons: return to the home menu, or to the category that holds this feature.
        return CardKeyboard.Of(new CardButton("返回主菜单", "菜单"),
            new CardButton(cat.Name, "菜单 " + cat.Name));
    }
}
