using System.Buffers.Binary;
using System.Text;

namespace PelvaDex.Core.Imaging;

/// <summary>
/// Finds the JPEG a photo file carries and its capture details: the file itself for a JPEG, the
/// largest JPEG in the IFDs of a TIFF-based raw (CR2, NEF, ARW, DNG, ORF, RW2, TIFF), the one the
/// header points at in a RAF, and otherwise (CR3, or a raw that keeps its preview elsewhere) the
/// largest JPEG anywhere in the file.
/// </summary>
internal static class EmbeddedJpeg
{
    /// <summary>The capture details, from the file's own structure and, failing that, from its embedded JPEG.</summary>
    public static ImageMetadata ReadMetadata(string path)
    {
        using var stream = File.OpenRead(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var meta = ext is ".jpg" or ".jpeg" ? JpegInfo.ReadMetadata(stream, 0)
            : TiffReader.TryOpen(stream, 0) is { } tiff ? ImageMetadata.FromTiff(tiff)
            : null;
        if (meta?.CaptureTime is null)
            meta = (meta ?? new ImageMetadata()).Merge(FromTiffBlocks(stream));
        if (meta.CaptureTime is null && ext is not (".jpg" or ".jpeg") && Locate(stream, ext) is { } jpeg)
            meta = meta.Merge(JpegInfo.ReadMetadata(stream, jpeg.Offset));
        return meta;
    }

    /// <summary>The bytes of the largest viewable JPEG in the file; an <see cref="InvalidDataException"/> in plain words when there is none.</summary>
    public static byte[] Read(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".heic" or ".heif" or ".hif")
            throw new InvalidDataException("HEIC photos can't be previewed yet.");
        if (ext is ".jpg" or ".jpeg")
            return File.ReadAllBytes(path);
        using var stream = File.OpenRead(path);
        var found = Locate(stream, ext)
            ?? throw new InvalidDataException("This file holds no preview PelvaDex can show; it may be damaged.");
        var bytes = new byte[found.Length];
        stream.Position = found.Offset;
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static (long Offset, int Length)? Locate(Stream stream, string ext)
    {
        var candidates = new List<(long Offset, long Length)>();
        if (ext == ".raf")
        {
            Span<byte> header = stackalloc byte[8];
            stream.Position = 84;
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) == 8)
                candidates.Add((BinaryPrimitives.ReadUInt32BigEndian(header), BinaryPrimitives.ReadUInt32BigEndian(header[4..])));
        }
        else if (ext != ".cr3" && TiffReader.TryOpen(stream, 0) is { } tiff)
        {
            FromIfds(tiff, candidates);
        }
        return Largest(stream, candidates) ?? Largest(stream, ScanForJpegs(stream));
    }

    /// <summary>Every IFD reachable from the first (next IFDs and SubIFDs): JPEGInterchangeFormat, JPEG strips and Panasonic's JpgFromRaw.</summary>
    private static void FromIfds(TiffReader tiff, List<(long, long)> candidates)
    {
        var queue = new Queue<uint>([tiff.FirstIfdOffset]);
        var visited = new HashSet<uint>();
        while (queue.TryDequeue(out var at) && visited.Count < 64)
        {
            if (at == 0 || !visited.Add(at))
                continue;
            var ifd = tiff.ReadIfd(at);
            var entries = ifd.Entries;
            queue.Enqueue(ifd.NextOffset);
            if (TiffReader.Find(entries, 330 /* SubIFDs */) is { } subs)
                foreach (var sub in tiff.ReadUInts(subs))
                    queue.Enqueue(sub);
            if (TiffReader.Find(entries, 513) is { } start && TiffReader.Find(entries, 514) is { } length &&
                tiff.ReadUInt(start) is { } offset && tiff.ReadUInt(length) is { } count)
                candidates.Add((tiff.Absolute(offset), count));
            if (TiffReader.Find(entries, 259 /* Compression */) is { } compression && tiff.ReadUInt(compression) is 6 or 7 &&
                TiffReader.Find(entries, 273) is { } strips && TiffReader.Find(entries, 279) is { } counts &&
                tiff.ReadUInts(strips) is [var strip] && tiff.ReadUInts(counts) is [var stripLength])
                candidates.Add((tiff.Absolute(strip), stripLength));
            if (TiffReader.Find(entries, 46 /* JpgFromRaw */) is { Type: 7 } raw)
                candidates.Add((tiff.Absolute(raw.ValueOrOffset), raw.Count));
        }
    }

    /// <summary>Every place in the file where a JPEG starts, each running to the end of the file.</summary>
    private static List<(long, long)> ScanForJpegs(Stream stream)
    {
        var candidates = new List<(long, long)>();
        var bytes = new byte[stream.Length];
        stream.Position = 0;
        stream.ReadExactly(bytes);
        ReadOnlySpan<byte> soi = [0xFF, 0xD8, 0xFF];
        for (var at = bytes.AsSpan().IndexOf(soi); at >= 0;)
        {
            candidates.Add((at, bytes.Length - at));
            var next = bytes.AsSpan(at + 1).IndexOf(soi);
            at = next < 0 ? -1 : at + 1 + next;
        }
        return candidates;
    }

    /// <summary>The viewable JPEG with the most pixels among the candidates that fit in the file.</summary>
    private static (long Offset, int Length)? Largest(Stream stream, List<(long Offset, long Length)> candidates)
    {
        (long Offset, int Length)? best = null;
        long bestArea = 0;
        foreach (var (offset, length) in candidates)
        {
            if (offset <= 0 || length <= 0 || length > int.MaxValue || offset + length > stream.Length)
                continue;
            if (JpegInfo.Read(stream, offset) is { Marker: >= 0xC0 and <= 0xC2, Width: > 0, Height: > 0 } info &&
                (long)info.Width * info.Height > bestArea)
            {
                bestArea = (long)info.Width * info.Height;
                best = (offset, (int)length);
            }
        }
        return best;
    }

    /// <summary>Capture details kept in TIFF blocks inside another container: CR3's CMT1 and CMT2 boxes, HEIC's Exif item.</summary>
    private static ImageMetadata? FromTiffBlocks(Stream stream)
    {
        var head = new byte[Math.Min(stream.Length, 512 * 1024)];
        stream.Position = 0;
        stream.ReadExactly(head);
        ImageMetadata? meta = null;
        foreach (var marker in new[] { "CMT1", "CMT2", "Exif\0\0" })
        {
            var at = head.AsSpan().IndexOf(Encoding.ASCII.GetBytes(marker));
            if (at >= 0 && TiffReader.TryOpen(stream, at + marker.Length) is { } tiff)
                meta = (meta ?? new ImageMetadata()).Merge(ImageMetadata.FromTiff(tiff));
        }
        return meta;
    }
}
