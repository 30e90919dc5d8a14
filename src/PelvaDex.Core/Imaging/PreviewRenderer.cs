using PelvaDex.Core.Diagnostics;
using SkiaSharp;

namespace PelvaDex.Core.Imaging;

/// <summary>
/// Turns an embedded JPEG preview into the app's disk previews: decoded once,
/// scaled down to each requested edge, sampled by SkiaSharp's Mitchell filter,
/// written as JPEG.
///
/// The decode uses the codec's power-of-two scaling, so a large preview is
/// read at 1/4 or 1/2 rather than fully and then thrown away. A full decode
/// happens only when the largest output is at least as large as the
/// embedded stream.
/// </summary>
public static class PreviewRenderer
{
    private static readonly SKSamplingOptions Sampling = new(SKCubicResampler.Mitchell);

    /// <summary>
    /// Renders the JPEG to every output in one pass: decode once, orient once,
    /// then scale down to each edge (largest first) and write.
    /// </summary>
    /// <param name="alsoUse">
    /// Receives the oriented bitmap after the outputs are written, for a caller
    /// that wants to draw it. The renderer still owns it and disposes it
    /// when this returns — use or copy it inside the callback.
    /// </param>
    /// <returns>
    /// The oriented dimensions, which is what Exif's width and height fields
    /// describe and what callers record for geometry.
    /// </returns>
    public static (int Width, int Height) Render(
        byte[] jpeg,
        int orientation,
        IReadOnlyList<PreviewOutput> outputs,
        Action<SKBitmap>? alsoUse = null)
    {
        using var data = SKData.CreateCopy(jpeg);
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidDataException("The embedded JPEG couldn't be read.");

        var sourceSize = codec.Info.Size;
        var orientedSize = orientation >= 5
            ? (Width: sourceSize.Height, Height: sourceSize.Width)
            : (Width: sourceSize.Width, Height: sourceSize.Height);

        var largest = outputs.Max(o => o.LongEdge);
        var sourceLongEdge = Math.Max(sourceSize.Width, sourceSize.Height);

        // Most decoders support 1/2, 1/4 and 1/8. Take the smallest size that
        // still covers the widest output, before orientation; the smaller
        // outputs are then derived from the already-decoded bitmap.
        var decodeSize = sourceSize;
        if (largest < sourceLongEdge)
        {
            var scaled = codec.GetScaledDimensions((float)largest / sourceLongEdge);
            if (Math.Max(scaled.Width, scaled.Height) < largest)
            {
                // Codecs round differently; if this one came out short, step up.
                scaled = codec.GetScaledDimensions(
                    Math.Min(1f, 2f * largest / sourceLongEdge));
            }

            decodeSize = scaled;
        }

        var decodeInfo = new SKImageInfo(
            decodeSize.Width,
            decodeSize.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Opaque);

        using var decoded = new SKBitmap(decodeInfo);
        var result = codec.GetPixels(decodeInfo, decoded.GetPixels());
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            throw new InvalidDataException($"The embedded JPEG couldn't be decoded ({result}).");
        }

