// Stands in for ToolGood.Words.WordsHelper (the ToolGood.Words package is not served on NuGet):
// only ToSimplifiedChinese, converting character by character from the embedded Unihan table.
using System.Text;

namespace ToolGood.Words;

/// <summary>
/// 繁简转换（仅繁体转简体）。
/// </summary>
public static class WordsHelper
{
    private static readonly Lazy<Dictionary<char, char>> Table = new(Load);

    /// <summary>
    /// 把文本中的繁体字逐字转换为简体字，其余字符原样保留。
    /// </summary>
    public static string ToSimplifiedChinese(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var map = Table.Value;
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            sb.Append(map.TryGetValue(ch, out var s) ? s : ch);
        return sb.ToString();
    }

    private static Dictionary<char, char> Load()
    {
        using var stream = typeof(WordsHelper).Assembly.GetManifestResourceStream("SimplifiedVariants.txt")
            ?? throw new InvalidOperationException("SimplifiedVariants.txt resource missing");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var map = new Dictionary<char, char>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // The header line starts with '#'; every other line is traditional/simplified pairs.
            if (line.StartsWith('#'))
                continue;
            for (int i = 0; i + 1 < line.Length; i += 2)
                map[line[i]] = line[i + 1];
        }
        return map;
    }
}
