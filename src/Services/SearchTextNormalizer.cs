/*
 * Cleans search text from network APIs. It first tries to undo mojibake, then converts Traditional
 * Chinese to Simplified. Repair scores the text per character. If the score is low, it re-reads
 * the characters as Latin-1/cp1252 bytes, or else as GBK bytes, and decodes them strictly as
 * UTF-8. A repaired form is kept only if it scores clearly higher than the input. Simplified
 * conversion is skipped when the text has Bopomofo or no CJK ideographs.
 */
using System.Text;

namespace MelreRix.Services;

/// <summary>
/// 搜索/影视数据清洗：修复网络 API 里的 mojibake（UTF-8 误当 Latin-1/GBK 读取），
/// 剔除 BiDi 方向控制符，再转简体。
/// </summary>
public static class SearchTextNormalizer
{
    /// <summary>
    /// Throws on invalid bytes, so TryDecodeUtf8 returns null for a wrong guess instead of
    /// producing U+FFFD characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
    /// <summary>
    /// Stays null when code page 936 cannot be obtained, and the GBK repair step is then skipped.
    /// </summary>
    private static readonly Encoding? GbkStrict;

    /// <summary>用 cp1252 映射高位字符到原始字节。</summary>
    private static readonly Dictionary<char, byte> Cp1252HighBytes = new()
    {
        ['€'] = 0x80, ['‚'] = 0x82, ['ƒ'] = 0x83, ['„'] = 0x84, ['…'] = 0x85,
        ['†'] = 0x86, ['‡'] = 0x87, ['ˆ'] = 0x88, ['‰'] = 0x89, ['Š'] = 0x8A,
        ['‹'] = 0x8B, ['Œ'] = 0x8C, ['Ž'] = 0x8E, ['‘'] = 0x91, ['’'] = 0x92,
        ['“'] = 0x93, ['”'] = 0x94, ['•'] = 0x95, ['–'] = 0x96, ['—'] = 0x97,
        ['˜'] = 0x98, ['™'] = 0x99, ['š'] = 0x9A, ['›'] = 0x9B, ['œ'] = 0x9C,
        ['ž'] = 0x9E, ['Ÿ'] = 0x9F
    };

