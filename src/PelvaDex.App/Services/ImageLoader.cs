using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace PelvaDex.App.Services;

/// <summary>Loads photos off the UI thread, optionally decoding straight to a target width so
/// thumbnails don't hold full-resolution originals in memory.</summary>
public static class ImageLoader
{
    public static Task<Bitmap?> LoadAsync(string? path, int? decodeWidth = null, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (ct.IsCancellationRequested || !File.Exists(path)) return null;
            try
            {
                using var stream = File.OpenRead(path!);
                return decodeWidth is int w
                    ? Bitmap.DecodeToWidth(stream, w, BitmapInterpolationMode.MediumQuality)
                    : new Bitmap(stream);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // A file that is locked, unreadable or rejected by the decoder shows a placeholder,
                // the same as a missing file.
                return null;
            }
        }, ct);

    /// <summary>Hand a SkiaSharp bitmap to Avalonia as a Bitmap, copying it to RGBA first when it
    /// arrives in another format.</summary>
    public static Bitmap FromSkia(SKBitmap source)
    {
        using var converted = source.ColorType == SKColorType.Rgba8888 ? null : source.Copy(SKColorType.Rgba8888);
        var bitmap = converted ?? source;
        return new Bitmap(PixelFormat.Rgba8888, AlphaFormat.Opaque, bitmap.GetPixels(),
            new PixelSize(bitmap.Width, bitmap.Height), new Vector(96, 96), bitmap.RowBytes);
    }
}
