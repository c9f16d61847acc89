using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace LogiOn.UI;

/// <summary>
/// Brand art drawn from shapes and text: the LogiOn wordmark and the publisher's emblem and
/// wordmark. Everything is fitted into the given bounds in a single colour.
/// </summary>
internal static class RalraVelArtwork
{
    private const string ProductName = "LogiOn";
    private const string PublisherName = "RalraVel";

    /// <summary>A power ring followed by the product name, left-aligned and vertically centred.</summary>
    public static void DrawLogiOn(Graphics graphics, RectangleF bounds, Color color)
    {
        using var quality = new Quality(graphics);
        float ring = Math.Min(bounds.Height * 0.72f, bounds.Width * 0.25f);
        var ringBounds = new RectangleF(bounds.Left, bounds.Top + (bounds.Height - ring) / 2, ring, ring);
        DrawPowerSymbol(graphics, ringBounds, color, Math.Max(1.2f, ring / 7f));
        float gap = ring * 0.3f;
        DrawFitted(graphics, ProductName, FontStyle.Bold,
            RectangleF.FromLTRB(ringBounds.Right + gap, bounds.Top, bounds.Right, bounds.Bottom), color);
    }

    public static void Draw(Graphics graphics, RalraVelMark mark, RectangleF bounds, Color color)
    {
        using var quality = new Quality(graphics);
        if (mark == RalraVelMark.Emblem)
        {
            DrawEmblem(graphics, bounds, color);
            return;
        }
        // The wordmark is the emblem at text height followed by the name.
        float size = Math.Min(bounds.Height, bounds.Width * 0.25f);
        var emblem = new RectangleF(bounds.Left, bounds.Top + (bounds.Height - size) / 2, size, size);
        DrawEmblem(graphics, emblem, color);
        DrawFitted(graphics, PublisherName, FontStyle.Bold,
            RectangleF.FromLTRB(emblem.Right + size * 0.25f, bounds.Top, bounds.Right, bounds.Bottom), color);
    }

    /// <summary>Two interlocking rounded squares, the second one offset down and right.</summary>
    private static void DrawEmblem(Graphics graphics, RectangleF bounds, Color color)
    {
        float side = Math.Min(bounds.Width, bounds.Height);
        var square = new RectangleF(bounds.Left + (bounds.Width - side) / 2, bounds.Top + (bounds.Height - side) / 2, side, side);
        float stroke = Math.Max(1f, side / 9f);
        float inner = side * 0.62f;
        using var pen = new Pen(color, stroke);
        using var first = Design.RoundPath(new RectangleF(square.Left + stroke / 2, square.Top + stroke / 2, inner, inner), inner / 4);
        using var second = Design.RoundPath(
            new RectangleF(square.Right - inner - stroke / 2, square.Bottom - inner - stroke / 2, inner, inner), inner / 4);
        graphics.DrawPath(pen, first);
        graphics.DrawPath(pen, second);
    }

    /// <summary>An open ring with a vertical bar through its gap.</summary>
    internal static void DrawPowerSymbol(Graphics graphics, RectangleF bounds, Color color, float stroke)
    {
        using var pen = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var ring = RectangleF.Inflate(bounds, -stroke / 2 - bounds.Width * 0.08f, -stroke / 2 - bounds.Height * 0.08f);
        graphics.DrawArc(pen, ring, -60, 300);
        float centre = ring.Left + ring.Width / 2;
        graphics.DrawLine(pen, centre, bounds.Top + stroke / 2, centre, ring.Top + ring.Height * 0.45f);
    }

    /// <summary>Draws the text in the largest size that fits the bounds.</summary>
    private static void DrawFitted(Graphics graphics, string text, FontStyle style, RectangleF bounds, Color color)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        float size = bounds.Height * 0.7f;
        using (var probe = new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel))
        {
            var measured = graphics.MeasureString(text, probe, PointF.Empty, format);
            if (measured.Width > bounds.Width) size *= bounds.Width / measured.Width;
        }
        using var font = new Font(FontFamily.GenericSansSerif, Math.Max(1f, size), style, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        graphics.DrawString(text, font, brush, bounds, format);
    }

    /// <summary>Turns on anti-aliasing for the drawing and restores the previous modes.</summary>
    private readonly struct Quality : IDisposable
    {
        private readonly Graphics _graphics;
        private readonly SmoothingMode _smoothing;
        private readonly TextRenderingHint _text;

        public Quality(Graphics graphics)
        {
            _graphics = graphics;
            _smoothing = graphics.SmoothingMode;
            _text = graphics.TextRenderingHint;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        public void Dispose()
        {
            _graphics.SmoothingMode = _smoothing;
            _graphics.TextRenderingHint = _text;
        }
    }
}
