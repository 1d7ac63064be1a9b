/*
 * Reads an amount from a PNG by running Windows OCR on three versions of it: the original enlarged
 * three times, a black-and-white version at three times, and that version reduced to twice the
 * original size. ScreenReading.Vote turns the three texts into text, cents and confidence. The
 * last flag is set when text was read but gave no amount. One Recognize call at a time uses the
 * shared engine, and each WinRT call is waited for on the calling thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ALDADOR.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ALDADOR.App.Windows;

/// <summary>
/// Reads the amount from a PNG of the OCR region with Windows.Media.Ocr. The image is read as it
/// is and in two prepared variants; ScreenReading.Vote turns the three texts into the amount and
/// its confidence.
/// </summary>
public sealed class ScreenOcr : IDisposable
{
    /// <summary>
    /// German is tried first, then the user's profile languages; with neither installed,
    /// constructing the class throws.
    /// </summary>
    private readonly OcrEngine engine = OcrEngine.TryCreateFromLanguage(new Language("de-DE")) ?? OcrEngine.TryCreateFromUserProfileLanguages()
        ?? throw new InvalidOperationException("Keine Windows-OCR-Sprache installiert.");
    private readonly SemaphoreSlim busy = new(1, 1);

    public OcrReading Recognize(byte[] png, long maximumCents)
    {
        busy.Wait();
        try
        {
            using var input = new MemoryStream(png);
            using var original = new Bitmap(input);
            // Example: a 40 × 20 region gives scaled and prepared at 120 × 60 and smaller at 80 ×
            // 40, unless the engine's size limit cuts them down.
            using var scaled = Scale(original, 3);
            using var prepared = Prepare(original);
            using var smaller = Scale(prepared, 2 / 3f);
            // Vote takes its text from the first reading with content, so the enlarged original's
            // text comes first when it read anything.
            var (text, cents, confidence) = ScreenReading.Vote([Read(scaled), Read(prepared), Read(smaller)], maximumCents);
            return new OcrReading(text, confidence, cents, DateTimeOffset.UtcNow, cents is null && text.Length > 0);
        }
        finally { busy.Release(); }
    }

    private string Read(Bitmap bitmap)
    {
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        png.Position = 0;
        // Saving leaves the stream at its end; without resetting Position to 0 the decoder would
        // find nothing to read.
        var decoder = BitmapDecoder.CreateAsync(png.AsRandomAccessStream()).AsTask().GetAwaiter().GetResult();
        using var software = decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();
        var result = engine.RecognizeAsync(software).AsTask().GetAwaiter().GetResult();
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }

    /// <summary>
    /// Scaled within the engine's largest image size.
    /// </summary>
    private static Bitmap Scale(Bitmap source, float factor)
    {
        // The factor is capped so the longer side stays within OcrEngine.MaxImageDimension;
        // Math.Max(1, …) keeps one pixel when truncation gives 0, as for a 1-pixel side times 2/3.
        factor = Math.Min(factor, (float)OcrEngine.MaxImageDimension / Math.Max(source.Width, source.Height));
        var result = new Bitmap(Math.Max(1, (int)(source.Width * factor)), Math.Max(1, (int)(source.Height * factor)), PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(result);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(0, 0, result.Width, result.Height));
        return result;
    }

    /// <summary>
    /// Three times larger, grey, split into black and white at the Otsu threshold, with the
    /// background (the colour of most border pixels) white.
    /// </summary>
    public static Bitmap Prepare(Bitmap source)
    {
        var result = Scale(source, 3);
        var area = new Rectangle(0, 0, result.Width, result.Height);
        var data = result.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var pixels = new byte[data.Stride * data.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        var grey = new byte[result.Width * result.Height];
        var histogram = new int[256];
        for (var y = 0; y < result.Height; y++)
            for (var x = 0; x < result.Width; x++)
            {
                // Format32bppArgb lies in memory as blue, green, red, alpha, so i + 2 is red and i
                // is blue; rows are stepped by Stride.
                var i = y * data.Stride + x * 4;
                var value = (byte)((pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000);
                grey[y * result.Width + x] = value;
                histogram[value]++;
            }
        var threshold = Otsu(histogram, grey.Length);
        var borderDark = 0;
        var border = 0;
        for (var y = 0; y < result.Height; y++)
            for (var x = 0; x < result.Width; x++)
                if (x == 0 || y == 0 || x == result.Width - 1 || y == result.Height - 1) { border++; if (grey[y * result.Width + x] <= threshold) borderDark++; }
        // Each edge pixel is counted once; when more than half are dark (51 of 100, say) the
        // background is dark and the output is inverted so the background still comes out white.
        var invert = borderDark * 2 > border;
        for (var y = 0; y < result.Height; y++)
            for (var x = 0; x < result.Width; x++)
            {
                var white = grey[y * result.Width + x] > threshold != invert;
                var i = y * data.Stride + x * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = white ? (byte)255 : (byte)0;
                pixels[i + 3] = 255;
            }
        // The edited bytes must be copied back before UnlockBits, or the bitmap keeps its old
        // colours.
        Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        result.UnlockBits(data);
        return result;
    }

    /// <summary>
    /// Picks the t that maximises background weight × foreground weight × (difference of their mean
    /// greys)², the background being all grey values up to t. An image of a single grey never
    /// reaches a score, so 127 is returned.
    /// </summary>
    private static int Otsu(int[] histogram, int total)
    {
        double sum = 0;
        for (var i = 0; i < 256; i++) sum += i * (double)histogram[i];
        double backgroundSum = 0, best = -1;
        int background = 0, threshold = 127;
        for (var t = 0; t < 256; t++)
        {
            background += histogram[t];
            if (background == 0) continue;
            var foreground = total - background;
            if (foreground == 0) break;
            backgroundSum += t * (double)histogram[t];
            var between = background * (double)foreground * Math.Pow(backgroundSum / background - (sum - backgroundSum) / foreground, 2);
            if (between > best) { best = between; threshold = t; }
        }
        return threshold;
    }

    public void Dispose() => busy.Dispose();
}
