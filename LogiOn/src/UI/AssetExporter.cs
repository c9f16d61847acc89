using System.Drawing.Imaging;
using LogiOn.Core;

namespace LogiOn.UI;

/// <summary>
/// Writes the drawn art as PNG files for <c>--export-assets</c>: the tray state icons, the
/// trial-expired icon and the brand marks.
/// </summary>
internal static class AssetExporter
{
    private const int IconSize = 256;

    public static void Export(string directory)
    {
        Directory.CreateDirectory(directory);
        var palette = Palette.For(ThemePreference.Light);
        foreach (ActivityState state in Enum.GetValues(typeof(ActivityState)))
        {
            Write(directory, $"tray-{state.ToString().ToLowerInvariant()}.png", IconSize, IconSize,
                (graphics, bounds) => TrayArtwork.DrawState(graphics, bounds, state));
        }
        Write(directory, "tray-trial-expired.png", IconSize, IconSize, TrayArtwork.DrawTrialExpired);
        Write(directory, "logion-wordmark.png", 640, 160,
            (graphics, bounds) => RalraVelArtwork.DrawLogiOn(graphics, bounds, palette.Accent));
        Write(directory, "ralravel-emblem.png", IconSize, IconSize,
            (graphics, bounds) => RalraVelArtwork.Draw(graphics, RalraVelMark.Emblem, bounds, palette.Text));
        Write(directory, "ralravel-wordmark.png", 640, 160,
            (graphics, bounds) => RalraVelArtwork.Draw(graphics, RalraVelMark.Wordmark, bounds, palette.Text));
    }

    private static void Write(string directory, string name, int width, int height, Action<Graphics, RectangleF> draw)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap)) draw(graphics, new RectangleF(0, 0, width, height));
        bitmap.Save(Path.Combine(directory, name), ImageFormat.Png);
    }
}
