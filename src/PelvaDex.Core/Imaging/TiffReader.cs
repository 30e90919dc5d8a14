using System.Buffers.Binary;
using System.Text;

namespace PelvaDex.Core.Imaging;

/// <summary>One IFD entry: its tag, field type, value count and the raw four-byte value field.</summary>
internal readonly record struct TiffEntry(ushort Tag, ushort Type, uint Count, uint ValueOrOffset, long ValuePosition);

/// <summary>One image file directory: its entries and the offset of the next one (0 at the end).</summary>
internal sealed record TiffIfd(IReadOnlyList<TiffEntry> Entries, uint NextOffset);

/// <summary>
/// Reads TIFF structures (a TIFF or TIFF-based raw, or a JPEG's Exif block) in either byte order.
/// Offsets inside the structure are relative to where its header starts.
/// </summary>
internal sealed class TiffReader
{
    private readonly Stream _stream;
    private readonly long _start;
    private readonly bool _little;

    private TiffReader(Stream stream, long start, bool little, uint firstIfd)
    {
        _stream = stream;
        _start = start;
        _little = little;
        FirstIfdOffset = firstIfd;
    }

    /// <summary>Where the first IFD sits, relative to the header.</summary>
    public uint FirstIfdOffset { get; }

    /// <summary>Reads the header at <paramref name="offset"/>, or null when it isn't a TIFF header.</summary>
    public static TiffReader? TryOpen(Stream stream, long offset)
    {
        Span<byte> header = stackalloc byte[8];
        stream.Position = offset;
        // A stream shorter than a header reads as "not a TIFF" rather than throwing.
        if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
        bool little;
        if (header[0] == 'I' && header[1] == 'I') little = true;
        else if (header[0] == 'M' && header[1] == 'M') little = false;
        else return null;
        // 42 for TIFF; Olympus (ORF) and Panasonic (RW2) use their own magic in the same place.
        var magic = little ? BinaryPrimitives.ReadUInt16LittleEndian(header[2..]) : BinaryPrimitives.ReadUInt16BigEndian(header[2..]);
        if (magic is not (42 or 0x4F52 or 0x5352 or 0x55)) return null;
        var first = little ? BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) : BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
        return new TiffReader(stream, offset, little, first);
    }

    /// <summary>Reads the IFD at <paramref name="offset"/>; a damaged one reads as empty.</summary>
    public TiffIfd ReadIfd(uint offset)
    {
        var entries = new List<TiffEntry>();
        Span<byte> buffer = stackalloc byte[12];
        var position = _start + offset;
        // Offset 0 ends an IFD chain. The empty IFD returned then has NextOffset 0, so a caller
        // walking the chain stops.
        if (offset == 0 || position + 2 > _stream.Length) return new TiffIfd(entries, 0);
        _stream.Position = position;
        if (_stream.ReadAtLeast(buffer[..2], 2, throwOnEndOfStream: false) < 2) return new TiffIfd(entries, 0);
        var count = U16(buffer);
        // The cap of 1000 entries bounds the work when a damaged count is read; a short read ends
        // the list early.
        for (var i = 0; i < count && i < 1000; i++)
        {
            var at = position + 2 + 12L * i;
            _stream.Position = at;
            if (_stream.ReadAtLeast(buffer, 12, throwOnEndOfStream: false) < 12) break;
            // ValuePosition is the absolute place of the four-byte value field, where values of
            // four bytes or fewer are stored directly.
            entries.Add(new TiffEntry(U16(buffer), U16(buffer[2..]), U32(buffer[4..]), U32(buffer[8..]), at + 8));
        }
        // The next-IFD offset follows all entries the count declares, even when fewer were read; a
        // short read gives 0 and ends the chain.
        _stream.Position = position + 2 + 12L * count;
        var next = _stream.ReadAtLeast(buffer[..4], 4, throwOnEndOfStream: false) == 4 ? U32(buffer) : 0;
        return new TiffIfd(entries, next);
    }

    /// <summary>
    /// Returns the first entry with the tag, or null when none has it.
    /// </summary>
    public static TiffEntry? Find(IReadOnlyList<TiffEntry> entries, ushort tag)
    {
        foreach (var entry in entries)
            if (entry.Tag == tag) return entry;
        return null;
    }

    /// <summary>The first value of a BYTE, SHORT or LONG entry.</summary>
    public uint? ReadUInt(TiffEntry entry) => entry.Type switch
    {
        1 or 7 => _little ? entry.ValueOrOffset & 0xFF : entry.ValueOrOffset >> 24,
        3 => _little ? entry.ValueOrOffset & 0xFFFF : entry.ValueOrOffset >> 16,
        4 or 13 => entry.ValueOrOffset,
        _ => null,
    };

    /// <summary>Every value of a SHORT or LONG entry, such as a list of sub-IFD offsets.</summary>
    public IReadOnlyList<uint> ReadUInts(TiffEntry entry)
    {
        var size = entry.Type == 3 ? 2 : entry.Type is 4 or 13 ? 4 : 0;
        // The cap of 4096 values bounds the allocation for a damaged count.
        if (size == 0 || entry.Count > 4096) return [];
        var bytes = ReadBytes(entry, size);
        if (bytes is null) return [];
        var values = new uint[entry.Count];
        for (var i = 0; i < values.Length; i++)
            values[i] = size == 2 ? U16(bytes.AsSpan(i * 2)) : U32(bytes.AsSpan(i * 4));
        return values;
    }

    public string? ReadAscii(TiffEntry entry)
    {
        // UNDEFINED (7) is accepted as well as ASCII. The text stops at the first NUL and is
        // trimmed.
        if (entry.Type is not (2 or 7) || entry.Count > 4096) return null;
        var bytes = ReadBytes(entry, 1);
        if (bytes is null) return null;
        var end = Array.IndexOf(bytes, (byte)0);
        return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end).Trim();
    }

    /// <summary>An unsigned or signed RATIONAL as a number; null for a zero denominator.</summary>
    public double? ReadRational(TiffEntry entry)
    {
        // A SHORT or LONG falls back to ReadUInt, so a plain integer can stand where a rational is
        // expected.
        if (entry.Type is not (5 or 10)) return ReadUInt(entry);
        var bytes = ReadBytes(entry, 8);
        if (bytes is null) return null;
        // For SRATIONAL (10), the same bits are reinterpreted as signed.
        var numerator = entry.Type == 5 ? (double)U32(bytes) : (int)U32(bytes);
        var denominator = entry.Type == 5 ? (double)U32(bytes.AsSpan(4)) : (int)U32(bytes.AsSpan(4));
        return denominator == 0 ? null : numerator / denominator;
    }

    /// <summary>The absolute stream position of an offset inside this structure.</summary>
    public long Absolute(uint offset) => _start + offset;

    private byte[]? ReadBytes(TiffEntry entry, int size)
    {
        var length = (int)entry.Count * size;
        var bytes = new byte[length];
        // Values of four bytes or fewer sit in the entry itself. Longer ones lie at ValueOrOffset,
        // relative to the header. A short read gives null.
        _stream.Position = length <= 4 ? entry.ValuePosition : _start + entry.ValueOrOffset;
        return _stream.ReadAtLeast(bytes, length, throwOnEndOfStream: false) == length ? bytes : null;
    }

    private ushort U16(ReadOnlySpan<byte> b) => _little ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);

    private uint U32(ReadOnlySpan<byte> b) => _little ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
}
