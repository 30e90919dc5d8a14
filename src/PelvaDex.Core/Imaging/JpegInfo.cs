using System.Buffers.Binary;

namespace PelvaDex.Core.Imaging;

/// <summary>
/// Pulls a few numbers out of a JPEG — dimensions and an embedded Exif
/// block — without decoding the picture. Also what a RAW preview stored
/// as JPEG looks like inside the container.
/// </summary>
internal static class JpegInfo
{
    /// <summary>
    /// Reads the frame header. Returns dimensions, where the Exif block
    /// lives (absolute in <paramref name="stream"/>) and the marker code,
    /// or null when no frame header is found.
    /// </summary>
    public static (int Width, int Height, long? ExifOffset, byte Marker)? Read(
        Stream stream,
        long start)
    {
        Span<byte> header = stackalloc byte[10];
        Span<byte> exifId = stackalloc byte[6];

        stream.Position = start;
        if (stream.ReadAtLeast(header[..2], 2, throwOnEndOfStream: false) < 2 ||
            header[0] != 0xFF || header[1] != 0xD8)
        {
            return null;
        }

        long? exif = null;
        long position = start + 2;

        // A preview has few segments; 256 is far more than any file needs
        // and stops a corrupt one from running long.
        for (var read = 0; read < 256; read++)
        {
            stream.Position = position;
            if (stream.ReadAtLeast(header[..4], 4, throwOnEndOfStream: false) < 4 ||
                header[0] != 0xFF)
            {
                return null;
            }

            var marker = header[1];
            if (marker == 0xFF)
            {
                position++; // a fill byte, skip one and re-read
                continue;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(header[2..]);

            // Only the first APP1 carrying the Exif identifier is kept; later ones are still
            // walked past.
            if (marker == 0xE1 && exif is null)
            {
                // The stream already sits just past the segment length.
                if (stream.ReadAtLeast(exifId, 6, throwOnEndOfStream: false) == 6 &&
                    exifId.SequenceEqual("Exif\0\0"u8))
                {
                    // Skips the marker and length (4 bytes) and the "Exif\0\0" identifier (6
                    // bytes), so the offset lands on the TIFF header. For example, an APP1 at
                    // offset 2 gives 12.
                    exif = position + 4 + 6;
                }
            }

            // SOF0..SOF15, minus DHT (C4), JPG (C8) and DAC (CC).
            if (marker is >= 0xC0 and <= 0xCF &&
                marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                stream.Position = position + 4;
                if (stream.ReadAtLeast(header[..5], 5, throwOnEndOfStream: false) < 5)
                {
                    return null;
                }

                // Byte 0 is the sample precision, so height and width follow at 1 and 3.
                var height = BinaryPrimitives.ReadUInt16BigEndian(header[1..]);
                var width = BinaryPrimitives.ReadUInt16BigEndian(header[3..]);
                return (width, height, exif, marker);
            }

            if (marker == 0xDA)
            {
                return null; // frame header missing before the scan — not viewable
            }

            // The length counts its own two bytes but not the marker's, hence the extra 2. For
            // example, a segment at 2 with length 16 puts the next marker at 20.
            position += 2 + length;
        }

        return null;
    }

    /// <summary>
    /// True when <paramref name="stream"/> starting at <paramref name="start"/>
    /// is a baseline JPEG with discrete encoding that an embedded preview may be:
    /// a real, decodable frame header (dimensions present).
    /// </summary>
    public static bool IsViewable(Stream stream, long start)
    {
        // Only SOF0 to SOF2 count; other frame types still make Read succeed.
        return Read(stream, start) is { Marker: >= 0xC0 and <= 0xC2, Width: > 0, Height: > 0 };
    }

    /// <summary>Reads the Exif block if this JPEG carries one.</summary>
    public static ImageMetadata? ReadMetadata(Stream stream, long start)
    {
        // Null both when there is no frame header and when there is no Exif block.
        if (Read(stream, start) is not (_, _, { } exif, _))
        {
            return null;
        }

        return TiffReader.TryOpen(stream, exif) is { } tiff
            ? ImageMetadata.FromTiff(tiff)
            : null;
    }
}
