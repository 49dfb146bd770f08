/*
 * Flattens a CardPage into a Markdown string: a "# " title line, an optional bold header-right
 * line, a blank line, then each block in order, rendered by a switch on its runtime type. Blank
 * lines between blocks depend on the previous block, so spacing follows from block order rather
 * than from the blocks themselves. Goban blocks become emoji grids inside a quote, and progress
 * values become ten-segment bars. The finished text is trimmed at the end and cut to MaxLength
 * characters, with a truncation notice appended.
 */
using System.Text;

namespace MelreRix.Services;

public static class CardMarkdown
{
    /// <summary>
    /// Limit applied to the trimmed text; longer output is sliced to this many UTF-16 chars and
    /// then the notice is appended, so the returned string can exceed this length.
    /// </summary>
    private const int MaxLength = 4500;

    public static string ToMarkdown(CardPage page)
    {
        var sb = new StringBuilder();
        sb.Append("# ").AppendLine(page.Title);
        if (!string.IsNullOrWhiteSpace(page.HeadRight)) sb.Append("**").Append(page.HeadRight).AppendLine("**");
        sb.AppendLine();
        // Null for the first block, so no blank line is written before it.
        CardBlock prev = null;
        foreach (var block in page.Blocks)
        {
            // Example: two KvBlocks in a row share one paragraph, a KvBlock followed by a
            // NoteBlock gets a blank line between them, two UsageBlocks are still separated, and
            // nothing is inserted directly after a divider.
            if (prev != null && prev is not DividerBlock &&
                (block.GetType() != prev.GetType() || block is UsageBlock or PodiumBlock))
                sb.AppendLine();
            prev = block;
            // A block type with no case below writes nothing but still becomes prev, so it still
            // affects the spacing of the next block.
            switch (block)
            {
                case QuoteBlock q:
                    // CRLF is normalized first so each logical line gets its own "> " prefix.
                    foreach (var line in q.Text.Replace("\r\n", "\n").Split('\n'))
                        sb.Append("> ").AppendLine(line);
                    break;
                case BodyBlock b: AppendMultiLine(sb, b.Text, b.Bold); break;
                case MutedBlock m: AppendMultiLine(sb, m.Text, false); break;
                case KvBlock k: sb.Append(k.Label).Append("：**").Append(k.Value).AppendLine("**"); break;
                case Stat2Block s:
                    sb.Append(s.K1).Append("：**").Append(s.V1).AppendLine("**");
                    sb.Append(s.K2).Append("：**").Append(s.V2).AppendLine("**");
                    break;
                case BigBlock big:
                    sb.Append("**").Append(big.Value).Append("**");
                    if (!string.IsNullOrEmpty(big.Unit)) sb.Append(' ').Append(big.Unit);
                    if (!string.IsNullOrEmpty(big.Badge)) sb.Append("  ").Append(big.Badge);
                    sb.AppendLine();
                    break;
                case BadgeLineBlock bl:
                    sb.Append("**").Append(bl.Badge).Append("**");
                    if (!string.IsNullOrEmpty(bl.Tail)) sb.Append(' ').Append(bl.Tail);
                    sb.AppendLine();
                    break;
                case ProgressBlock p:
                    // Example: 37.6 gives four filled segments (3.76 rounds to 4) followed by
                    // "38%", because F0 rounds the printed number.
                    sb.Append(Bar(p.Percent)).Append(' ').Append(p.Percent.ToString("F0")).AppendLine("%");
                    break;
                case NoteBlock n: sb.Append("· ").AppendLine(n.Text); break;
                case UsageBlock u:
                    sb.AppendLine("**用法**");
                    foreach (var item in u.Items) sb.Append("· ").AppendLine(item);
                    break;
                case PairBlock pr:
                    if (!string.IsNullOrWhiteSpace(pr.LeftN)) sb.AppendLine("**" + pr.LeftN + "**");
                    if (!string.IsNullOrWhiteSpace(pr.Center)) sb.AppendLine(pr.Center);
                    if (!string.IsNullOrWhiteSpace(pr.RightN)) sb.AppendLine("**" + pr.RightN + "**");
                    if (!string.IsNullOrWhiteSpace(pr.Badge)) sb.AppendLine(pr.Badge);
                    break;
                case PodiumBlock pd:
                    // Pods are rendered as medal lines and the fourth tuple element is ignored;
                    // Rows use plain "rank." numbering and their second element is ignored.
                    foreach (var (rank, name, val, _) in pd.Pods)
                        sb.Append(Medal(rank)).Append(' ').Append(name).Append("：").AppendLine(val);
                    foreach (var (rank, _, name, val) in pd.Rows)
                        sb.Append(rank).Append(". ").Append(name).Append("：").AppendLine(val);
                    if (!string.IsNullOrEmpty(pd.Footnote)) sb.AppendLine(pd.Footnote);
                    break;
                case CatRowBlock c:
                    sb.Append("**").Append(c.Name).Append("**：已开启 ").Append(c.On).Append('/')
                        .AppendLine(c.Total.ToString());
                    break;
                case FeatListBlock f:
                    foreach (var (name, on) in f.Items)
                        sb.Append(on ? "✓ " : "✕ ").AppendLine(name);
                    break;
                case GobanBlock g: AppendGoban(sb, g); break;
                case DividerBlock: sb.AppendLine("———"); break;
            }
        }

        // TrimEnd removes the newline left by the last AppendLine.
        var result = sb.ToString().TrimEnd();
        return result.Length <= MaxLength ? result : result[..MaxLength] + "\n…（内容过长已截断）";
    }

