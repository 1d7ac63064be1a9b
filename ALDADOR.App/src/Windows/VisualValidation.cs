/*
 * Captures a screen region in physical pixels, shrinks it to 48 × 24 and turns it into grey bytes,
 * which ScreenReading.Matches compares with a stored reference.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ALDADOR.Core;

namespace ALDADOR.App.Windows;

/// <summary>
/// The validation zone as a 48 × 24 grey image (1152 bytes), compared with its reference.
/// </summary>
public static class VisualValidation
{
    /// <summary>
    /// Row-major bytes, one per pixel: 48 × 24 = 1152.
    /// </summary>
    public const int Width = 48, Height = 24;

    public static bool Matches(byte[] current, byte[] reference) => ScreenReading.Matches(current, reference);

    /// <summary>
    /// The screen pixels of the region, in physical pixels.
    /// </summary>
    public static Bitmap Capture(PixelRegion region)
    {
        var screen = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        // Copies from the region's screen origin to the bitmap's top-left; the Graphics is
        // released before the bitmap is returned.
        using (var graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(region.X, region.Y, 0, 0, new Size(region.Width, region.Height));
        return screen;
    }

    public static byte[] CaptureScreen(PixelRegion region)
    {
        using var screen = Capture(region);
        using var small = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(small))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            // Any region size is stretched or shrunk to 48 × 24, so only the coarse picture is
            // compared.
            graphics.DrawImage(screen, new Rectangle(0, 0, Width, Height));
        }
        var grey = new byte[Width * Height];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
            {
                var color = small.GetPixel(x, y);
                // Same integer luma weights as ScreenOcr.Prepare, giving values from 0 to 255.
                grey[y * Width + x] = (byte)((color.R * 299 + color.G * 587 + color.B * 114) / 1000);
            }
        return grey;
    }
}