        var oriented = Orient(decoded, orientation);
        try
        {
            foreach (var output in outputs.OrderByDescending(o => o.LongEdge))
            {
                WriteResized(oriented, output);
            }

            alsoUse?.Invoke(oriented);
            return orientedSize;
        }
        finally
        {
            oriented.Dispose();
        }
    }

    /// <summary>
    /// Decodes the oriented preview at or above <paramref name="minLongEdge"/>,
    /// using the codec's power-of-two scaling to read the smallest stream size
    /// that still covers it. This is what duplicate analysis wants: fingerprints
    /// and distances cost roughly by the square of the size.
    /// </summary>
    public static SKBitmap DecodeForAnalysis(
        byte[] jpeg,
        int orientation,
        int minLongEdge = 3000)
    {
        using var data = SKData.CreateCopy(jpeg);
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidDataException("The embedded JPEG couldn't be read.");

        var sourceSize = codec.Info.Size;
        var sourceLongEdge = Math.Max(sourceSize.Width, sourceSize.Height);

        var decodeSize = sourceSize;
        foreach (var fraction in new[] { 0.125f, 0.25f, 0.5f })
        {
            var scaled = codec.GetScaledDimensions(fraction);
            if (Math.Max(scaled.Width, scaled.Height) >= Math.Min(minLongEdge, sourceLongEdge))
            {
                decodeSize = scaled;
                break;
            }
        }

        var decodeInfo = new SKImageInfo(
            decodeSize.Width,
            decodeSize.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Opaque);

        using var decoded = new SKBitmap(decodeInfo);
        var result = codec.GetPixels(decodeInfo, decoded.GetPixels());
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            throw new InvalidDataException($"The embedded JPEG couldn't be decoded ({result}).");
        }

        return Orient(decoded, orientation);
    }

    /// <summary>
    /// Decodes the embedded stream as-is, uprighted but at its full size.
    /// </summary>
    public static SKBitmap DecodeFull(byte[] jpeg, int orientation)
    {
        using var data = SKData.CreateCopy(jpeg);
        using var decoded = SKBitmap.Decode(data)
            ?? throw new InvalidDataException("The embedded JPEG couldn't be decoded.");

        return orientation == 1 ? decoded.Copy() : Orient(decoded, orientation);
    }

    private static void WriteResized(SKBitmap source, PreviewOutput output)
    {
        var sourceLongEdge = Math.Max(source.Width, source.Height);
        var scale = Math.Min(1.0, (double)output.LongEdge / sourceLongEdge);
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));

        using var resized = scale < 1
            ? source.Resize(new SKImageInfo(width, height, source.ColorType, source.AlphaType), Sampling)
            : null;

        using var pixmap = (resized ?? source).PeekPixels();
        using var image = SKImage.FromPixels(pixmap);

        // The same pixels should give the same bytes, so a run that replaces a
        // file doesn't change it by re-encoding an unchanged image. The codec
        // doesn't promise that, so check it and encode again on a difference.
        var encoded = EncodeChecked(
            () =>
            {
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, output.Quality);
                return data.ToArray();
            },
            output.Path);

        Directory.CreateDirectory(Path.GetDirectoryName(output.Path)!);
        var temp = output.Path + ".tmp";
        File.WriteAllBytes(temp, encoded);
        File.Move(temp, output.Path, overwrite: true);
    }

    /// <summary>
    /// Encodes repeatedly until two encodes in a row give the same bytes,
    /// trying at most a few times and logging each difference.
    /// </summary>
    internal static byte[] EncodeChecked(Func<byte[]> encode, string pathForLog)
    {
        var first = encode();
        for (var attempt = 1; attempt < 4; attempt++)
        {
            var again = encode();
            if (again.AsSpan().SequenceEqual(first))
            {
                return again;
            }

            AppLog.Warn(
                $"Preview encode didn't repeat for {Path.GetFileName(pathForLog)} " +
                $"(attempt {attempt}); encoding again.");
            first = again;
        }

        AppLog.Warn(
            $"Preview encodes kept differing for {Path.GetFileName(pathForLog)}; keeping the last one.");
        return first;
    }

    /// <summary>
    /// Bakes the EXIF orientation into the pixels. Decoders return the stored
    /// order, so the preview has to be rotated to match the dimensions the app
    /// records from the same tag — otherwise a portrait shot is a landscape
    /// image with portrait metadata for it.
    /// </summary>
    internal static SKBitmap Orient(SKBitmap src, int orientation)
    {
        var width = src.Width;
        var height = src.Height;
        var swaps = orientation >= 5;
        var result = new SKBitmap(new SKImageInfo(
            swaps ? height : width,
            swaps ? width : height,
            src.ColorType,
            src.AlphaType));

        using var canvas = new SKCanvas(result);
        switch (orientation)
        {
            case 2: canvas.Translate(width, 0); canvas.Scale(-1, 1); break;
            case 3: canvas.Translate(width, height); canvas.RotateDegrees(180); break;
            case 4: canvas.Translate(0, height); canvas.Scale(1, -1); break;
            case 5: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case 6: canvas.Translate(height, 0); canvas.RotateDegrees(90); break;
            case 7: canvas.Translate(height, width); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
            case 8: canvas.Translate(0, width); canvas.RotateDegrees(270); break;
        }

        canvas.DrawBitmap(src, 0, 0);
        return result;
    }
}
