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

    /// <summary>How alike two fingerprints are, 0..1: their correlation, none below zero.</summary>
    public static double Similarity(byte[] a, byte[] b)
    {
        if (a.Length != b.Length || a.Length == 0)
            return 0;
        double meanA = a.Average(x => (double)x), meanB = b.Average(x => (double)x);
        double ab = 0, aa = 0, bb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            double da = a[i] - meanA, db = b[i] - meanB;
            ab += da * db;
            aa += da * da;
            bb += db * db;
        }
        // Two flat, featureless frames are alike when their colours are.
        if (aa < 1 || bb < 1)
            return Math.Abs(meanA - meanB) < 8 ? 1 : 0;
        return Math.Max(0, ab / Math.Sqrt(aa * bb));
    }
}
