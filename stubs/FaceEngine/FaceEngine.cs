// STAND-IN: PelvaDex's face engine. The real product runs face-detection and recognition models,
// which no package here ships. This stand-in finds faces in a preview by a plain method instead:
// blobs of skin-toned pixels of a face's shape. Each face gets its box, an embedding made from the
// face's own pixels (a coarse colour layout) and an eye-openness figure from the eye band (how much
// of it is not skin: shut eyes are lid-coloured). Everything is measured from the pixels; nothing is
// canned. Face sharpness and frame focus are not the engine's: Core measures them (Imaging/Sharpness).
using SkiaSharp;

namespace PelvaDex.Core.Faces;

/// <summary>A face the engine found: its box in the preview's pixels, who it is and how open its eyes are.</summary>
internal sealed record DetectedFace(SKRectI Box, float[] Embedding, double? EyeOpenness);

/// <summary>Stand-in face detection on a preview bitmap (see the note at the top of the file).</summary>
internal static class FaceEngine
{
    private const int WorkEdge = 512;

    /// <summary>The faces on <paramref name="preview"/>, largest first.</summary>
    public static IReadOnlyList<DetectedFace> Detect(SKBitmap preview)
    {
        var scale = Math.Min(1.0, (double)WorkEdge / Math.Max(preview.Width, preview.Height));
        int w = Math.Max(1, (int)(preview.Width * scale)), h = Math.Max(1, (int)(preview.Height * scale));
        using var work = preview.Resize(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque), SKSamplingOptions.Default);
        var px = work.GetPixelSpan().ToArray();
        var stride = work.RowBytes;
        var skin = new bool[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                skin[y * w + x] = IsSkin(px, y * stride + x * 4);

        var faces = new List<DetectedFace>();
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        for (var start = 0; start < skin.Length; start++)
        {
            if (!skin[start] || seen[start])
                continue;
            int area = 0, left = w, top = h, right = 0, bottom = 0;
            seen[start] = true;
            stack.Push(start);
            while (stack.TryPop(out var at))
            {
                int x = at % w, y = at / w;
                area++;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                foreach (var next in (ReadOnlySpan<int>)[x > 0 ? at - 1 : -1, x < w - 1 ? at + 1 : -1, at - w, at + w])
                    if (next >= 0 && next < skin.Length && skin[next] && !seen[next])
                    {
                        seen[next] = true;
                        stack.Push(next);
                    }
            }
            int bw = right - left + 1, bh = bottom - top + 1;
            // A face: big enough to be one, not the whole frame, about as tall as wide and mostly filled.
            if (area < 60 || area > skin.Length / 3 || bh < 0.8 * bw || bh > 2.2 * bw || area < 0.45 * bw * bh)
                continue;
            bh = Math.Min(bh, (int)(1.3 * bw)); // a neck below the chin is not face
            var box = new SKRectI(left, top, left + bw, top + bh);
            faces.Add(new DetectedFace(
                new SKRectI((int)(box.Left / scale), (int)(box.Top / scale), (int)(box.Right / scale), (int)(box.Bottom / scale)),
                Embed(px, stride, box),
                bh < 16 ? null : EyeOpenness(px, stride, box)));
        }
        return faces.OrderByDescending(f => f.Box.Width * f.Box.Height).Take(20).ToList();
    }

    /// <summary>The classic YCbCr skin range.</summary>
    private static bool IsSkin(byte[] px, int i)
    {
        double r = px[i], g = px[i + 1], b = px[i + 2];
        var y = 0.299 * r + 0.587 * g + 0.114 * b;
        var cb = 128 - 0.168736 * r - 0.331264 * g + 0.5 * b;
        var cr = 128 + 0.5 * r - 0.418688 * g - 0.081312 * b;
        return y > 60 && cb is >= 77 and <= 127 && cr is >= 133 and <= 173;
    }

    /// <summary>The face as an 8 × 8 grid of mean colours, centred and made unit length.</summary>
    private static float[] Embed(byte[] px, int stride, SKRectI box)
    {
        var v = new float[8 * 8 * 3];
        var n = new int[64];
        for (var y = box.Top; y < box.Bottom; y++)
            for (var x = box.Left; x < box.Right; x++)
            {
                var cell = (y - box.Top) * 8 / box.Height * 8 + (x - box.Left) * 8 / box.Width;
                var i = y * stride + x * 4;
                for (var c = 0; c < 3; c++)
                    v[cell * 3 + c] += px[i + c];
                n[cell]++;
            }
        for (var k = 0; k < v.Length; k++)
            v[k] /= Math.Max(1, n[k / 3]);
        var mean = v.Average();
        for (var k = 0; k < v.Length; k++)
            v[k] -= mean;
        FaceRecognizer.Normalise(v);
        return v;
    }

    /// <summary>How much of the eye band (38–52 % down the face, the middle 70 % across) is not skin.</summary>
    private static double EyeOpenness(byte[] px, int stride, SKRectI box)
    {
        int top = box.Top + box.Height * 38 / 100, bottom = box.Top + box.Height * 52 / 100;
        int left = box.Left + box.Width * 15 / 100, right = box.Right - box.Width * 15 / 100;
        int notSkin = 0, all = 0;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++, all++)
                if (!IsSkin(px, y * stride + x * 4))
                    notSkin++;
        return all == 0 ? 0 : Math.Round((double)notSkin / all, 3);
    }
}
