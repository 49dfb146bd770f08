using System.Drawing;
using System.Drawing.Drawing2D;
using Graphics = System.Drawing.Graphics;

namespace MelreRix.Services;

/// <summary>
/// 卡片小图标：按名字用简单的 GDI+ 线条与形状画在给定方框内（强调色线框风格）。
/// </summary>
public static class CardIcon
{
    /// <summary>在 r 内画名为 icon 的图标；未知名字或空名字画 info 图标。</summary>
    public static void Draw(Graphics g, string? icon, RectangleF r, Color acc, bool dark)
    {
        // The white goban stone takes the card background colour (CardPalette.CardBg), so it reads as a hole.
        var hole = dark ? Color.FromArgb(0x24, 0x28, 0x30) : Color.White;
        using var pen = new Pen(acc, Math.Max(1.5f, r.Width * 0.09f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using var fill = new SolidBrush(acc);
        using var holeBrush = new SolidBrush(hole);

        // Shapes are laid out on a 0..1 grid scaled into r.
        PointF P(float x, float y) => new(r.X + x * r.Width, r.Y + y * r.Height);
        RectangleF R(float x, float y, float w, float h) => new(r.X + x * r.Width, r.Y + y * r.Height, w * r.Width, h * r.Height);
        void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, P(x1, y1), P(x2, y2));
        void Box(float x, float y, float w, float h) => g.DrawRectangle(pen, r.X + x * r.Width, r.Y + y * r.Height, w * r.Width, h * r.Height);

        switch (icon)
        {
            case "grid": // 四宫格
                foreach (var (x, y) in new[] { (0.08f, 0.08f), (0.56f, 0.08f), (0.08f, 0.56f), (0.56f, 0.56f) })
                    g.FillRectangle(fill, R(x, y, 0.36f, 0.36f));
                break;
            case "fun": // 笑脸
                g.DrawEllipse(pen, R(0.08f, 0.08f, 0.84f, 0.84f));
                g.FillEllipse(fill, R(0.32f, 0.32f, 0.1f, 0.1f));
                g.FillEllipse(fill, R(0.58f, 0.32f, 0.1f, 0.1f));
                g.DrawArc(pen, R(0.3f, 0.36f, 0.4f, 0.34f), 20, 140);
                break;
            case "tool": // 工具箱
                Box(0.08f, 0.34f, 0.84f, 0.54f);
                g.DrawLines(pen, new[] { P(0.34f, 0.34f), P(0.34f, 0.14f), P(0.66f, 0.14f), P(0.66f, 0.34f) });
                Line(0.08f, 0.58f, 0.92f, 0.58f);
                break;
            case "ai": // 芯片：方框、内核、四边引脚
                Box(0.22f, 0.22f, 0.56f, 0.56f);
                g.FillRectangle(fill, R(0.4f, 0.4f, 0.2f, 0.2f));
                foreach (var t in new[] { 0.36f, 0.64f })
                {
                    Line(t, 0.04f, t, 0.22f);
                    Line(t, 0.78f, t, 0.96f);
                    Line(0.04f, t, 0.22f, t);
                    Line(0.78f, t, 0.96f, t);
                }
                break;
            case "adm": // 盾牌
                using (var path = new GraphicsPath())
                {
                    path.AddLines(new[] { P(0.5f, 0.06f), P(0.88f, 0.2f), P(0.84f, 0.56f), P(0.5f, 0.94f), P(0.16f, 0.56f), P(0.12f, 0.2f) });
                    path.CloseFigure();
                    g.DrawPath(pen, path);
                }
                Line(0.34f, 0.5f, 0.46f, 0.62f);
                Line(0.46f, 0.62f, 0.68f, 0.38f);
                break;
            case "trophy": // 奖杯：杯身、两耳、杯脚、底座
                using (var path = new GraphicsPath())
                {
                    path.AddLine(P(0.24f, 0.1f), P(0.76f, 0.1f));
                    path.AddArc(R(0.24f, -0.2f, 0.52f, 0.8f), 0, 180);
                    path.CloseFigure();
                    g.DrawPath(pen, path);
                }
                g.DrawArc(pen, R(0.06f, 0.14f, 0.22f, 0.22f), 90, 180);
                g.DrawArc(pen, R(0.72f, 0.14f, 0.22f, 0.22f), 270, 180);
                Line(0.5f, 0.64f, 0.5f, 0.8f);
                Line(0.28f, 0.9f, 0.72f, 0.9f);
                break;
            case "bell": // 铃铛
                g.DrawArc(pen, R(0.22f, 0.1f, 0.56f, 0.6f), 180, 180);
                Line(0.22f, 0.4f, 0.2f, 0.72f);
                Line(0.78f, 0.4f, 0.8f, 0.72f);
                Line(0.1f, 0.74f, 0.9f, 0.74f);
                g.FillEllipse(fill, R(0.41f, 0.8f, 0.18f, 0.16f));
                Line(0.5f, 0.04f, 0.5f, 0.1f);
                break;
            case "cal": // 日历：框、顶条、两个挂环、日期点
                Box(0.08f, 0.16f, 0.84f, 0.76f);
                g.FillRectangle(fill, R(0.08f, 0.16f, 0.84f, 0.2f));
                Line(0.3f, 0.06f, 0.3f, 0.24f);
                Line(0.7f, 0.06f, 0.7f, 0.24f);
                foreach (var x in new[] { 0.24f, 0.44f, 0.64f })
                    g.FillRectangle(fill, R(x, 0.5f, 0.12f, 0.12f));
                break;
            case "sword": // 剑：斜刃、护手、剑柄
                Line(0.9f, 0.1f, 0.36f, 0.64f);
                Line(0.22f, 0.5f, 0.5f, 0.78f);
                Line(0.36f, 0.64f, 0.12f, 0.88f);
                break;
            case "wallet": // 钱包：外框、扣袋、扣点
                Box(0.06f, 0.2f, 0.88f, 0.66f);
                Box(0.58f, 0.42f, 0.36f, 0.24f);
                g.FillEllipse(fill, R(0.68f, 0.49f, 0.1f, 0.1f));
                break;
            case "users": // 两个人像：后一个小、前一个大
                g.DrawEllipse(pen, R(0.54f, 0.12f, 0.26f, 0.26f));
                g.DrawArc(pen, R(0.46f, 0.46f, 0.46f, 0.5f), 200, 140);
                g.DrawEllipse(pen, R(0.16f, 0.2f, 0.32f, 0.32f));
                g.DrawArc(pen, R(0.04f, 0.6f, 0.56f, 0.6f), 180, 180);
                break;
            case "goban": // 棋盘：井字线加一黑一白两子
                Box(0.08f, 0.08f, 0.84f, 0.84f);
                Line(0.36f, 0.08f, 0.36f, 0.92f);
                Line(0.64f, 0.08f, 0.64f, 0.92f);
                Line(0.08f, 0.36f, 0.92f, 0.36f);
                Line(0.08f, 0.64f, 0.92f, 0.64f);
                g.FillEllipse(fill, R(0.24f, 0.24f, 0.24f, 0.24f));
                g.FillEllipse(holeBrush, R(0.52f, 0.52f, 0.24f, 0.24f));
                g.DrawEllipse(pen, R(0.52f, 0.52f, 0.24f, 0.24f));
                break;
            case "file": // 文档：折角纸、三行字
                g.DrawLines(pen, new[] { P(0.62f, 0.06f), P(0.18f, 0.06f), P(0.18f, 0.94f), P(0.82f, 0.94f), P(0.82f, 0.26f), P(0.62f, 0.06f), P(0.62f, 0.26f), P(0.82f, 0.26f) });
                Line(0.32f, 0.46f, 0.68f, 0.46f);
                Line(0.32f, 0.62f, 0.68f, 0.62f);
                Line(0.32f, 0.78f, 0.56f, 0.78f);
                break;
            default: // info：圆圈里一个 i
                g.DrawEllipse(pen, R(0.08f, 0.08f, 0.84f, 0.84f));
                g.FillEllipse(fill, R(0.44f, 0.24f, 0.12f, 0.12f));
                Line(0.5f, 0.46f, 0.5f, 0.74f);
                break;
        }
    }
}
