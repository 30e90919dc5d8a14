using SkiaSharp;

namespace PelvaDex.Core.Grouping;

/// <summary>
/// A photo's small visual fingerprint for grouping: its thumbnail shrunk to 8 × 8 colours.
/// Two frames of one burst or pose lay their colours out alike; two different scenes don't.
/// </summary>
internal static class Fingerprint
{
    public static byte[] Of(SKBitmap thumbnail)
    {
        using var tiny = thumbnail.Resize(new SKImageInfo(8, 8, SKColorType.Rgba8888, SKAlphaType.Opaque), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            ?? throw new InvalidDataException("The thumbnail couldn't be shrunk.");
        var px = tiny.GetPixelSpan();
        var print = new byte[8 * 8 * 3];
        for (var k = 0; k < 64; k++)
            for (var c = 0; c < 3; c++)
                print[k * 3 + c] = px[(k / 8) * tiny.RowBytes + (k % 8) * 4 + c];
        return print;
    }

    /// <summary>
    /// How alike two fingerprints are, 0..1: the correlation of their layouts, each colour channel
    /// measured from its own mean so a colour cast or a brighter frame doesn't count; none below zero.
    /// </summary>
    public static double Similarity(byte[] a, byte[] b)
    {
        if (a.Length != b.Length || a.Length == 0)
            return 0;
        double ab = 0, aa = 0, bb = 0, flatGap = 0;
        for (var c = 0; c < 3; c++)
        {
            double meanA = 0, meanB = 0;
            for (var i = c; i < a.Length; i += 3)
            {
                meanA += a[i];
                meanB += b[i];
            }
            meanA /= a.Length / 3.0;
            meanB /= b.Length / 3.0;
            flatGap = Math.Max(flatGap, Math.Abs(meanA - meanB));
            for (var i = c; i < a.Length; i += 3)
            {
                double da = a[i] - meanA, db = b[i] - meanB;
                ab += da * db;
                aa += da * da;
                bb += db * db;
            }
        }
        // Two flat, featureless frames are alike when their colours are.
        if (aa < 64 || bb < 64)
            return aa < 64 && bb < 64 && flatGap < 8 ? 1 : 0;
        return Math.Max(0, ab / Math.Sqrt(aa * bb));
    }
}
