/*
 * Builds EXIF by hand for the metadata tests. Exif lays out a TIFF header, IFD0 and an Exif
 * sub-IFD with absolute offsets, WriteIfd writes one directory with its out-of-line data, and Jpeg
 * splices the result into a Skia-encoded JPEG as an APP1 segment. Short, Long and Rational write
 * values in the chosen byte order.
 */
using System.Buffers.Binary;
using System.Text;
using SkiaSharp;

namespace PelvaDex.Tests;

/// <summary>Makes small photos with EXIF for the tests: a TIFF block, and a JPEG carrying it.</summary>
internal static class TestImages
{
    /// <summary>A TIFF structure with make, model and orientation, and an Exif sub-IFD with capture time and exposure.</summary>
    public static byte[] Exif(DateTime taken, string model = "Test Camera", bool bigEndian = false, double exposure = 1 / 250.0)
    {
        // The 34665 entry starts as four zero bytes just to hold its slot. Its real value, the
        // sub-IFD offset, is known only once IFD0's size is.
        var tags0 = new List<(ushort Tag, ushort Type, byte[] Data)>
        {
            (271, 2, Ascii("Maker")), (272, 2, Ascii(model)), (274, 3, Short(1, bigEndian)), (34665, 4, new byte[4]),
        };
        // Exposure is stored as 1 over the rounded reciprocal, so 1/250.0 becomes 1/250 and 1/60.0
        // becomes 1/60. The f-number 28/10 reads as 2.8.
        var exif = new List<(ushort Tag, ushort Type, byte[] Data)>
        {
            (33434, 5, Rational(1, (uint)Math.Round(1 / exposure), bigEndian)), (33437, 5, Rational(28, 10, bigEndian)),
            (34855, 3, Short(400, bigEndian)), (36867, 2, Ascii(taken.ToString("yyyy:MM:dd HH:mm:ss"))),
        };
        var output = new List<byte>();
        output.AddRange(bigEndian ? "MM"u8.ToArray() : "II"u8.ToArray());
        output.AddRange(Short(42, bigEndian));
        output.AddRange(Long(8, bigEndian));
        // Only data over 4 bytes follows the directory. With model "Body One": 2 + 12×4 + 4 + 6
        // ("Maker" plus NUL) + 9 = 69, so the sub-IFD starts at 77.
        var ifd0Size = 2 + 12 * tags0.Count + 4 + tags0.Sum(t => t.Data.Length > 4 ? t.Data.Length : 0);
        var subAt = 8 + ifd0Size;
        tags0[3] = (34665, 4, Long((uint)subAt, bigEndian));
        // Each WriteIfd start offset must equal output's length at the time of the call, because
        // the pointers it writes are absolute from the TIFF start.
        WriteIfd(output, tags0, 8, bigEndian);
        WriteIfd(output, exif, subAt, bigEndian);
        return [.. output];
    }

    /// <summary>A JPEG of a plain colour with <paramref name="exif"/> in its APP1 segment.</summary>
    public static byte[] Jpeg(byte[]? exif, int width = 64, int height = 48, SKColor? colour = null)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour ?? SKColors.CornflowerBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        var jpeg = data.ToArray();
        if (exif is null) return jpeg;
        var segment = new List<byte> { 0xFF, 0xE1 };
        // The big-endian length counts itself, the six-byte Exif marker and the TIFF data, but not
        // the FF E1 marker.
        segment.AddRange(Short((ushort)(2 + 6 + exif.Length), true));
        segment.AddRange("Exif\0\0"u8.ToArray());
        segment.AddRange(exif);
        // Skia's own start-of-image marker is dropped, so APP1 follows a single FF D8.
        return [0xFF, 0xD8, .. segment, .. jpeg[2..]];
    }

    private static void WriteIfd(List<byte> output, List<(ushort Tag, ushort Type, byte[] Data)> tags, int at, bool big)
    {
        // Out-of-line data begins right after the entry count, the 12-byte entries and the 4-byte
        // next-IFD pointer.
        var extra = at + 2 + 12 * tags.Count + 4;
        var tail = new List<byte>();
        output.AddRange(Short((ushort)tags.Count, big));
        foreach (var (tag, type, data) in tags)
        {
            output.AddRange(Short(tag, big));
            output.AddRange(Short(type, big));
            // TIFF counts values, not bytes: 2 bytes per Short, 4 per Long, 8 per Rational. ASCII
            // counts every byte, including the NUL.
            var count = type switch { 3 => data.Length / 2, 4 => data.Length / 4, 5 => data.Length / 8, _ => data.Length };
            output.AddRange(Long((uint)count, big));
            if (data.Length <= 4)
                output.AddRange(data.Concat(new byte[4 - data.Length]));
            else
            {
                output.AddRange(Long((uint)(extra + tail.Count), big));
                tail.AddRange(data);
            }
        }
        // A zero next-IFD offset ends the chain, and the tail then lands exactly at extra.
        output.AddRange(Long(0, big));
        output.AddRange(tail);
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text + "\0");

    private static byte[] Short(ushort value, bool big)
    {
        var b = new byte[2];
        if (big) BinaryPrimitives.WriteUInt16BigEndian(b, value); else BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        return b;
    }

    private static byte[] Long(uint value, bool big)
    {
        var b = new byte[4];
        if (big) BinaryPrimitives.WriteUInt32BigEndian(b, value); else BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        return b;
    }

    private static byte[] Rational(uint numerator, uint denominator, bool big) => [.. Long(numerator, big), .. Long(denominator, big)];
}

/// <summary>Tests that change the app's static state (learning, usage, log) run one at a time.</summary>
[CollectionDefinition("Global state", DisableParallelization = true)]
public sealed class GlobalStateCollection;