    /// <summary>
    /// When bold, each line is wrapped separately so every line carries its own markers; an empty
    /// line then becomes four asterisks.
    /// </summary>
    private static void AppendMultiLine(StringBuilder sb, string text, bool bold)
    {
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            sb.AppendLine(bold ? "**" + line + "**" : line);
    }

    private static void AppendGoban(StringBuilder sb, GobanBlock g)
    {
        void Emit(string content) => sb.Append("> ").AppendLine(content);

        // The size is clamped to 5–10, so a size of 15 shows only the top-left 10×10 cells, and
        // stones outside them are dropped by the bounds check below.
        int n = Math.Clamp(g.Size, 5, 10);
        var cell = new char[n, n];
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
                cell[r, c] = '⬜';
        // Stones outside the board are skipped; when two stones share a cell, the later one wins.
        foreach (var (r, c, black) in g.Stones)
            if (r >= 0 && r < n && c >= 0 && c < n)
                cell[r, c] = black ? '⚫' : '⚪';
        string lastNote = null;
        // The ring replaces the last move only if that cell is in range and holds a stone. The
        // note lists the column first, one-based: LastMove (2,4) yields "5-3".
        if (g.LastMove is var (lr, lc) && lr >= 0 && lr < n && lc >= 0 && lc < n &&
            cell[lr, lc] is '⚫' or '⚪')
        {
            bool wasBlack = cell[lr, lc] == '⚫';
            cell[lr, lc] = '⭕';
            lastNote = $"最后一手：{lc + 1}-{lr + 1}（{(wasBlack ? "黑" : "白")}）";
        }

        var header = new StringBuilder();
        for (int c = 0; c < n; c++) header.Append(KeycapNumber(c + 1));
        Emit(header.ToString());

        for (int r = 0; r < n; r++)
        {
            var row = new StringBuilder();
            for (int c = 0; c < n; c++) row.Append(cell[r, c]);
            // An ideographic space separates the row from its keycap number on the right.
            row.Append('\u3000').Append(KeycapNumber(r + 1));
            Emit(row.ToString());
        }

        if (lastNote != null) Emit(lastNote);
    }

    /// <summary>
    /// A single digit plus variation selector and combining keycap; 10 uses its own emoji. Only
    /// 1–10 reach this method here, because the board size is clamped to at most 10.
    /// </summary>
    private static string KeycapNumber(int n) => n == 10 ? "🔟" : $"{n}\ufe0f\u20e3";

    private static string FullwidthNumber(int n)
    {
        var sb = new StringBuilder();
        var digits = n.ToString();
        for (int i = 0; i < digits.Length; i++)
        {
            char d = digits[i];
            // Each decimal digit is offset into the fullwidth digit block at U+FF10, so 42 becomes
            // "４２".
            sb.Append((char)(0xFF10 + (d - '0')));
        }

        return sb.ToString();
    }

    private static string Bar(float percent)
    {
        // MathF.Round rounds halves to even: 25% gives 2.5, which becomes 2 filled segments, while
        // 95% gives 9.5, which becomes 10. The clamp keeps negative or over-100 values at a
        // 10-char bar.
        int n = (int)MathF.Round(percent / 100f * 10);
        n = Math.Clamp(n, 0, 10);
        return new string('▰', n) + new string('▱', 10 - n);
    }

    /// <summary>
    /// Ranks 1–3 get medals; any other rank falls back to "rank.".
    /// </summary>
    private static string Medal(int rank) => rank switch
    {
        1 => "🥇",
        2 => "🥈",
        3 => "🥉",
        _ => $"{rank}."
    };
}
