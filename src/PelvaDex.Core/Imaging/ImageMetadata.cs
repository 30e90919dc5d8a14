/*
 * Builds an immutable record of camera capture details from TIFF and Exif directory entries.
 * FromTiff reads the first directory, then follows the Exif sub-directory pointer and merges that
 * directory's values in as fallbacks, so root values win. FromIfd looks up each tag through local
 * helpers that return null when a tag is absent. ParseExifTime joins the date string with optional
 * sub-second digits.
 */
using System.Globalization;

namespace PelvaDex.Core.Imaging;

/// <summary>Capture details read from one file's EXIF.</summary>
public sealed record ImageMetadata
{
    public DateTime? CaptureTime { get; init; }
    public string? Make { get; init; }
    public string? Model { get; init; }
    public string? BodySerial { get; init; }
    public string? Lens { get; init; }
    public int Orientation { get; init; } = 1;
    public double? FocalLength { get; init; }
    public double? FNumber { get; init; }
    public double? ExposureTime { get; init; }
    public int? Iso { get; init; }

    /// <summary>Fills missing fields from <paramref name="other"/>.</summary>
    public ImageMetadata Merge(ImageMetadata? other)
    {
        if (other is null)
        {
            return this;
        }

        // Orientation counts 1 as unset, so this=1 with other=6 gives 6, while this=3 with other=6
        // keeps 3.
        return new ImageMetadata
        {
            CaptureTime = CaptureTime ?? other.CaptureTime,
            Make = Make ?? other.Make,
            Model = Model ?? other.Model,
            BodySerial = BodySerial ?? other.BodySerial,
            Lens = Lens ?? other.Lens,
            Orientation = Orientation != 1 ? Orientation : other.Orientation,
            FocalLength = FocalLength ?? other.FocalLength,
            FNumber = FNumber ?? other.FNumber,
            ExposureTime = ExposureTime ?? other.ExposureTime,
            Iso = Iso ?? other.Iso,
        };
    }

    internal static ImageMetadata FromTiff(TiffReader tiff)
    {
        var root = tiff.ReadIfd(tiff.FirstIfdOffset).Entries;
        var metadata = FromIfd(tiff, root);

        // The exposure values live in the Exif sub-IFD.
        if (TiffReader.Find(root, 34665 /* Exif IFD pointer */) is { } link &&
            tiff.ReadUInt(link) is { } sub)
        {
            // Merge only fills gaps, so a field found in both the root and the Exif sub-directory
            // keeps the root value.
            metadata = metadata.Merge(FromIfd(tiff, tiff.ReadIfd(sub).Entries));
        }

        return metadata;
    }

    /// <summary>
    /// Reads the fields from one IFD — shared by TIFF and the JPEG's Exif segment.
    /// </summary>
    internal static ImageMetadata FromIfd(
        TiffReader tiff,
        IReadOnlyList<TiffEntry> entries)
    {
        // These local helpers share tiff and entries; Ascii also turns a whitespace-only string
        // into null.
        string? Ascii(ushort tag)
        {
            return TiffReader.Find(entries, tag) is { } entry
                ? NullIfEmpty(tiff.ReadAscii(entry))
                : null;
        }

        double? Rational(ushort tag)
        {
            return TiffReader.Find(entries, tag) is { } entry
                ? tiff.ReadRational(entry)
                : null;
        }

        uint? UInt(ushort tag)
        {
            return TiffReader.Find(entries, tag) is { } entry
                ? tiff.ReadUInt(entry)
                : null;
        }

        // A missing tag gives 1, and the initializer replaces any value outside 1 to 8 with 1.
        var orientation = (int)(UInt(274 /* Orientation */) ?? 1);

        return new ImageMetadata
        {
            CaptureTime = ParseExifTime(
                Ascii(36867 /* DateTimeOriginal */),
                Ascii(37521 /* SubSecTimeOriginal */)),
            Make = Ascii(271 /* Make */),
            Model = Ascii(272 /* Model */),
            BodySerial = Ascii(42033 /* BodySerialNumber */),
            Lens = Ascii(42036 /* LensModel */),
            Orientation = orientation is >= 1 and <= 8 ? orientation : 1,
            FocalLength = Rational(37386 /* FocalLength */),
            FNumber = Rational(33437 /* FNumber */),
            ExposureTime = Rational(33434 /* ExposureTime */),
            Iso = UInt(34855 /* ISO speed */) is { } iso ? (int)iso : null,
        };
    }

    /// <summary>
    /// Parses "yyyy:MM:dd HH:mm:ss" plus optional sub-seconds.
    /// </summary>
    internal static DateTime? ParseExifTime(string? value, string? subSec)
    {
        // Only this exact layout parses; any other string gives null, and the sub-seconds are then
        // ignored.
        if (value is null ||
            !DateTime.TryParseExact(
                value,
                "yyyy:MM:dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
        {
            return null;
        }

        // Prefixing "0." turns the digits into a fraction: "5" adds 0.5 s (5,000,000 ticks) and
        // "123" adds 0.123 s (1,230,000 ticks). An empty string or one with non-digits adds
        // nothing.
        if (subSec is { Length: > 0 } && subSec.All(char.IsAsciiDigit))
        {
            var fraction = double.Parse(
                "0." + subSec,
                CultureInfo.InvariantCulture);
            // Rounding absorbs floating error, so 0.123 always gives exactly 1,230,000 ticks.
            time = time.AddTicks((long)Math.Round(fraction * TimeSpan.TicksPerSecond));
        }

        return time;
    }

    private static string? NullIfEmpty(string? s)
    {
        // Blank fields become null so that Merge can fill them from the other directory.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
