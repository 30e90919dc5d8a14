/*
 * Builds EXIF with TestImages twice, once inside a JPEG's APP1 segment and once as a bare
 * big-endian TIFF. It checks that JpegInfo and ImageMetadata read back the same capture time,
 * camera, ISO, exposure and f-number, plus the frame size and orientation.
 */
using PelvaDex.Core.Imaging;

namespace PelvaDex.Tests;

public sealed class MetadataTests
{
    [Fact]
    public void ExifIsReadFromAJpegAndFromABigEndianTiff()
    {
        var taken = new DateTime(2026, 6, 20, 14, 3, 7);
        using var jpeg = new MemoryStream(TestImages.Jpeg(TestImages.Exif(taken, "Body One")));
        var fromJpeg = JpegInfo.ReadMetadata(jpeg, 0)!;
        Assert.Equal((taken, "Maker", "Body One", 400), (fromJpeg.CaptureTime, fromJpeg.Make, fromJpeg.Model, fromJpeg.Iso));
        Assert.Equal(1 / 250.0, fromJpeg.ExposureTime!.Value, 6);
        Assert.Equal(2.8, fromJpeg.FNumber!.Value, 6);
        // Reads the frame size from the same stream after the metadata read. A null result falls
        // back to (0, 0) and fails the check.
        Assert.Equal((64, 48), JpegInfo.Read(jpeg, 0) is { } frame ? (frame.Width, frame.Height) : default);

        using var tiff = new MemoryStream(TestImages.Exif(taken, "Body Two", bigEndian: true, exposure: 1 / 60.0));
        var fromTiff = ImageMetadata.FromTiff(TiffReader.TryOpen(tiff, 0)!);
        Assert.Equal((taken, "Body Two", 400, 1), (fromTiff.CaptureTime, fromTiff.Model, fromTiff.Iso, fromTiff.Orientation));
        Assert.Equal(1 / 60.0, fromTiff.ExposureTime!.Value, 6);

        Assert.Null(TiffReader.TryOpen(new MemoryStream("not a tiff"u8.ToArray()), 0));
    }
}
