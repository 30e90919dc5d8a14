using SkiaSharp;

namespace PelvaDex.Core.Imaging;

/// <summary>
/// How sharp a preview, or a part of it, is: the variance of the Laplacian of its brightness,
/// mapped to 0..1 (a crisp edge gives a strong, varied response; blur flattens it).
/// </summary>
internal static class Sharpness
{
    /// <summary>The variance at which a region scores one half.</summary>
    private const double HalfAt = 100;

    /// <summary>The preview's brightness, one byte a pixel, for measuring.</summary>
    public static SKBitmap Gray(SKBitmap preview) => preview.Copy(SKColorType.Gray8)
        ?? throw new InvalidDataException("The preview couldn't be read for measuring.");

    /// <summary>How sharp the region of <paramref name="gray"/> is, 0..1.</summary>
    public static double Of(SKBitmap gray, SKRectI region)
    {
        // Shrinking by one pixel on every side keeps the four neighbours read below inside the
        // bitmap; a region lying off the frame ends up empty.
        region.Intersect(new SKRectI(1, 1, gray.Width - 1, gray.Height - 1));
        // Fewer than three rows or columns give too few samples to trust, so such a region scores
        // 0.
        if (region.Width < 3 || region.Height < 3)
            return 0;
        var px = gray.GetPixelSpan();
        var stride = gray.RowBytes;
        double sum = 0, sumSq = 0;
        for (var y = region.Top; y < region.Bottom; y++)
            for (var x = region.Left; x < region.Right; x++)
            {
                // RowBytes is used because rows may be padded; Gray8 means one byte a pixel, so x
                // is the byte offset in the row.
                var i = y * stride + x;
                double lap = px[i - 1] + px[i + 1] + px[i - stride] + px[i + stride] - 4 * px[i];
                sum += lap;
                sumSq += lap * lap;
            }
        double n = region.Width * region.Height, mean = sum / n;
        var variance = sumSq / n - mean * mean;
        // Variance 100 scores 0.5 and 300 scores 0.75; a flat region scores 0, and the score nears
        // but never reaches 1.
        return Math.Round(variance / (variance + HalfAt), 3);
    }

    /// <summary>The frame's focus: the sharpest of a 4 × 4 grid of tiles, since a sharp subject rarely fills the frame.</summary>
    public static double Focus(SKBitmap gray)
    {
        // The integer division splits the frame so the tiles always cover every pixel, even when
        // the size isn't a multiple of 4.
        double best = 0;
        for (var ty = 0; ty < 4; ty++)
            for (var tx = 0; tx < 4; tx++)
                best = Math.Max(best, Of(gray, new SKRectI(
                    gray.Width * tx / 4, gray.Height * ty / 4, gray.Width * (tx + 1) / 4, gray.Height * (ty + 1) / 4)));
        return best;
    }
}