    static SearchTextNormalizer()
    {
        // On .NET Core, code-page encodings such as 936 are only available once this provider is
        // registered.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
        try
        {
            // Exception fallbacks make unencodable characters throw, and FixMojibake catches that
            // as a sign the text was not misread GBK.
            GbkStrict = Encoding.GetEncoding(
                936,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
        }
        catch
        {
            GbkStrict = null;
        }
    }

    public static string Normalize(string? text)
    {
        // Null returns "", while whitespace-only text is returned unchanged.
        if (string.IsNullOrWhiteSpace(text))
            return text ?? "";

        // 先修复乱码（须在转简体之前）
        var s = FixMojibake(text);

        // 含注音符号（如 ㄅㄆㄇㄈ）时跳过简体转换
        if (ContainsBopomofo(s))
            return s;

        if (!ContainsCjk(s))
            return s;

        return TryToSimplified(s);
    }

    // ─── mojibake 修复 ──────────────────────────────────────────────

    private static string FixMojibake(string text)
    {
        // Text that already scores well is left alone. Plain "abc" scores 0.4 and goes on, but its
        // recovered bytes decode back to "abc", which is not clearly better, so it is returned as
        // is.
        if (QualityScore(text) >= 0.85)
            return text;

        // Example: "中" misread as Latin-1 becomes three characters in 0xA0–0xFF, scoring -0.5 on
        // average. Their bytes decode to "中", which scores 1.0, and that beats -0.5 + 0.15, so the
        // repair is taken.
        if (TryRecoverLatinBytes(text, out var bytes))
        {
            var latinFixed = TryDecodeUtf8(bytes);
            if (latinFixed != null && ClearlyBetter(latinFixed, text))
                return StripDirectionMarks(latinFixed);
        }

        if (GbkStrict != null && ContainsCjk(text))
        {
            // Text holding characters GBK cannot encode was not read as GBK, so it is kept as is.
            byte[] gbkBytes;
            try { gbkBytes = GbkStrict.GetBytes(text); }
            catch (EncoderFallbackException) { return text; }
            var gbkFixed = TryDecodeUtf8(gbkBytes);
            if (gbkFixed != null && ClearlyBetter(gbkFixed, text))
                return StripDirectionMarks(gbkFixed);
        }

        return text;
    }

    private static bool ClearlyBetter(string candidate, string original)
    {
        var candidateScore = QualityScore(candidate);
        var originalScore = QualityScore(original);
        // The candidate must beat the original by more than 0.15 in average per-character score.
        if (candidateScore > originalScore + 0.15)
            return true;
        // A second acceptance rule: the original has Bopomofo and the candidate does not, the
        // original scores below 0.75, and the candidate scores above 0.35.
        return ContainsBopomofo(original) && !ContainsBopomofo(candidate) && originalScore < 0.75 && candidateScore > 0.35;
    }

    private static bool TryRecoverLatinBytes(string text, out byte[] bytes)
    {
        var list = new List<byte>(text.Length);
        foreach (var ch in text)
        {
            // Characters up to U+00FF map to the byte of the same value, as in Latin-1.
            if (ch <= 0xFF)
            {
                list.Add((byte)ch);
                continue;
            }
            if (Cp1252HighBytes.TryGetValue(ch, out var b))
            {
                list.Add(b);
                continue;
            }
            // Any character outside Latin-1 and the cp1252 table means the text cannot be a
            // single-byte misreading, so this path is abandoned.
            bytes = Array.Empty<byte>();
            return false;
        }

        bytes = list.ToArray();
        return true;
    }

    private static string? TryDecodeUtf8(byte[] bytes)
    {
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>剔除单向书写标记、BOM 等，避免搜索关键词带隐形控制符。</summary>
    private static string StripDirectionMarks(string s)
    {
        // Applied only to repaired output. Text that needed no repair keeps any such marks.
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '\u202A': // LRE
                case '\u202B': // RLE
                case '\u202C': // PDF
                case '\u202D': // LRO
                case '\u202E': // RLO
                case '\u2066': // LRI
                case '\u2067': // RLI
                case '\u2068': // FSI
                case '\u2069': // PDI
                case '\u200E': // LRM
                case '\u200F': // RLM
                case '\uFEFF':
                    continue;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    // ─── 简繁转换 ──────────────────────────────────────────────────

    private static string TryToSimplified(string text)
    {
        try
        {
            // An empty result or an exception from the conversion library falls back to the input
            // text.
            var s = ToolGood.Words.WordsHelper.ToSimplifiedChinese(text);
            return string.IsNullOrEmpty(s) ? text : s;
        }
        catch
        {
            return text;
        }
    }

    private static bool ContainsCjk(string s)
    {
        foreach (var ch in s)
        {
            // Checks the CJK Unified Ideographs block first, then Extension A.
            if (ch >= '\u4E00' && ch <= '\u9FFF')
                return true;
            if (ch >= '\u3400' && ch <= '\u4DBF')
                return true;
        }

        return false;
    }

    /// <summary>ㄅㄆㄇ… 等汉语注音字母（用于跳过互相转换易出问题的短语）。</summary>
    private static bool ContainsBopomofo(string s)
    {
        foreach (var ch in s)
        {
            if (ch >= '\u3100' && ch <= '\u312F')
                return true;
        }

        return false;
    }

    // ─── 文本质量评分 ────────────────────────────────────────────────

    private static double QualityScore(string s)
    {
        // Returns 0 for empty text, so ClearlyBetter cannot divide by zero.
        if (s.Length == 0)
            return 0;

        double score = 0;
        foreach (var ch in s)
        {
            // Weights are: CJK ideographs 1, printable ASCII and tab/CR/LF 0.4, CJK and fullwidth
            // punctuation 0.8, general punctuation 0.5, and Extension A 0.3. Latin-1 upper half,
            // C1 controls and U+FFFD score negative. Any other character adds 0 but still counts
            // toward the length.
            if (ch >= 0x4E00 && ch <= 0x9FFF) score += 1;
            else if (ch >= 0x20 && ch <= 0x7E) score += 0.4;
            else if (ch >= 0x3000 && ch <= 0x303F) score += 0.8;
            else if (ch >= 0xFF00 && ch <= 0xFFEF) score += 0.8;
            else if (ch >= 0x2000 && ch <= 0x206F) score += 0.5; // 通用标点与方向标记
            else if (ch == '\t' || ch == '\n' || ch == '\r') score += 0.4;
            else if (ch >= 0x3400 && ch <= 0x4DBF) score += 0.3;
            else if (ch >= 0xA0 && ch <= 0xFF) score -= 0.5;   // Latin1 垃圾
            else if (ch >= 0x80 && ch <= 0x9F) score -= 1.0;   // C1 控制字符（mojibake 标志）
            else if (ch == '\uFFFD') score -= 1;               // 替换符
        }

        // Averaged over the length, so the result lies between -1 and 1.
        return score / s.Length;
    }
}
