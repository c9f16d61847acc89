using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using LogiOn.Core;

namespace LogiOn.UI;

/// <summary>
/// Notify-icon art: a rounded tile with a power symbol. Off and Paused are neutral grey; Active,
/// Searching and Error take the light palette's state colours.
/// </summary>
internal static class TrayArtwork
{
    private static readonly Color NeutralTile = Color.FromArgb(60, 60, 60);
    private static readonly Color Symbol = Color.FromArgb(240, 240, 240);
    private static readonly int[] IconSizes = [16, 20, 24, 32, 48];

    public static Icon CreateForState(ActivityState state) => CreateIcon((graphics, bounds) => DrawState(graphics, bounds, state));

    /// <summary>The neutral tile with an error-coloured badge in the lower right.</summary>
    public static Icon CreateTrialExpired() => CreateIcon(DrawTrialExpired);

    public static void DrawState(Graphics graphics, RectangleF bounds, ActivityState state)
    {
        var smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Color tile = state is ActivityState.Off or ActivityState.Paused
            ? NeutralTile
            : Palette.For(ThemePreference.Light).StateColor(state);
        float side = Math.Min(bounds.Width, bounds.Height);
        var square = new RectangleF(bounds.Left + (bounds.Width - side) / 2, bounds.Top + (bounds.Height - side) / 2, side, side);
        using (var path = Design.RoundPath(square, side * 0.22f))
        using (var brush = new SolidBrush(tile))
        {
            graphics.FillPath(brush, path);
        }
        var symbol = RectangleF.Inflate(square, -side * 0.2f, -side * 0.2f);
        RalraVelArtwork.DrawPowerSymbol(graphics, symbol, Symbol, Math.Max(1.6f, side / 9f));
        graphics.SmoothingMode = smoothing;
    }

    internal static void DrawTrialExpired(Graphics graphics, RectangleF bounds)
    {
        DrawState(graphics, bounds, ActivityState.Off);
        float side = Math.Min(bounds.Width, bounds.Height);
        float badge = side * 0.5f;
        var dot = new RectangleF(bounds.Right - badge, bounds.Bottom - badge, badge, badge);
        var smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var rim = new SolidBrush(Symbol)) graphics.FillEllipse(rim, dot);
        using (var fill = new SolidBrush(Palette.For(ThemePreference.Light).Error))
            graphics.FillEllipse(fill, RectangleF.Inflate(dot, -Math.Max(1f, side / 16f), -Math.Max(1f, side / 16f)));
        graphics.SmoothingMode = smoothing;
    }

    /// <summary>
    /// Builds a multi-size icon in memory: each size is drawn at its own pixel grid and stored as
    /// a 32-bit bitmap entry of the .ico format.
    /// </summary>
    private static Icon CreateIcon(Action<Graphics, RectangleF> draw)
    {
        var images = IconSizes.Select(size =>
        {
            using var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap)) draw(graphics, new RectangleF(0, 0, size, size));
            return (Size: size, Data: IconEntry(bitmap));
        }).ToArray();
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)images.Length);
            int offset = 6 + 16 * images.Length;
            foreach (var (size, data) in images)
            {
                writer.Write((byte)size);
                writer.Write((byte)size);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(data.Length);
                writer.Write(offset);
                offset += data.Length;
            }
            foreach (var (_, data) in images) writer.Write(data);
        }
        stream.Position = 0;
        return new Icon(stream);
    }

    /// <summary>
    /// One .ico image as a device-independent bitmap: header, bottom-up BGRA rows, then an
    /// all-zero AND mask (the alpha channel already carries transparency).
    /// </summary>
    private static byte[] IconEntry(Bitmap bitmap)
    {
        int size = bitmap.Width;
        int maskStride = (size + 31) / 32 * 4;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(40);
        writer.Write(size);
        writer.Write(size * 2);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(size * size * 4 + maskStride * size);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        for (int y = size - 1; y >= 0; y--)
        {
            for (int x = 0; x < size; x++)
            {
                Color pixel = bitmap.GetPixel(x, y);
                writer.Write(pixel.B);
                writer.Write(pixel.G);
                writer.Write(pixel.R);
                writer.Write(pixel.A);
            }
        }
        writer.Write(new byte[maskStride * size]);
        writer.Flush();
        return stream.ToArray();
    }
}
