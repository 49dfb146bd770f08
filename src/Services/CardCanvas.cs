/*
 * Renders a CardPage as a 720-pixel-wide image by running one layout routine twice. The first pass
 * gets a null drawing target and only measures, against a 1×1 measuring Graphics, to find the
 * total height. The second pass draws onto a bitmap of exactly that height. Every block renderer
 * takes the current top y, draws only when the Graphics is non-null, and returns the next y, so
 * both passes must advance y identically. Fonts are cached and shared across renders, and the
 * finished bitmap gets rounded corners before CardImageHelper.SaveToTemp produces the returned
 * string.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using Graphics = System.Drawing.Graphics;

namespace MelreRix.Services;

/// <summary>
/// 显示卡片直绘引擎：720 宽画布。
/// 形状克制：卡片一律圆角矩形、胶囊一律圆形胶囊、头像一律圆形。
/// </summary>
public static class CardCanvas
{
    /// <summary>
    /// Canvas width in pixels; every right-aligned element is placed at W - Pad minus its measured
    /// width.
    /// </summary>
    private const float W = 720;
    private const float Pad = 30;      // 卡片内边距
    private const float Radius = 24;
    /// <summary>
    /// Kept as a literal rather than computed, so changing W or Pad without updating it shifts wrap
    /// widths, the progress track and podium column widths away from the real content area.
    /// </summary>
    private const float ContentW = 660;  // W - Pad*2

    // 按 大小×粗体 缓存 Font；返回的实例归缓存所有，调用方不释放。
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(float S, bool B), Font> FontCache = new();

    /// <summary>
    /// The cache key is the (size, bold) tuple, so F(25) and F(25, false) return the same instance.
    /// GraphicsUnit.Pixel makes the size mean canvas pixels rather than points.
    /// </summary>
    private static Font F(float size, bool bold = false)
        => FontCache.GetOrAdd((size, bold), static k =>
            new Font("Microsoft YaHei", k.S, k.B ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel));
    /// <summary>
    /// Every MeasureString and DrawString in this class uses this one format, so a measured width
    /// matches the drawn width and centering arithmetic lines up.
    /// </summary>
    private static StringFormat Tight => CardImageHelper.TightFormat;

    // ──────── 卡片 ────────

    public static string Render(CardPage page, string prefix)
    {
        // The palette is read once and passed to both passes, so measuring and drawing see the
        // same colors and Dark flag.
        var p = CardPalette.Current();
        // This bitmap exists only to provide a Graphics for measuring; its resolution is pinned to
        // 96 DPI so measurements don't depend on the image's default resolution.
        using var dummy = new Bitmap(1, 1);
        dummy.SetResolution(96, 96);
        using var mg = Graphics.FromImage(dummy);
        // Set to the same hint as the drawing Graphics below, because text measurements can vary
        // with the rendering hint; keep the two in step.
        mg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Measuring pass: with g null, Layout returns the content height, which is rounded up so a
        // fractional bottom (say 612.4) becomes 613 and the last row isn't clipped.
        var height = (int)MathF.Ceiling(Layout(page, p, null, mg));
        using var bmp = CardImageHelper.CreateBitmap((int)W, height);
        using var g = CardImageHelper.CreateGraphics(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Block renderers draw only foreground, so the whole canvas is filled with the card
        // background first.
        g.Clear(p.CardBg);
        // Drawing pass; it still measures with mg, not g, so every wrap and ellipsis decision
        // matches the first pass and content fits the allocated height.
        Layout(page, p, g, mg);
        // Corners are rounded after all drawing, so anything under the corner areas is treated the
        // same as the background.
        CardImageHelper.ApplyRoundedCorners(bmp, (int)W, height, (int)Radius);
        return CardImageHelper.SaveToTemp(bmp, prefix);
    }

    /// <summary>布局；g 为 null 时只量高度，返回内容总高。</summary>
    private static float Layout(CardPage p, CardPalette c, Graphics? g, Graphics mg)
    {
        // y is the top of the next free band; each step below returns the y where the following
        // element starts.
        float y = Pad;
        y = Header(g, mg, p, c, y);
        if (p.ShowDivider) y = Divider(g, c, y);

        foreach (var block in p.Blocks)
        {
            // Dispatch on the block's runtime type; an unrecognised block type takes no height and
            // draws nothing. Each arm must return a y computed the same way whether g is null or
            // not.
            y = block switch
            {
                CatRowBlock b   => CatRow(g, mg, c, b, y),
                QuoteBlock b    => Quote(g, mg, c, b, y),
                BodyBlock b     => Body(g, mg, c, b, y),
                MutedBlock b    => Muted(g, mg, c, b, y),
                KvBlock b       => Kv(g, mg, c, b, y),
                Stat2Block b    => Stat2(g, mg, c, b, y),
                BigBlock b      => Big(g, mg, c, b, y),
                BadgeLineBlock b=> BadgeLine(g, mg, c, b, y),
                ProgressBlock b => Progress(g, c, b, y),
                NoteBlock b     => Note(g, mg, c, b, y),
                UsageBlock b    => Usage(g, mg, c, b, y),
                PairBlock b     => Pair(g, mg, c, b, y),
                PodiumBlock b   => Podium(g, mg, c, b, y),
                GobanBlock b    => Goban(g, mg, c, b, y),
                FeatListBlock b => FeatList(g, mg, c, b, y),
                DividerBlock    => Divider(g, c, y),
                _               => y,
            };
        }
        // Bottom padding matches the top padding that y started with.
        return y + Pad;
    }

    /// <summary>
    /// Draws a 60×60 icon tile, an optional right-aligned HeadRight text, and the title between
    /// them, and always returns y + 74. For example, a HeadRight 100 px wide moves the title's
    /// right limit to 690 - 114 = 576, leaving 576 - 108 = 468 px before the title is ellipsized.
    /// </summary>
    private static float Header(Graphics? g, Graphics mg, CardPage p, CardPalette c, float y)
    {
        if (g is not null)
        {
            using var ipath = RRect(Pad, y, 60, 60, 16);
            using (var ib = new SolidBrush(c.AccSoft)) g.FillPath(ib, ipath);
            CardIcon.Draw(g, p.Icon, new RectangleF(Pad + 13, y + 13, 34, 34), c.Acc, c.Dark);
        }

        float right = W - Pad;
        if (!string.IsNullOrEmpty(p.HeadRight))
        {
            var rf = F(23);
            var rs = mg.MeasureString(p.HeadRight, rf, int.MaxValue, Tight);
            // Reserves the right text's width plus a 14 px gap, so the title ellipsis stops short
            // of it.
            right -= rs.Width + 14;
            if (g is not null)
            {
                using var rb = new SolidBrush(p.HeadRightAcc ? c.Acc : c.Muted);
                // Right-aligned to W - Pad and vertically centered in the 60 px header band.
                g.DrawString(p.HeadRight, rf, rb, (W - Pad) - rs.Width, y + (60 - rs.Height) / 2, Tight);
            }
        }

        // Title starts right of the icon tile: 30 + 60 + 18 = 108.
        float titleX = Pad + 60 + 18;
        var tf = F(30, true);
        // The title is shortened with the measuring Graphics, so it is measured identically in
        // both passes; the measured height is used only for vertical centering.
        var title = Ellipsis(mg, p.Title, tf, right - titleX);
        var ts = mg.MeasureString(title, tf, int.MaxValue, Tight);
        if (g is not null)
        {
            using var tb = new SolidBrush(c.Text);
            g.DrawString(title, tf, tb, titleX, y + (60 - ts.Height) / 2, Tight);
        }
        return y + 60 + 14;
    }

    /// <summary>
    /// A 1.5 px line at y + 11 inside a fixed 23 px band; used both by CardPage.ShowDivider and by
    /// DividerBlock.
    /// </summary>
    private static float Divider(Graphics? g, CardPalette c, float y)
    {
        if (g is not null)
        {
            using var pen = new Pen(c.Border, 1.5f);
            g.DrawLine(pen, Pad, y + 11, W - Pad, y + 11);
        }
        return y + 23;
    }

    /// <summary>
    /// A category row: icon tile, name, and an "on/total" count right-aligned. The height is fixed
    /// at 72, so text is measured only in the drawing pass.
    /// </summary>
    private static float CatRow(Graphics? g, Graphics mg, CardPalette c, CatRowBlock b, float y)
    {
        if (g is not null)
        {
            using var ipath = RRect(Pad, y, 54, 54, 14);
            using (var ib = new SolidBrush(c.AccSoft)) g.FillPath(ib, ipath);
            CardIcon.Draw(g, b.Icon, new RectangleF(Pad + 13, y + 13, 28, 28), c.Acc, c.Dark);
            var nf = F(26, true);
            var ns = mg.MeasureString(b.Name, nf, int.MaxValue, Tight);
            using (var nb = new SolidBrush(c.Text)) g.DrawString(b.Name, nf, nb, Pad + 70, y + (54 - ns.Height) / 2, Tight);
            string st = $"已开启 {b.On}/{b.Total}";
            var sf = F(23);
            var ss = mg.MeasureString(st, sf, int.MaxValue, Tight);
            using var sb = new SolidBrush(c.Muted);
            g.DrawString(st, sf, sb, (W - Pad) - ss.Width, y + (54 - ss.Height) / 2, Tight);
        }
        return y + 54 + 18;
    }

    /// <summary>
    /// Two columns, 315 px each: item i goes to column i % 2 and row i / 2, and rows rounds up. For
    /// example, 5 items give 3 rows and a height of 3 × 40 + 6 = 126, and item 4 sits alone in the
    /// left column of the last row.
    /// </summary>
    private static float FeatList(Graphics? g, Graphics mg, CardPalette c, FeatListBlock b, float y)
    {
        const float colW = 315;
        int rows = (b.Items.Count + 1) / 2;
        if (g is not null)
        {
            for (int i = 0; i < b.Items.Count; i++)
            {
                var (name, on) = b.Items[i];
                // Precedence makes this (i % 2) × 345, so the second column starts at x = 375.
                float x = Pad + i % 2 * (colW + Pad);
                float yy = y + i / 2 * 40;
                string mark = on ? "✓" : "✕";
                var mf = F(24, true);
                var ms = mg.MeasureString(mark, mf, int.MaxValue, Tight);
                using (var mb = new SolidBrush(on ? c.Acc : c.Muted)) g.DrawString(mark, mf, mb, x, yy + (40 - ms.Height) / 2, Tight);
                // The name starts 36 px after the mark and is cut to 315 - 38 = 277 px, so it
                // stays inside its column.
                string nm = Ellipsis(mg, name, F(25), colW - 38);
                var nf = F(25);
                var ns = mg.MeasureString(nm, nf, int.MaxValue, Tight);
                using var nb = new SolidBrush(c.Text);
                g.DrawString(nm, nf, nb, x + 36, yy + (40 - ns.Height) / 2, Tight);
            }
        }
        return y + rows * 40 + 6;
    }

    /// <summary>
    /// Text starts 19 px right of a 5 px accent bar and is wrapped to 660 - 19 = 641 px. The bar is
    /// as tall as the lines (count × 37.2). Empty text gives no lines, draws nothing and advances y
    /// by only 6.
    /// </summary>
    private static float Quote(Graphics? g, Graphics mg, CardPalette c, QuoteBlock b, float y)
    {
        var font = F(24);
        var lines = Wrap(mg, b.Text, font, ContentW - 19);
        const float lh = 37.2f;
        float h = lines.Count * lh;
        if (g is not null && h > 0)
        {
            using (var bar = new SolidBrush(c.AccSoft))
                g.FillRectangle(bar, Pad, y, 5, h);
            using var br = new SolidBrush(c.Muted);
            DrawLines(g, lines, font, br, Pad + 19, y, lh);
        }
        return y + h + 6;
    }

    /// <summary>
    /// Full-width wrapped text with an optional bold font. The height is line count × 39 plus 8,
    /// identical in both passes because Wrap uses the measuring Graphics.
    /// </summary>
    private static float Body(Graphics? g, Graphics mg, CardPalette c, BodyBlock b, float y)
    {
        var font = F(26, b.Bold);
        var lines = Wrap(mg, b.Text, font, ContentW);
        const float lh = 39;
        if (g is not null)
        {
            using var br = new SolidBrush(c.Text);
            DrawLines(g, lines, font, br, Pad, y, lh);
        }
        return y + lines.Count * lh + 8;
    }

    /// <summary>
    /// Same as Body but with a smaller font, 36 px lines and the muted color.
    /// </summary>
    private static float Muted(Graphics? g, Graphics mg, CardPalette c, MutedBlock b, float y)
    {
        var font = F(24);
        var lines = Wrap(mg, b.Text, font, ContentW);
        const float lh = 36;
        if (g is not null)
        {
            using var br = new SolidBrush(c.Muted);
            DrawLines(g, lines, font, br, Pad, y, lh);
        }
        return y + lines.Count * lh + 6;
    }

    /// <summary>
    /// The label is drawn unwrapped at Pad and the value is wrapped in a column starting at Pad +
    /// 150. The block is at least 40 px tall, so an empty value still reserves one row; 3 value
    /// lines give 120 + 4.
    /// </summary>
    private static float Kv(Graphics? g, Graphics mg, CardPalette c, KvBlock b, float y)
    {
        var kf = F(25);
        var vf = F(25);
        // The value column is 580 - 70 = 510 px wide starting at x = 180, so it ends at 690, the
        // right padding edge.
        var vlines = Wrap(mg, b.Value, vf, 580 - 70);
        const float lh = 40;
        if (g is not null)
        {
            using var kb = new SolidBrush(c.Muted);
            using var vb = new SolidBrush(c.Text);
            g.DrawString(b.Label, kf, kb, Pad, y, Tight);
            DrawLines(g, vlines, vf, vb, Pad + 150, y, lh);
        }
        return y + Math.Max(40, vlines.Count * lh) + 4;
    }

    /// <summary>
    /// Two 324×104 tiles with a 12 px gap: 30 + 324 + 12 + 324 = 690, flush with the right padding.
    /// Keys sit 18 px and values 50 px below the tile top, inset 20 px.
    /// </summary>
    private static float Stat2(Graphics? g, Graphics mg, CardPalette c, Stat2Block b, float y)
    {
        const float colW = 324, bh = 104;
        if (g is not null)
        {
            using var bgb = new SolidBrush(c.Soft);
            using (var p1 = RRect(Pad, y, colW, bh, 16)) g.FillPath(bgb, p1);
            using (var p2 = RRect(Pad + colW + 12, y, colW, bh, 16)) g.FillPath(bgb, p2);
            var k1f = F(22);
            using var k1b = new SolidBrush(c.Muted);
            var v1f = F(28, true);
            using var v1b = new SolidBrush(b.V1Acc ? c.Acc : c.Text);
            var k2f = F(22);
            using var k2b = new SolidBrush(c.Muted);
            var v2f = F(28, true);
            using var v2b = new SolidBrush(b.V2Acc ? c.Acc : c.Text);

            g.DrawString(b.K1, k1f, k1b, Pad + 20, y + 18, Tight);
            g.DrawString(b.V1, v1f, v1b, Pad + 20, y + 50, Tight);
            g.DrawString(b.K2, k2f, k2b, Pad + colW + 32, y + 18, Tight);
            g.DrawString(b.V2, v2f, v2b, Pad + colW + 32, y + 50, Tight);
        }
        return y + bh + 10;
    }

    /// <summary>
    /// The number is measured in both passes because its width positions the unit and badge. The
    /// unit sits 4 px above the bottom of the 70 px band, 6 px after the number. The badge pill
    /// follows 14 px later, vertically centered in the band.
    /// </summary>
    private static float Big(Graphics? g, Graphics mg, CardPalette c, BigBlock b, float y)
    {
        const float numH = 70;
        var nf = F(52, true);
        float numW = mg.MeasureString(b.Value, nf, int.MaxValue, Tight).Width;
        if (g is not null)
        {
            using var ab = new SolidBrush(c.Acc);
            g.DrawString(b.Value, nf, ab, Pad, y, Tight);
        }
        float x = Pad + numW;
        if (!string.IsNullOrEmpty(b.Unit))
        {
            var uf = F(24);
            var us = mg.MeasureString(b.Unit, uf, int.MaxValue, Tight);
            if (g is not null)
            {
                using var ub = new SolidBrush(c.Muted);
                g.DrawString(b.Unit, uf, ub, x + 6, y + numH - us.Height - 4, Tight);
            }
            // Advances x past the unit so the badge lands after it; without a unit the badge
            // follows the number directly.
            x += us.Width + 6;
        }
        if (!string.IsNullOrEmpty(b.Badge))
        {
            var bf = F(22, true);
            var pm = PillSize(mg, b.Badge, bf);
            if (g is not null) DrawPill(g, c, b.Badge, x + 14, y + (numH - pm.H) / 2, bf);
        }
        return y + numH + 6;
    }

    /// <summary>
    /// A pill at the left edge with optional muted tail text 12 px after it. The text is centered
    /// on the pill's height, and the block height is the pill height plus 6.
    /// </summary>
    private static float BadgeLine(Graphics? g, Graphics mg, CardPalette c, BadgeLineBlock b, float y)
    {
        var f = F(24, true);
        var pm = PillSize(mg, b.Badge, f);
        if (g is not null)
        {
            DrawPill(g, c, b.Badge, Pad, y, f);
            if (!string.IsNullOrEmpty(b.Tail))
            {
                var ts = mg.MeasureString(b.Tail, F(24), int.MaxValue, Tight);
                var tf = F(24);
                using var tb = new SolidBrush(c.Muted);
                g.DrawString(b.Tail, tf, tb, Pad + pm.W + 12, y + (pm.H - ts.Height) / 2, Tight);
            }
        }
        return y + pm.H + 6;
    }

    /// <summary>
    /// The track spans the full content width. The fill is ContentW × Percent / 100 but at least 14
    /// px, the track height, so a 0% bar still shows as a round dot; 50% gives 330 px.
    /// </summary>
    private static float Progress(Graphics? g, CardPalette c, ProgressBlock b, float y)
    {
        if (g is not null)
        {
            using var trk = RRect(Pad, y, ContentW, 14, 7);
            using var trkb = new SolidBrush(c.Border);
            g.FillPath(trkb, trk);
            float w = Math.Max(14, ContentW * b.Percent / 100f);
            using var fill = RRect(Pad, y, w, 14, 7);
            using var fb = new SolidBrush(c.Acc);
            g.FillPath(fb, fill);
        }
        return y + 14 + 8;
    }

    /// <summary>
    /// The icon is centered on the first 36 px line; text starts 36 px in and is wrapped to 624 px.
    /// The height is lines × 36 + 4.
    /// </summary>
    private static float Note(Graphics? g, Graphics mg, CardPalette c, NoteBlock b, float y)
    {
        var f = F(24);
        var lines = Wrap(mg, b.Text, f, ContentW - 36);
        const float lh = 36;
        if (g is not null)
        {
            CardIcon.Draw(g, b.Icon, new RectangleF(Pad, y + (lh - 26) / 2, 26, 26), c.Acc, c.Dark);
            using var br = new SolidBrush(c.Muted);
            DrawLines(g, lines, f, br, Pad + 36, y, lh);
        }
        return y + lines.Count * lh + 4;
    }

    /// <summary>
    /// A fixed 42 px header (icon and label), then each item as a bulleted paragraph: a 7 px dot
    /// centered on its first line at x = 64.5, and text at x = 86 wrapped to 604 px. Each item adds
    /// lines × 36 + 6.
    /// </summary>
    private static float Usage(Graphics? g, Graphics mg, CardPalette c, UsageBlock b, float y)
    {
        if (g is not null)
        {
            CardIcon.Draw(g, "file", new RectangleF(Pad, y + 2, 26, 26), c.Acc, c.Dark);
            using var lb = new SolidBrush(c.Acc);
            var lf = F(25, true);
            g.DrawString("用法", lf, lb, Pad + 36, y, Tight);
        }
        y += 42;
        foreach (var item in b.Items)
        {
            const float lh = 36;
            var lines = Wrap(mg, item, F(24), ContentW - 56);
            if (g is not null)
            {
                using var db = new SolidBrush(c.Acc);
                g.FillEllipse(db, Pad + 34.5f, y + lh / 2 - 3.5f, 7, 7);
                using var br = new SolidBrush(c.Text);
                DrawLines(g, lines, F(24), br, Pad + 56, y, lh);
            }
            y += lines.Count * lh + 6;
        }
        return y;
    }

    /// <summary>
    /// Lays out left avatar and text, an optional center circle, and an optional right text and
    /// avatar in one fixed 68 px row, returning y + 78. With a center label, each side's name is
    /// limited to 206 px; without one, to 576 px. The same limit is applied to the right side.
    /// </summary>
    private static float Pair(Graphics? g, Graphics mg, CardPalette c, PairBlock b, float y)
    {
        const float rowH = 68, avaSize = 68;
        bool mid = !string.IsNullOrEmpty(b.Center);
        bool right = !string.IsNullOrEmpty(b.RightAva);
        float leftMax = mid ? 320 - 114 : ContentW - avaSize - 16;

        // Ava draws nothing for an empty string, so a missing left avatar leaves a blank 68 px
        // slot and the text still starts 84 px in.
        if (g is not null) Ava(g, mg, c, b.LeftAva, Pad, y);
        Stack(g, mg, c, b.LeftK, b.LeftN, b.Badge, Pad + avaSize + 16, y, rowH, leftMax, false);

        if (mid && g is not null)
        {
            // The 52 px circle is centered on the canvas midline, spanning x = 334 to 386, and its
            // label is centered inside it.
            const float cx = W / 2, circleSize = 52;
            float dx = cx - circleSize / 2, dy = y + (rowH - circleSize) / 2;
            using var lb = new SolidBrush(c.Acc);
            g.FillEllipse(lb, dx, dy, circleSize, circleSize);
            var lf = F(22, true);
            var ls = mg.MeasureString(b.Center, lf, int.MaxValue, Tight);
            using var lfb = new SolidBrush(c.White);
            g.DrawString(b.Center, lf, lfb, dx + (circleSize - ls.Width) / 2, dy + (circleSize - ls.Height) / 2, Tight);
        }

        if (right)
        {
            // The right avatar occupies x = 622 to 690; its text is right-aligned to 606, so 16 px
            // separate them. The x argument of 0 is unused when rightAlign is true, and the right
            // side never shows a badge.
            float rx = W - Pad - avaSize;
            Stack(g, mg, c, b.RightK, b.RightN ?? "", null, 0, y, rowH, leftMax, true, rx - 16);
            if (g is not null) Ava(g, mg, c, b.RightAva, rx, y);
        }
        return y + rowH + 10;
    }

    /// <summary>
    /// If there are pods, draws columns of equal width: (660 - 10 × (n - 1)) / n, so 3 pods are
    /// about 213.3 px each. Each column shows a name at y, an optional hint 30 px lower, and a bar
    /// rising from baseY = y + 150 (84 px for the first place, 44 otherwise). Ranked rows of 56 px
    /// follow, then an optional centered footnote.
    /// </summary>
    private static float Podium(Graphics? g, Graphics mg, CardPalette c, PodiumBlock b, float y)
    {
        if (b.Pods.Count > 0)
        {
            const float gap = 10;
            int colnum = b.Pods.Count;
            float colW = (ContentW - gap * (colnum - 1)) / colnum;
            float baseY = y + 150;
            for (int i = 0; i < colnum; i++)
            {
                var (rank, name, hint, first) = b.Pods[i];
                float px = Pad + i * (colW + gap);
                float pillH = first ? 84 : 44;
                float pillY = baseY - pillH;

                if (g is not null)
                {
                    var nf = F(24, true);
                    string nm = Ellipsis(mg, name, nf, colW);
                    var ns = mg.MeasureString(nm, nf, int.MaxValue, Tight);
                    using var nb = new SolidBrush(c.Text);
                    g.DrawString(nm, nf, nb, px + (colW - ns.Width) / 2, y, Tight);
                    if (hint.Length > 0)
                    {
                        var hf = F(22);
                        var hs = mg.MeasureString(hint, hf, int.MaxValue, Tight);
                        using var hb = new SolidBrush(c.Muted);
                        // Pad is reused here as a 30 px vertical offset below the name, not as
                        // horizontal padding.
                        g.DrawString(hint, hf, hb, px + (colW - hs.Width) / 2, y + Pad, Tight);
                    }
                    // 账本风"胶囊条"：第一名强调色实心，其余柔和填充。
                    using var path = TopRRect(px, pillY, colW, baseY - pillY, 12);
                    using var fb = new SolidBrush(first ? c.Acc : c.AccSoft);
                    g.FillPath(fb, path);
                    string rankText = rank.ToString();
                    var rf = F(30, true);
                    var rs = mg.MeasureString(rankText, rf, int.MaxValue, Tight);
                    using var rb = new SolidBrush(first ? c.White : c.Acc);
                    // The rank text is horizontally centered and sits 8 px below the top of its
                    // bar, white on the solid first-place bar and accent on the soft ones.
                    g.DrawString(rankText, rf, rb, px + (colW - rs.Width) / 2, pillY + 8, Tight);
                }
            }
            // The rows start 14 px below the bars' common base; with no pods, the rows start at
            // the block's y.
            y = baseY + 14;
        }

        foreach (var (rank, ava, name, score) in b.Rows)
        {
            const float rowH = 56;
            if (g is not null)
            {
                string rankText = rank.ToString();
                var rf = F(26, true);
                var rs = mg.MeasureString(rankText, rf, int.MaxValue, Tight);
                using (var rb = new SolidBrush(c.Muted))
                    g.DrawString(rankText, rf, rb, Pad, y + (rowH - rs.Height) / 2, Tight);

                // The avatar circle is 44 px at x = 74, vertically centered in the row. Names
                // start at x = 134 and are cut to 260 px, and the score is right-aligned to 690.
                float ax = Pad + 44, ay = y + (rowH - 44) / 2;
                using var ab = new SolidBrush(c.Soft);
                g.FillEllipse(ab, ax, ay, 44, 44);
                var af = F(20, true);
                var asz = mg.MeasureString(ava, af, int.MaxValue, Tight);
                using (var atb = new SolidBrush(c.Muted))
                    g.DrawString(ava, af, atb, ax + (44 - asz.Width) / 2, ay + (44 - asz.Height) / 2, Tight);

                string nm = Ellipsis(mg, name, F(25), ContentW - 400);
                var ns = mg.MeasureString(nm, F(25), int.MaxValue, Tight);
                using (var nb = new SolidBrush(c.Text))
                    g.DrawString(nm, F(25), nb, Pad + 104, y + (rowH - ns.Height) / 2, Tight);

                var sf = F(25, true);
                var ss = mg.MeasureString(score, sf, int.MaxValue, Tight);
                using var sb = new SolidBrush(c.Text);
                g.DrawString(score, sf, sb, (W - Pad) - ss.Width, y + (rowH - ss.Height) / 2, Tight);
            }
            y += rowH;
        }

        if (!string.IsNullOrEmpty(b.Footnote))
        {
            var ff = F(22);
            var fs = mg.MeasureString(b.Footnote, ff, int.MaxValue, Tight);
            if (g is not null)
            {
                using var nb = new SolidBrush(c.Muted);
                g.DrawString(b.Footnote, ff, nb, Pad + (ContentW - fs.Width) / 2, y + 4, Tight);
            }
            // The footnote adds a fixed 34 px; the trailing 4 px below is added whether or not
            // there is a footnote.
            y += 34;
        }
        return y + 4;
    }

    // 围棋棋盘：坐标、星位、棋子与末手标记。
    private static float Goban(Graphics? g, Graphics mg, CardPalette c, GobanBlock b, float y)
    {
        // The grid is 550 px square inside a 600×600 frame at x = 60, so the frame is centered on
        // the 720 canvas. The grid origin is 14 px of frame plus a 22 px coordinate band in from
        // the frame corner: x = 96, y + 36.
        const float board = 550, margin = 60, coordW = 22;
        // Max(1, ...) avoids dividing by zero for a size of 0; a 19-line board gives cells of
        // about 28.95 px.
        float cell = board / Math.Max(1, b.Size);
        float ox = margin + 14 + coordW, oy = y + 14 + coordW;

        if (g is not null)
        {
            // 木框底
            using var wood = RRect(margin, y, 600, 600, 16);
            using (var wb = new SolidBrush(c.Soft)) g.FillPath(wb, wood);
            // 格子浅涂
            using (var fb = new SolidBrush(Color.FromArgb(c.Dark ? 14 : 10, c.Dark ? Color.White : Color.Black)))
                for (int r = 0; r < b.Size; r++)
                    for (int col = 0; col < b.Size; col++)
                        if ((r + col) % 2 == 0)
                            g.FillRectangle(fb, ox + col * cell, oy + r * cell, cell, cell);
            // 网格（0.8）+ 边框（2）
            using (var fine = new Pen(c.Border, 0.8f))
                for (int i = 1; i < b.Size; i++)
                {
                    // Inner lines are drawn at cell boundaries 1 through Size - 1, and the bold
                    // rectangle supplies the outer edge; stones, stars and labels all sit at cell
                    // centers ((i + 0.5) × cell), not on line crossings.
                    float p = oy + i * cell, q = ox + i * cell;
                    g.DrawLine(fine, q, oy, q, oy + board);
                    g.DrawLine(fine, ox, p, ox + board, p);
                }
            using (var bold = new Pen(c.Border, 2f))
                g.DrawRectangle(bold, ox, oy, board, board);
            // 天元星位
            using var star = new SolidBrush(c.Muted);
            // Star coordinates from Stars are (row, column) and go through the same cell-center
            // formula as stones.
            foreach (var (sr, sc) in Stars(b.Size))
                g.FillEllipse(star, ox + (sc + 0.5f) * cell - 2.2f, oy + (sr + 0.5f) * cell - 2.2f, 4.4f, 4.4f);

            // 坐标（左列数字 1..n，顶行字母 A..），theme muted
            var cf = F(Math.Clamp(cell * 0.52f, 14, 20));
            using (var mb = new SolidBrush(c.Muted))
            {
                for (int i = 0; i < b.Size; i++)
                {
                    // Column letters run upward from 'A' by index with no letters skipped.
                    string ch = ((char)('A' + i)).ToString();
                    var sz = mg.MeasureString(ch, cf, int.MaxValue, Tight);
                    g.DrawString(ch, cf, mb, ox + (i + 0.5f) * cell - sz.Width / 2, y + 14 + (coordW - sz.Height) / 2, Tight);
                }
                for (int r = 0; r < b.Size; r++)
                {
                    string ch = (r + 1).ToString();
                    var sz = mg.MeasureString(ch, cf, int.MaxValue, Tight);
                    g.DrawString(ch, cf, mb, margin + 14 + (coordW - sz.Width) / 2, oy + (r + 0.5f) * cell - sz.Height / 2, Tight);
                }
            }
            // 棋子
            float rad = cell * 0.38f;
            // Stones are (row, column, isBlack) with radius 0.38 cell; white stones get a border
            // outline so they show against a light frame. The highlight is a small disc of 0.55
            // radius just up-left of center.
            foreach (var (r, col, black) in b.Stones)
            {
                float cx = ox + (col + 0.5f) * cell, cy = oy + (r + 0.5f) * cell;
                using (var sb = new SolidBrush(black
                    ? (c.Dark ? Color.FromArgb(86, 96, 112) : Color.FromArgb(43, 48, 56))
                    : Color.White))
                    g.FillEllipse(sb, cx - rad, cy - rad, rad * 2, rad * 2);
                if (!black)
                { using var wp = new Pen(c.Border, 1.2f); g.DrawEllipse(wp, cx - rad, cy - rad, rad * 2, rad * 2); }
                // 高光
                using (var hb = new SolidBrush(black ? Color.FromArgb(c.Dark ? 80 : 60, Color.White) : Color.FromArgb(20, Color.Black)))
                    g.FillEllipse(hb, cx - rad * 0.55f, cy - rad * 0.55f, rad * 0.55f, rad * 0.55f);
                // 末手点
                if (b.LastMove is { } lm && lm.Item1 == r && lm.Item2 == col)
                {
                    // The dot radius is at least 5 px (0.16 × 28.95 ≈ 4.6 on a 19-line board, so
                    // 5). It is offset up and right by 0.3 cell, then clamped to stay at least
                    // radius + 2 inside the grid's right and top edges.
                    float dot = Math.Max(5, cell * 0.16f);
                    float ex = Math.Min(cx + cell * 0.3f, ox + board - dot - 2);
                    float ey = Math.Max(cy - cell * 0.3f, oy + dot + 2);
                    using var db = new SolidBrush(c.Acc); g.FillEllipse(db, ex - dot, ey - dot, dot * 2, dot * 2);
                    using var dp = new Pen(c.Soft, 1.5f); g.DrawEllipse(dp, ex - dot, ey - dot, dot * 2, dot * 2);
                }
            }
        }
        // The height is a fixed 612 regardless of Size, and no drawing work happens in the
        // measuring pass.
        return y + 600 + 12;
    }

    /// <summary>
    /// Returns (row, column) star points for the sizes listed. Any size of 19 or more uses the
    /// 19-line positions, and other sizes below 19 (for example 12 or 17) get no stars.
    /// </summary>
    private static (int r, int c)[] Stars(int size) => size switch
    {
        9  => new[] { (2, 2), (2, 6), (6, 2), (6, 6), (4, 4) },
        10 => new[] { (2, 2), (2, 7), (7, 2), (7, 7), (4, 4) },
        11 => new[] { (2, 2), (2, 8), (8, 2), (8, 8), (5, 5) },
        13 => new[] { (3, 3), (3, 9), (9, 3), (9, 9), (6, 6) },
        15 => new[] { (3, 3), (3, 11), (11, 3), (11, 11), (7, 7) },
        _  => size >= 19 ? new[] { (3, 3), (3, 15), (15, 3), (15, 15), (9, 9) } : Array.Empty<(int, int)>(),
    };

    // ──────── 共用 ────────

    private static void Ava(Graphics g, Graphics mg, CardPalette c, string text, float x, float y)
    {
        // An empty string draws nothing; callers still reserve the 68 px slot.
        if (string.IsNullOrEmpty(text)) return;
        const float size = 68;
        using var b = new SolidBrush(c.AccSoft);
        g.FillEllipse(b, x, y, size, size);
        var f = F(28, true);
        var s = mg.MeasureString(text, f, int.MaxValue, Tight);
        using var tb = new SolidBrush(c.Acc);
        g.DrawString(text, f, tb, x + (size - s.Width) / 2, y + (size - s.Height) / 2, Tight);
    }

    public static string AvaText(string? name)
    {
        string t = name?.TrimStart().TrimStart('@', '！', '!') ?? "";
        return string.IsNullOrEmpty(t)
            ? "友"
            : StringInfo.GetNextTextElement(t, 0);   // emoji-aware 截取首字符
    }

    /// <summary>配对一侧的两行（k / name + 徽章），在 rowH 内垂直居中。
    /// rightAlign=true 时文字右对齐到 rightX。</summary>
    private static void Stack(Graphics? g, Graphics mg, CardPalette c, string k, string name,
        string? badge, float x, float y, float rowH, float maxW, bool rightAlign, float rightX = 0)
    {
        // The name's width budget is maxW minus the badge width and a 10 px gap, so name plus
        // badge together stay within maxW.
        var nameFont = F(25, true);
        var badgeW = 0f; var badgeH = 0f;
        if (!string.IsNullOrEmpty(badge))
        {
            var badgeSize = PillSize(mg, badge, F(20, true));
            badgeW = badgeSize.W;
            badgeH = badgeSize.H;
        }
        name = Ellipsis(mg, name, nameFont, maxW - (badgeW > 0 ? badgeW + 10 : 0));
        var nameSize = mg.MeasureString(name, nameFont, int.MaxValue, Tight);
        float nameW = nameSize.Width + (badgeW > 0 ? badgeW + 10 : 0);
        // When right-aligned, name and badge together end at rightX, so the badge lands on the
        // outer edge.
        float nameX = rightAlign ? rightX - nameW : x;

        float nameY;
        if (!string.IsNullOrEmpty(k))
        {
            var kf = F(21);
            var ks = mg.MeasureString(k, kf, int.MaxValue, Tight);
            // With a key line, the key, a 4 px gap and the name form one block centered in rowH;
            // the name's y is then moved below the key.
            nameY = y + (rowH - ks.Height - 4 - nameSize.Height) / 2;
            if (g is not null)
            {
                using var kb = new SolidBrush(c.Muted);
                var kw = mg.MeasureString(k, kf, int.MaxValue, Tight).Width;
                g.DrawString(k, kf, kb, rightAlign ? rightX - kw : x, nameY, Tight);
            }
            nameY += ks.Height + 4;
        }
        else
        {
            // Without a key, the name alone is centered in rowH. This method returns nothing, so
            // its work in the measuring pass affects no layout.
            nameY = y + (rowH - nameSize.Height) / 2;
        }

        if (g is not null)
        {
            using var nb = new SolidBrush(c.Text);
            g.DrawString(name, nameFont, nb, nameX, nameY, Tight);
            if (badgeW > 0)
            {
                DrawPill(g, c, badge!, nameX + nameSize.Width + 10, nameY + (nameSize.Height - badgeH) / 2, F(20, true));
            }
        }
    }

    private readonly record struct PillMetrics(float W, float H);

    /// <summary>
    /// Pill size is the text plus 18 px padding on each side horizontally and 9 px top and bottom;
    /// DrawPill's text offset must use the same numbers.
    /// </summary>
    private static PillMetrics PillSize(Graphics g, string text, Font f)
    {
        var s = g.MeasureString(text, f, int.MaxValue, Tight);
        return new PillMetrics(s.Width + 36, s.Height + 18);
    }

    private static void DrawPill(Graphics g, CardPalette c, string text, float x, float y, Font f)
    {
        var (w, h) = PillSize(g, text, f);
        // The radius is half the height, so the ends are full semicircles.
        using var path = RRect(x, y, w, h, h / 2);
        using (var b = new SolidBrush(c.AccSoft)) g.FillPath(b, path);
        using var tb = new SolidBrush(c.Acc);
        g.DrawString(text, f, tb, x + 18, y + 9, Tight);
    }

    /// <summary>
    /// Returns the bottom y, but the block methods compute their own heights with the same lineH,
    /// so the two must agree.
    /// </summary>
    private static float DrawLines(Graphics g, IReadOnlyList<string> lines, Font f, Brush br, float x, float y, float lineH)
    {
        for (int i = 0; i < lines.Count; i++)
            g.DrawString(lines[i], f, br, x, y + i * lineH, Tight);
        return y + lines.Count * lineH;
    }

    /// <summary>中英文逐字 Wrap（字符级 + 标点避首行尾）。</summary>
    private static List<string> Wrap(Graphics g, string text, Font font, float maxWidth)
    {
        // Null or empty text gives no lines, which makes the calling block zero height apart from
        // its fixed spacing.
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Empty segments from consecutive newlines become empty lines, so blank lines keep
            // their height.
            if (raw.Length == 0) { lines.Add(""); continue; }
            int start = 0;
            float width = 0;
            int lastSpace = -1;
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                // Widths are summed per character, so kerning between characters is ignored and
                // lines may end slightly short of or past the real rendered width.
                float cw = g.MeasureString(ch.ToString(), font, int.MaxValue, Tight).Width;
                // Breaks only when the running width would exceed maxWidth and the line already
                // has at least one character, so a single overwide character still gets its own
                // line.
                if (width + cw > maxWidth && i > start)
                {
                    // Closing punctuation is kept on the current line even though it overflows, so
                    // it never starts a line.
                    if (IsClosingPunct(ch)) { width += cw; continue; }
                    int cut = i;
                    // Breaks after the last space (word wrap) only if the text after it has no
                    // character at or above U+2E80; otherwise it cuts at the overflowing
                    // character. For example, if the 'r' in "hello world" overflows, the cut falls
                    // after the space, giving "hello" and "world".
                    if (lastSpace > start)
                    {
                        bool hasCjk = false;
                        for (int p = lastSpace + 1; p < i; p++)
                            if (raw[p] >= 0x2E80) { hasCjk = true; break; }
                        if (!hasCjk) cut = lastSpace + 1;
                    }
                    lines.Add(raw[start..cut].TrimEnd());
                    start = cut; lastSpace = -1; width = 0;
                    // Rewinds so the loop's increment restarts at the cut, re-measuring the
                    // carried-over characters on the new line.
                    i = start - 1;
                    continue;
                }
                width += cw;
                if (ch == ' ') lastSpace = i;
            }
            if (start < raw.Length) lines.Add(raw[start..].TrimEnd());
        }
        return lines;
    }

    /// <summary>
    /// Characters that must not start a line; Wrap lets any run of them overflow the current line
    /// instead.
    /// </summary>
    private static bool IsClosingPunct(char ch) => "。！？，、；：）」』】》〉…·％%!,.;:?".Contains(ch);

    private static string Ellipsis(Graphics g, string text, Font f, float maxW)
    {
        // Text that already fits is returned unchanged. Otherwise characters are dropped from the
        // end until the shortened text plus "…" fits, and if nothing fits only "…" remains.
        if (string.IsNullOrEmpty(text)) return text;
        if (g.MeasureString(text, f, int.MaxValue, Tight).Width <= maxW) return text;
        string t = text;
        while (t.Length > 0 && g.MeasureString(t + "…", f, int.MaxValue, Tight).Width > maxW)
            t = t[..^1];
        return t + "…";
    }

    /// <summary>封闭圆角矩形 Path（四角圆角）。</summary>
    private static GraphicsPath RRect(float x, float y, float w, float h, float r)
    {
        var path = new GraphicsPath();
        // The radius is clamped to half the shorter side so opposite arcs never overlap. The
        // progress bar's 14 px height with radius 7 therefore gives a circle at its 14 px minimum
        // width.
        r = Math.Min(r, Math.Min(w, h) / 2);
        // Arcs go clockwise from the top-left corner; GraphicsPath joins consecutive arcs in one
        // figure with straight edges, and CloseFigure adds the final left edge.
        path.AddArc(x, y, r * 2, r * 2, 180, 90);
        path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>上圆角、下平的矩形 Path（Podium 竖块）；r 夹紧到 min(w,h)/2。</summary>
    private static GraphicsPath TopRRect(float x, float y, float w, float h, float r)
    {
        var path = new GraphicsPath();
        r = Math.Min(r, Math.Min(w, h) / 2);
        path.AddArc(x, y, r * 2, r * 2, 180, 90);
        path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        // A straight bottom edge from bottom-right to bottom-left; CloseFigure then draws the left
        // side back up to the first arc.
        path.AddLine(x + w, y + h, x, y + h);
        path.CloseFigure();
        return path;
    }
}
