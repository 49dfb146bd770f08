/*
 * Builds decorated card images with GDI+. It draws themed backgrounds, avatars, label/value
 * bubbles, titles and footers onto a Graphics, and can save the finished bitmap as a PNG in the
 * temp folder. A typical card is made in this order: CreateBitmap, CreateGraphics, a backdrop
 * (DrawCardBackground, or DrawFrame, which draws a day or night backdrop and returns a
 * FramePalette), then the content helpers fed with that palette, and finally ApplyRoundedCorners
 * and SaveToTemp. Soft shapes go through DrawBlurred, which renders them into a downscaled
 * offscreen bitmap, box-blurs its raw 32-bpp bytes with BlurBitmap and BoxAxis, and stretches the
 * result back into place. One static Random supplies the theme choice for both PickTheme and
 * DrawFrame when no index is given.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net.Http;

namespace MelreRix.Services;

public static class CardImageHelper
{
    /// <summary>
    /// Shared by PickTheme and by DrawFrame whenever the caller passes no style index.
    /// </summary>
    private static readonly Random _random = new Random();

    /// <summary>
    /// Default corner radius used by ApplyRoundedCorners.
    /// </summary>
    public const int CardRadius = 28;

    /// <summary>
    /// Each tuple holds the two background gradient colors, the decorative dot color, the border
    /// color and a text color; the first four match the color parameters of DrawCardBackground.
    /// </summary>
    public static readonly (Color From, Color To, Color Dot, Color Border, Color TimeText)[] Themes = new[]
    {
        (Color.FromArgb(255, 240, 245), Color.FromArgb(255, 250, 252), Color.FromArgb(255, 170, 190), Color.FromArgb(130, 60, 80), Color.FromArgb(200, 100, 130)),
        (Color.FromArgb(245, 235, 250), Color.FromArgb(252, 248, 255), Color.FromArgb(210, 160, 230), Color.FromArgb(100, 55, 120), Color.FromArgb(170, 90, 180)),
        (Color.FromArgb(230, 245, 255), Color.FromArgb(245, 251, 255), Color.FromArgb(150, 210, 250), Color.FromArgb(40, 80, 120), Color.FromArgb(80, 150, 210)),
        (Color.FromArgb(230, 250, 248), Color.FromArgb(245, 255, 253), Color.FromArgb(130, 225, 215), Color.FromArgb(30, 95, 90), Color.FromArgb(70, 175, 165)),
        (Color.FromArgb(255, 245, 235), Color.FromArgb(255, 252, 247), Color.FromArgb(255, 195, 130), Color.FromArgb(130, 75, 30), Color.FromArgb(210, 130, 70)),
        (Color.FromArgb(242, 252, 235), Color.FromArgb(250, 255, 245), Color.FromArgb(185, 225, 145), Color.FromArgb(65, 105, 45), Color.FromArgb(125, 180, 95)),
        (Color.FromArgb(255, 238, 235), Color.FromArgb(255, 249, 247), Color.FromArgb(255, 160, 140), Color.FromArgb(130, 55, 45), Color.FromArgb(210, 95, 75)),
        (Color.FromArgb(255, 235, 245), Color.FromArgb(255, 247, 252), Color.FromArgb(255, 150, 185), Color.FromArgb(120, 50, 75), Color.FromArgb(200, 85, 120))
    };

    public static (Color From, Color To, Color Dot, Color Border, Color TimeText) PickTheme()
    {
        // Random.Next(n) returns 0 to n-1, so the index is always within the eight entries.
        return Themes[_random.Next(Themes.Length)];
    }

    /// <summary>
    /// Chains four quarter arcs of diameter 2×radius, clockwise from the top-left corner; AddArc
    /// joins each arc to the previous one with a straight segment, so the sides need no separate
    /// lines, and CloseFigure adds the left side. For example, rect (0,0,100,50) with radius 10
    /// puts the top-left arc in box (0,0,20,20) and the top-right arc in (80,0,20,20).
    /// </summary>
    public static GraphicsPath CreateRoundedRectPath(Rectangle rect, int radius)
    {
        GraphicsPath path = new GraphicsPath();
        path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Returns a new Bitmap from a local file path or an http(s) URL. It returns null for a null or
    /// empty string and for any failure. A string that is neither a URL nor an existing file falls
    /// through to the HTTP branch, which throws, and the catch turns that into null.
    /// </summary>
    public static async Task<Image?> LoadImageAsync(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && File.Exists(url))
            {
                // The whole file is read into memory first, so the file is not held open while the
                // image is decoded.
                using var fs = new MemoryStream(await File.ReadAllBytesAsync(url));
                using var img = Image.FromStream(fs);
                // GDI+ needs the source stream to stay alive for the Image made from it, so the
                // pixels are copied into a new Bitmap before the stream and the decoded image are
                // disposed on return.
                return new Bitmap(img);
            }

            using (HttpClient http = new HttpClient())
            {
                // Every request sends the same fixed User-Agent and Referer headers.
                // TryAddWithoutValidation adds them without parsing the header values.
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "QQ/8.9.90.13456 (Windows NT 10.0; Win64; x64)");
                http.DefaultRequestHeaders.TryAddWithoutValidation("Referer", "https://qun.qq.com/");
                // GetByteArrayAsync throws on a non-success status code or when the 15-second
                // timeout is hit; both end up in the catch below.
                byte[] bytes = await http.GetByteArrayAsync(url);
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                {
                    return new Bitmap(img);
                }
            }
        }
        catch
        {
            // Also catches undecodable image data thrown by Image.FromStream.
            return null;
        }
    }

    public static void DrawCardBackground(Graphics g, int width, int height,
        Color from, Color to, Color dot, Color border, int borderRadius = 36, int borderWidth = 5)
    {
        // Card area inset by borderWidth on every side; with width 400 and borderWidth 5, it spans
        // x 5 to 394.
        Rectangle cardRect = new Rectangle(borderWidth, borderWidth, width - borderWidth * 2, height - borderWidth * 2);
        // The clip radius is 4 smaller than the border radius so the fill's curved corners stay
        // under the border stroke drawn afterwards.
        using (GraphicsPath clipPath = CreateRoundedRectPath(cardRect, borderRadius - 4))
        {
            g.SetClip(clipPath);

            // The gradient covers the whole bitmap at a 160° angle, but the clip limits the
            // painted area to the rounded card.
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, width, height), from, to, 160f))
            {
                g.FillRectangle(bg, 0, 0, width, height);
            }

            // Alpha 70 of 255 keeps the dots faint over the gradient.
            using (SolidBrush dotBrush = new SolidBrush(Color.FromArgb(70, dot)))
            {
                // Negative and near-edge coordinates push the dots partly outside the card, so the
                // clip cuts them into partial circles at the top-right and bottom-left, with a
                // smaller full dot near the bottom at x 120.
                g.FillEllipse(dotBrush, width - 90, -20, 80, 80);
                g.FillEllipse(dotBrush, -20, height - 90, 70, 70);
                g.FillEllipse(dotBrush, 120, height - 60, 40, 40);
            }

            // The clip is reset before the border is stroked; otherwise the outer half of the pen
            // would be cut away.
            g.ResetClip();
        }

        // The pen is centered on its path, so insetting the path by half the pen width puts the
        // outer edge of the stroke at about the bitmap edge. With borderWidth 5, the rect starts
        // at 2 (integer division) and the stroke spans roughly -0.5 to 4.5.
        using (GraphicsPath borderPath = CreateRoundedRectPath(
            new Rectangle(borderWidth / 2, borderWidth / 2, width - borderWidth, height - borderWidth),
            borderRadius))
        using (Pen pen = new Pen(border, borderWidth))
        {
            g.DrawPath(pen, borderPath);
        }
    }

    public static void DrawGradientAvatar(Graphics g, Image avatarImg, int x, int y, int size,
        Color borderFrom, Color borderTo)
    {
        Rectangle rect = new Rectangle(x, y, size, size);
        // Inner circle is inset 5px, so a 100px avatar gets a 90px picture and a 5px ring.
        Rectangle inner = new Rectangle(x + 5, y + 5, size - 10, size - 10);

        using (LinearGradientBrush gradientBrush = new LinearGradientBrush(rect, borderFrom, borderTo, 45f))
        {
            using (GraphicsPath outerPath = new GraphicsPath())
            {
                // With the path's default alternate fill mode, the inner ellipse in the same path
                // becomes a hole, so only the ring between the two ellipses is filled.
                outerPath.AddEllipse(rect);
                outerPath.AddEllipse(inner);
                g.FillPath(gradientBrush, outerPath);
            }
        }

        if (avatarImg != null)
        {
            using (GraphicsPath clipPath = new GraphicsPath())
            {
                clipPath.AddEllipse(inner);
                // The caller's clip is saved and restored so that clipping to the circle does not
                // leak out of this method.
                Region oldClip = g.Clip;
                g.SetClip(clipPath);
                g.DrawImage(avatarImg, inner);
                g.Clip = oldClip;
            }
        }
        else
        {
            // With no image, a white disc fills the ring's center instead.
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                g.FillEllipse(brush, inner);
            }
        }
    }

    public static void DrawInfoBubble(Graphics g, Rectangle rect, string label, string value,
        Color textColor, Color labelColor, int radius = 14, Color? fillColor = null, Color? borderColor = null)
    {
        using (GraphicsPath path = CreateRoundedRectPath(rect, radius))
        {
            // With no fill color given, the bubble is white at alpha 180.
            using (SolidBrush fill = new SolidBrush(fillColor ?? Color.FromArgb(180, 255, 255, 255)))
            {
                g.FillPath(fill, path);
            }

            if (borderColor.HasValue)
            {
                using (Pen outline = new Pen(borderColor.Value, 1f))
                {
                    g.DrawPath(outline, path);
                }
            }

            using (Font labelFont = new Font("Microsoft YaHei", 9f))
            using (Font valueFont = new Font("Microsoft YaHei", 13f, FontStyle.Bold))
            using (SolidBrush lb = new SolidBrush(labelColor))
            using (SolidBrush vb = new SolidBrush(textColor))
            {
                // Label and value use fixed offsets (12,8) and (12,26) from the bubble's top-left;
                // the rect must be tall enough for a 13pt bold line starting 26px down.
                g.DrawString(label, labelFont, lb, rect.X + 12, rect.Y + 8);
                g.DrawString(value, valueFont, vb, rect.X + 12, rect.Y + 26);
            }
        }
    }

    public static void DrawCenterTitle(Graphics g, int width, int y, string title, Color color)
    {
        using (Font titleFont = new Font("Microsoft YaHei", 22f, FontStyle.Bold))
        using (SolidBrush brush = new SolidBrush(color))
        {
            SizeF size = g.MeasureString(title, titleFont);
            // MeasureString includes GDI+'s default padding, so the centering is based on the
            // padded width.
            g.DrawString(title, titleFont, brush, (width - size.Width) / 2, y);
        }
    }

    public static void DrawFooter(Graphics g, int width, int y, string left, string right, Color color)
    {
        using (Font footerFont = new Font("Microsoft YaHei", 9f))
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(160, color)))
        {
            // Left text starts 24px from the left; right text is measured so that its end sits
            // 24px from the right edge. Both are drawn at alpha 160.
            g.DrawString(left, footerFont, brush, 24, y);
            SizeF rightSize = g.MeasureString(right, footerFont);
            g.DrawString(right, footerFont, brush, width - rightSize.Width - 24, y);
        }
    }

    public static string SaveToTemp(Bitmap bmp, string prefix)
    {
        // The second-resolution timestamp alone could repeat, so a GUID in "N" form (32 hex
        // digits, no hyphens) keeps each name unique.
        string fileName = $"{prefix}_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.png";
        string path = Path.Combine(Path.GetTempPath(), fileName);
        bmp.Save(path, ImageFormat.Png);
        // Returns the full path of the written PNG for the caller to use.
        return path;
    }

    /// <summary>Card bitmap at 96 DPI.</summary>
    public static Bitmap CreateBitmap(int width, int height)
    {
        Bitmap bmp = new Bitmap(width, height);
        // At 96 DPI, point-sized fonts map to pixels as on a standard screen; for example, a 22pt
        // title is about 29px tall.
        bmp.SetResolution(96f, 96f);
        return bmp;
    }

    public static Graphics CreateGraphics(Bitmap bmp)
    {
        Graphics g = Graphics.FromImage(bmp);
        // Anti-aliasing is set for both shapes and text, so every helper that draws on this
        // Graphics gets smooth edges.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        return g;
    }

    /// <summary>
    /// Only the radius-by-radius square at each corner is touched. The fade shows only when the
    /// bitmap has an alpha channel, as the default 32-bpp ARGB Bitmap from CreateBitmap does.
    /// </summary>
    public static void ApplyRoundedCorners(Bitmap bmp, int width, int height, int radius = CardRadius)
    {
        // Fades the alpha of the corner pixels by how far they lie outside
        // a quarter circle of the given radius.
        for (int y = 0; y < radius; y++)
        {
            for (int x = 0; x < radius; x++)
            {
                int dx = radius - x;
                int dy = radius - y;
                double dist = Math.Sqrt((double)dx * dx + (double)dy * dy);
                // Coverage is how much of the pixel lies inside the arc. With radius 28: pixel
                // (0,0) has dist ≈ 39.6, so coverage clamps to 0 and the pixel becomes fully
                // transparent; pixel (27,27) has dist ≈ 1.41, so coverage clamps to 1; a pixel
                // about 28 from the center gets 0.5, so half its alpha.
                float coverage = (float)Math.Clamp(radius - dist + 0.5, 0d, 1d);
                // Pixels fully inside the arc are left untouched.
                if (coverage >= 1f) continue;

                // By symmetry, the same coverage applies to the mirrored pixel in each of the four
                // corners.
                foreach (var (px, py) in new[] { (x, y), (width - 1 - x, y), (x, height - 1 - y), (width - 1 - x, height - 1 - y) })
                {
                    Color c = bmp.GetPixel(px, py);
                    // The existing alpha is multiplied rather than replaced, so pixels that are
                    // already transparent stay transparent.
                    int alpha = (int)(c.A * coverage);
                    bmp.SetPixel(px, py, Color.FromArgb(alpha, c.R, c.G, c.B));
                }
            }
        }
    }

    /// <summary>
    /// Box blur applied along rows and then columns, repeated <paramref name="passes"/> times;
    /// repeated passes approach a Gaussian look.
    ///
    /// Operates directly on LockBits buffers with raw byte access,
    /// skipping GetPixel/SetPixel which are slow on large bitmaps.
    /// </summary>
    public static Bitmap BlurBitmap(Bitmap src, int radius, int passes = 2)
    {
        // Works on a clone so the source bitmap is never changed. A radius of zero or less returns
        // that unblurred copy, which the caller then owns like any other result.
        var bmp = (Bitmap)src.Clone();
        if (radius <= 0) return bmp;

        var layerRect = new Rectangle(0, 0, bmp.Width, bmp.Height);

        // Lock the bitmap in 32-bpp ARGB and copy its bytes out for direct access.
        var bmpData = bmp.LockBits(layerRect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        // Stride is the byte length of one row in the locked buffer; the managed buffer holds
        // stride × height bytes so row offsets match.
        int stride = bmpData.Stride;
        byte[] buf = new byte[stride * bmp.Height];
        System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, buf, 0, buf.Length);

        // Scratch buffer of the same dimensions for the separable two-pass
        // blur. Allocating it once and reusing it across passes avoids
        // per-pass GC churn.
        byte[] tmp = new byte[buf.Length];

        // Unlocked right away because all further work happens on the managed copy.
        bmp.UnlockBits(bmpData);

        int width = bmp.Width, height = bmp.Height;

        // Repeat the two-pass blur. Each additional pass makes the result
        // converge further on a Gaussian without writing any new helper.
        for (int pass = 0; pass < passes; pass++)
        {
            // Horizontal: for each row, slide a window of width 2r+1 and average.
            BoxAxis(buf, tmp, width, height, stride, radius, horizontal: true);
            // Vertical: the same along each column.
            BoxAxis(tmp, buf, width, height, stride, radius, horizontal: false);
        }
        // The clone is no longer needed; its pixels live in buf.
        bmp.Dispose();

        // A new Bitmap of the same size is 32-bpp ARGB by default, so its locked stride matches
        // and buf can be copied back in one block.
        var result = new Bitmap(width, height);
        var resultData = result.LockBits(layerRect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(buf, 0, resultData.Scan0, buf.Length);
        result.UnlockBits(resultData);
        return result;
    }

    // Box-blurs one axis: every output pixel is the average of the 2r+1
    // pixels around it along the line, clamped at the line's ends.
    private static void BoxAxis(byte[] src, byte[] dst, int w, int h, int stride, int r, bool horizontal)
    {
        // For rows, pixels are 4 bytes apart and rows are stride apart; for columns, the two steps
        // swap. Each pixel is stored as the bytes B, G, R, A.
        int lineCount = horizontal ? h : w;
        int lineLen = horizontal ? w : h;
        int pixelStep = horizontal ? 4 : stride;
        int lineStep = horizontal ? stride : 4;

        for (int line = 0; line < lineCount; line++)
        {
            int baseOffset = line * lineStep;
            for (int pos = 0; pos < lineLen; pos++)
            {
                int sumB = 0;
                int sumG = 0;
                int sumR = 0;
                int sumA = 0;
                int count = 0;

                // Always sums exactly 2r+1 samples, because clamping repeats the end pixel instead
                // of shrinking the window. With r = 2 at pos 0, the samples come from positions 0,
                // 0, 0, 1 and 2, so the edge pixel weighs 3/5.
                for (int k = -r; k <= r; k++)
                {
                    int offset = baseOffset + Math.Clamp(pos + k, 0, lineLen - 1) * pixelStep;
                    sumB += src[offset];
                    sumG += src[offset + 1];
                    sumR += src[offset + 2];
                    sumA += src[offset + 3];
                    count++;
                }

                // Results go to a separate buffer so later pixels in the same line still average
                // unblurred source values.
                int outOffset = baseOffset + pos * pixelStep;
                // Integer division truncates, so each channel average rounds down.
                dst[outOffset] = (byte)(sumB / count);
                dst[outOffset + 1] = (byte)(sumG / count);
                dst[outOffset + 2] = (byte)(sumR / count);
                dst[outOffset + 3] = (byte)(sumA / count);
            }
        }
    }

    /// <summary>
    /// Draws a soft blurred shape into <paramref name="g"/> by rendering the shape to an
    /// offscreen layer at reduced resolution, box-blurring it, and drawing it back.
    /// </summary>
    public static void DrawBlurred(Graphics g, Rectangle layerBounds, Action<Graphics> drawShape,
        int blurRadius, Rectangle destRect,
        float alpha = 1f, int downscale = 2)
    {
        // Layer dimensions are at least 1 even for tiny bounds; for example, a 328-wide
        // layerBounds with downscale 2 gives a 164-pixel layer.
        int layerW = Math.Max(1, layerBounds.Width / downscale);
        int layerH = Math.Max(1, layerBounds.Height / downscale);
        using var layer = new Bitmap(layerW, layerH);
        using (var lg = Graphics.FromImage(layer))
        {
            lg.SmoothingMode = SmoothingMode.AntiAlias;
            // The translate is applied to points before the scale (default prepend order), so
            // layerBounds' top-left maps to (0,0) and coordinates are then halved when downscale
            // is 2. drawShape can therefore draw in the caller's full-size coordinates.
            lg.ScaleTransform(1f / downscale, 1f / downscale);
            lg.TranslateTransform(-layerBounds.X, -layerBounds.Y);
            drawShape(lg);
        }

        // The blur radius is scaled down with the layer but kept at least 1: 16 becomes 8, and 2
        // becomes 1.
        var blurred = BlurBitmap(layer, Math.Max(1, blurRadius / downscale), passes: 2);
        try
        {
            using var attrs = new ImageAttributes();
            // A new ColorMatrix is the identity, so setting Matrix33 scales only the alpha channel
            // by the given factor.
            attrs.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
            // The small layer is stretched into destRect, and this upscaling adds further
            // softening on top of the blur.
            g.DrawImage(blurred, destRect, 0, 0, layerW, layerH, GraphicsUnit.Pixel, attrs);
        }
        finally
        {
            // BlurBitmap returns a new bitmap owned here, so it is disposed even if DrawImage
            // throws.
            blurred.Dispose();
        }
    }

    /// <summary>
    /// Measures a string as if letter-spacing were applied, for centering text with custom tracking.
    /// </summary>
    public static SizeF MeasureTrackedText(Graphics g, string text, Font font, int spacing)
    {
        float width = 0;
        float height = 0;
        foreach (char c in text)
        {
            // Each character is measured on its own with the typographic format, so the widths can
            // be added without padding.
            SizeF size = g.MeasureString(c.ToString(), font, PointF.Empty, TightFormat);
            width += size.Width + spacing;
            height = Math.Max(height, size.Height);
        }
        // The trailing gap after the last character is removed. For example, "AB" with widths 10
        // and 12 and spacing 3 gives 10+3+12+3−3 = 25. Empty text gives 0 when spacing is
        // positive.
        return new SizeF(Math.Max(0, width - spacing), height);
    }

    /// <summary>
    /// GenericTypographic drops the extra padding that DrawString and MeasureString normally add;
    /// both tracked-text methods use it so drawing matches measuring.
    /// </summary>
    public static readonly StringFormat TightFormat = StringFormat.GenericTypographic;

    /// <summary>
    /// Draws text character-by-character with a fixed gap after each character
    /// (GDI+ has no real letter-spacing control).
    /// </summary>
    public static void DrawTrackedText(Graphics g, string text, Font font, Brush brush, float x, float y, int spacing)
    {
        foreach (char c in text)
        {
            // Advances by the same measured width plus spacing that MeasureTrackedText sums, so
            // text centered with that measurement lines up when drawn.
            g.DrawString(c.ToString(), font, brush, x, y, TightFormat);
            x += g.MeasureString(c.ToString(), font, PointF.Empty, TightFormat).Width + spacing;
        }
    }

    // ── Glass design tokens ──────────────────────────────────────────

    // Day styles: a three-stop pastel gradient plus the text colors drawn on it.
    public record GlassStyle(Color From, Color Mid, Color To,
        Color BadgeText, Color TimeText, Color TimeSmall, Color MsgText, Color DateText);

    /// <summary>
    /// Four day styles; DrawFrame picks one by index or at random.
    /// </summary>
    public static readonly GlassStyle[] GlassStyles =
    {
        new(Color.FromArgb(251, 194, 212), Color.FromArgb(230, 213, 247), Color.FromArgb(195, 226, 251),
            Color.FromArgb(138, 74, 104), Color.FromArgb(92, 58, 85), Color.FromArgb(138, 95, 130),
            Color.FromArgb(163, 77, 117), Color.FromArgb(125, 107, 134)),
        new(Color.FromArgb(201, 240, 228), Color.FromArgb(214, 233, 251), Color.FromArgb(232, 228, 250),
            Color.FromArgb(62, 110, 99), Color.FromArgb(55, 82, 76), Color.FromArgb(94, 123, 116),
            Color.FromArgb(78, 138, 124), Color.FromArgb(110, 130, 128)),
        new(Color.FromArgb(255, 217, 196), Color.FromArgb(255, 233, 214), Color.FromArgb(246, 231, 255),
            Color.FromArgb(154, 90, 52), Color.FromArgb(110, 70, 48), Color.FromArgb(150, 104, 74),
            Color.FromArgb(199, 116, 64), Color.FromArgb(150, 128, 110)),
        new(Color.FromArgb(195, 226, 251), Color.FromArgb(220, 224, 250), Color.FromArgb(246, 217, 236),
            Color.FromArgb(74, 98, 138), Color.FromArgb(58, 74, 102), Color.FromArgb(100, 118, 148),
            Color.FromArgb(91, 125, 187), Color.FromArgb(124, 134, 160))
    };

    // Night styles: glow colors over a dark base, with text and ring colors.
    public record NightStyle(Color Glow1, Color Glow2,
        Color BadgeText, Color BadgeBorder, Color TimeFrom, Color TimeMid, Color TimeTo,
        Color MsgText, Color DateText, Color Ring);

    /// <summary>
    /// Four night styles, indexed the same way as GlassStyles by DrawFrame.
    /// </summary>
    public static readonly NightStyle[] NightStyles =
    {
        new(Color.FromArgb(168, 85, 247), Color.FromArgb(236, 72, 153),
            Color.FromArgb(233, 213, 255), Color.FromArgb(216, 180, 254),
            Color.FromArgb(240, 171, 252), Color.FromArgb(167, 139, 250), Color.FromArgb(103, 232, 249),
            Color.FromArgb(245, 208, 254), Color.FromArgb(139, 132, 176), Color.FromArgb(196, 181, 253)),
        new(Color.FromArgb(59, 230, 166), Color.FromArgb(56, 189, 248),
            Color.FromArgb(187, 247, 208), Color.FromArgb(110, 231, 183),
            Color.FromArgb(110, 231, 183), Color.FromArgb(56, 189, 248), Color.FromArgb(167, 139, 250),
            Color.FromArgb(187, 247, 208), Color.FromArgb(127, 147, 168), Color.FromArgb(110, 231, 183)),
        new(Color.FromArgb(245, 158, 11), Color.FromArgb(244, 63, 94),
            Color.FromArgb(253, 230, 138), Color.FromArgb(252, 211, 77),
            Color.FromArgb(253, 230, 138), Color.FromArgb(252, 165, 165), Color.FromArgb(251, 113, 133),
            Color.FromArgb(254, 202, 202), Color.FromArgb(154, 139, 133), Color.FromArgb(252, 211, 77)),
        new(Color.FromArgb(96, 165, 250), Color.FromArgb(52, 211, 153),
            Color.FromArgb(191, 219, 254), Color.FromArgb(147, 197, 253),
            Color.FromArgb(147, 197, 253), Color.FromArgb(103, 232, 249), Color.FromArgb(110, 231, 183),
            Color.FromArgb(191, 219, 254), Color.FromArgb(127, 143, 168), Color.FromArgb(147, 197, 253))
    };

    /// <summary>Fill the whole card with a day gradient and two soft white circles.</summary>
    public static void DrawGlassBackground(Graphics g, int width, int height, GlassStyle s)
    {
        // Each circle's layer reaches 24px beyond the circle so the blur can fade out. The layer
        // is also the destination rect, so the circle lands where it was drawn; most of its
        // softness comes from the 2× downscale and stretch back.
        void Circle(Rectangle r, int alpha)
        {
            var layer = new Rectangle(r.X - 24, r.Y - 24, r.Width + 48, r.Height + 48);
            DrawBlurred(g, layer, lg =>
            {
                using var b = new SolidBrush(Color.FromArgb(alpha, Color.White));
                lg.FillEllipse(b, r);
            }, 2, layer);
        }

        using var bg = new LinearGradientBrush(new Rectangle(0, 0, width, height), s.From, s.To, 45f);
        // InterpolationColors replaces the two constructor colors with three stops, placing Mid at
        // 45% of the diagonal.
        bg.InterpolationColors = new ColorBlend
        {
            Colors = new[] { s.From, s.Mid, s.To },
            Positions = new[] { 0f, 0.45f, 1f }
        };
        g.FillRectangle(bg, 0, 0, width, height);
        // Both circles extend past the canvas at the top-right and bottom-left; alphas 89 and 71
        // of 255 are about 35% and 28% white.
        Circle(new Rectangle(width - 190, -110, 280, 280), 89);
        Circle(new Rectangle(-70, height - 130, 220, 220), 71);
    }

    /// <summary>
    /// Frosted glass pane behind the centered text block.
    /// The pane x/y/w/h describe the visible pane rect in `g`.
    /// A blurred tinted shadow, shifted 8px down, is drawn beneath it.
    /// </summary>
    public static Rectangle DrawGlassPane(Graphics g, int x, int y, int w, int h)
    {
        // The shadow layer reaches 48px beyond the pane on every side so the 16px blur is not cut
        // off at the layer edge.
        var shadowRect = new Rectangle(x - 48, y - 48, w + 96, h + 96);

        DrawBlurred(g, shadowRect, lg =>
        {
            using var path = CreateRoundedRectPath(new Rectangle(x, y, w, h), 24);
            using var tinted = new SolidBrush(Color.FromArgb(36, 120, 80, 140));
            lg.FillPath(tinted, path);
        }, blurRadius: 16, destRect: new Rectangle(shadowRect.X, shadowRect.Y + 8, shadowRect.Width, shadowRect.Height));

        var visibleRect = new Rectangle(x, y, w, h);
        using var rect = CreateRoundedRectPath(visibleRect, 24);
        // Alpha 107 white over the gradient gives the frosted look; the 1.5px stroke at alpha 166
        // marks the edge.
        using var fill = new SolidBrush(Color.FromArgb(107, 255, 255, 255));
        g.FillPath(fill, rect);
        using var stroke = new Pen(Color.FromArgb(166, 255, 255, 255), 1.5f);
        g.DrawPath(stroke, rect);
        return visibleRect;
    }

    /// <summary>Dark base with two blurred color glows and a thin ring frame.</summary>
    public static void DrawNightBackground(Graphics g, int width, int height, NightStyle s)
    {
        void Glow(int cx, int cy, int size, Color color, float alpha)
        {
            // The glow is centered on (cx, cy), and its layer has a 48px margin on every side. The
            // blur radius is size/6: 360 gives 60, which becomes 30 at layer scale.
            var r = new Rectangle(cx - size / 2, cy - size / 2, size, size);
            var layer = new Rectangle(r.X - 48, r.Y - 48, r.Width + 96, r.Height + 96);
            DrawBlurred(g, layer, lg =>
            {
                // The int cast truncates: 0.38 × 255 gives alpha 96, and 0.32 × 255 gives 81.
                using var b = new SolidBrush(Color.FromArgb((int)(255f * alpha), color));
                lg.FillEllipse(b, r);
            }, size / 6, layer);
        }
        using (var bg = new SolidBrush(Color.FromArgb(20, 19, 34)))
            g.FillRectangle(bg, 0, 0, width, height);
        // The glows are centered near the top-left and bottom-right corners, so they spill off the
        // canvas.
        Glow(90, 60, 360, s.Glow1, 0.38f);
        Glow(width - 90, height - 50, 320, s.Glow2, 0.32f);
        // An inset of 14 and a size reduced by 28 (2 x 14) leaves an even 14px margin on all
        // four sides.
        using (var path = CreateRoundedRectPath(new Rectangle(14, 14, width - 28, height - 28), 22))
        using (var ring = new Pen(Color.FromArgb(56, s.Ring), 1.5f))
            g.DrawPath(ring, path);
    }

    /// <summary>
    /// Draws a centered pill badge (frosted/tinted) around <paramref name="text"/> at the given
    /// letter-spacing and returns its bounds.
    /// </summary>
    public static Rectangle DrawPillBadge(Graphics g, int centerX, int y, string text,
        Font font, int letterSpacing, Color textColor, Color fillColor, Color borderColor,
        int padX, int padY)
    {
        // The badge width comes from the tracked-text measurement, so the pill matches what
        // DrawTrackedText draws. The height uses the font's line height.
        float textWidth = MeasureTrackedText(g, text, font, letterSpacing).Width;
        float textHeight = font.GetHeight(g);
        int width = (int)Math.Ceiling(textWidth) + padX * 2;
        int height = (int)Math.Ceiling(textHeight) + padY * 2;
        // Centers the badge on centerX. For example, textWidth 60.4 and padX 10 give width 61+20 =
        // 81 and left edge centerX−31−10 = centerX−41.
        var rect = new Rectangle(centerX - (int)Math.Ceiling(textWidth / 2f) - padX, y, width, height);
        // A radius of half the height makes the ends semicircular; it never drops below 2.
        using (var path = CreateRoundedRectPath(rect, Math.Max(2, rect.Height / 2)))
        {
            using (var fill = new SolidBrush(fillColor))
                g.FillPath(fill, path);
            using (var border = new Pen(borderColor, 1f))
                g.DrawPath(border, path);
            using (var brush = new SolidBrush(textColor))
                DrawTrackedText(g, text, font, brush, rect.X + padX, rect.Y + padY, letterSpacing);
        }
        return rect;
    }

    // ── Frame cards ──────────────────────────────────────────────────
    public sealed record FramePalette(bool Dark, Color Title, Color TitleAccent, Color Label, Color Value,
        Color Footer, Color BubbleFill, Color BubbleBorder, Color AccentFill, Color AccentBorder,
        Color AvatarRingFrom, Color AvatarRingTo, Color NumberBadge, Color OnNumberBadge,
        Color GradientFrom, Color GradientMid, Color GradientTo);

    /// <summary>
    /// Renders the day (pastel gradient, optionally with the glass pane) or night (dark base
    /// with glows) backdrop and returns a palette keyed to that theme.
    ///
    /// <paramref name="styleIndex"/> picks which of the <see cref="GlassStyles"/> / <see cref="NightStyles"/>
    /// to render; when null a random one is chosen.
    /// </summary>
    public static FramePalette DrawFrame(Graphics g, int width, int height, bool dark,
        int? styleIndex = null, bool drawPane = true)
    {
        // styleIndex is used directly as an array index, so it must be 0 to 3, since each style
        // array has four entries.
        if (dark)
        {
            NightStyle s = NightStyles[styleIndex ?? _random.Next(NightStyles.Length)];
            DrawNightBackground(g, width, height, s);
            // Night mapping: message text serves as both title and value, date text as label and
            // footer, and the glows drive accents and the avatar ring. OnNumberBadge repeats the
            // dark base color of DrawNightBackground.
            return new FramePalette(
                true,
                Title: s.MsgText,
                TitleAccent: s.Glow2,
                Label: s.DateText,
                Value: s.MsgText,
                Footer: s.DateText,
                BubbleFill: Color.FromArgb(20, 255, 255, 255),
                BubbleBorder: Color.FromArgb(64, s.Ring),
                AccentFill: Color.FromArgb(40, s.Glow1),
                AccentBorder: Color.FromArgb(110, s.Glow1),
                AvatarRingFrom: s.Glow1,
                AvatarRingTo: s.Glow2,
                NumberBadge: s.Glow1,
                OnNumberBadge: Color.FromArgb(20, 19, 34),
                GradientFrom: s.TimeFrom,
                GradientMid: s.TimeMid,
                GradientTo: s.TimeTo);
        }
        else
        {
            GlassStyle s = GlassStyles[styleIndex ?? _random.Next(GlassStyles.Length)];

            DrawGlassBackground(g, width, height, s);
            // The pane is inset 24px from the left and right and 16px from the top, and its bottom
            // edge sits 36px above the card's bottom.
            if (drawPane)
                DrawGlassPane(g, 24, 16, width - 48, height - 52);

            // Day mapping: badge text drives the title, number badge and label (label at alpha
            // 185). The title accent is a fixed color that does not change with the style.
            return new FramePalette(
                false,
                Title: s.BadgeText,
                TitleAccent: Color.FromArgb(196, 108, 38),
                Label: Color.FromArgb(185, s.BadgeText),
                Value: s.TimeText,
                Footer: s.DateText,
                BubbleFill: Color.FromArgb(96, 255, 255, 255),
                BubbleBorder: Color.FromArgb(150, 255, 255, 255),
                AccentFill: Color.FromArgb(120, s.From),
                AccentBorder: Color.FromArgb(110, s.BadgeText),
                AvatarRingFrom: s.BadgeText,
                AvatarRingTo: s.MsgText,
                NumberBadge: s.BadgeText,
                OnNumberBadge: Color.White,
                GradientFrom: s.From,
                GradientMid: s.Mid,
                GradientTo: s.To);
        }
    }

    /// <summary>Draws a centered title; in the night theme it uses the gradient brush unless a color override is given.</summary>
    public static void DrawFrameTitle(Graphics g, int width, int y, string title, FramePalette pal, Color? colorOverride = null)
    {
        using var font = new Font("Microsoft YaHei", 22f, FontStyle.Bold);
        SizeF size = g.MeasureString(title, font);
        var rect = new RectangleF((width - size.Width) / 2f, y, size.Width, size.Height);
        // A solid brush is used in the day theme or whenever an override is given; only the night
        // theme without an override gets the gradient.
        if (!pal.Dark || colorOverride != null)
        {
            using SolidBrush b = new SolidBrush(colorOverride ?? pal.Title);
            g.DrawString(title, font, b, rect.X, y);
        }
        else
        {
            // A horizontal (0°) gradient spans just the measured text box, so its three stops
            // stretch across the title itself, with the middle color at 55%.
            using var gradient = new LinearGradientBrush(rect,
                pal.GradientFrom, pal.GradientTo, 0f);
            gradient.InterpolationColors = new ColorBlend
            {
                Colors = new[] { pal.GradientFrom, pal.GradientMid, pal.GradientTo },
                Positions = new[] { 0f, 0.55f, 1f }
            };
            g.DrawString(title, font, gradient, rect.X, y);
        }
    }

    /// <summary>Rounded label/value bubble with accent outline for the two info rows.</summary>
    public static void DrawFrameBubble(Graphics g, Rectangle rect, string label, string value,
        FramePalette pal, bool accent = false, Color? valueColor = null)
    {
        // Uses the same 14px corners and the same label/value offsets as DrawInfoBubble. An accent
        // bubble swaps in the accent fill and border.
        using (var path = CreateRoundedRectPath(rect, 14))
        {
            using (var fill = new SolidBrush(accent ? pal.AccentFill : pal.BubbleFill))
                g.FillPath(fill, path);
            using (var outline = new Pen(accent ? pal.AccentBorder : pal.BubbleBorder, 1f))
                g.DrawPath(outline, path);
        }
        using var labelFont = new Font("Microsoft YaHei", 9f);
        using var valueFont = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
        using var lb = new SolidBrush(pal.Label);
        // An explicit valueColor wins; otherwise accent bubbles use TitleAccent and normal bubbles
        // use Value.
        using var vb = new SolidBrush(valueColor ?? (accent ? pal.TitleAccent : pal.Value));
        g.DrawString(label, labelFont, lb, rect.X + 12, rect.Y + 8);
        g.DrawString(value, valueFont, vb, rect.X + 12, rect.Y + 26);
    }

    /// <summary>Footer line-left / line-right, shifted up 14px in the night theme.</summary>
    public static void DrawFrameFooter(Graphics g, int width, int y, string left, string right, FramePalette pal)
    {
        if (pal.Dark) y -= 14;
        using var font = new Font("Microsoft YaHei", 9f);
        // Footer text is drawn at alpha 170 of the palette's footer color.
        using var brush = new SolidBrush(Color.FromArgb(170, pal.Footer));
        g.DrawString(left, font, brush, 24, y);
        SizeF rightSize = g.MeasureString(right, font);
        g.DrawString(right, font, brush, width - rightSize.Width - 24, y);
    }

    /// <summary>Avatar with a gradient ring in the palette's ring colors.</summary>
    public static void DrawFrameAvatar(Graphics g, Image? avatarImg, int x, int y, int size, FramePalette pal)
    {
        // A null image is handled by DrawGradientAvatar, which then fills the center with a white
        // disc.
        DrawGradientAvatar(g, avatarImg, x, y, size, pal.AvatarRingFrom, pal.AvatarRingTo);
    }

    /// <summary>True when the user has an actual nick (display name differs from the raw user id).</summary>
    public static bool HasRealNick(string displayName, string userId)
    {
        // The comparison is ordinal and case-sensitive; a null, empty or whitespace-only name
        // never counts as a nick.
        return !string.IsNullOrWhiteSpace(displayName) && !string.Equals(displayName, userId, StringComparison.Ordinal);
    }

    /// <summary>Short, human-readable id (QQ number / long id) shown under the nick in card cells.</summary>
    public static string BuildShortId(string userId)
    {
        // Any value that parses as a long gets the numeric prefix in full. Other values of up to
        // 15 characters are shown whole. Longer ones keep their first 6 and last 4 characters
        // around an ellipsis; a 20-character id becomes "ID " followed by 11 characters.
        if (string.IsNullOrWhiteSpace(userId)) return "";
        if (long.TryParse(userId, out _)) return "QQ " + userId;
        if (userId.Length <= 15) return "ID " + userId;
        return "ID " + userId.Substring(0, 6) + "…" + userId.Substring(userId.Length - 4);
    }
}
