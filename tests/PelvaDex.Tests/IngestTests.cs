/*
 * Builds test photos in memory and runs the ingest service against a throwaway project. MadePhotos
 * draws a seeded scene with SkiaSharp and encodes it as JPEG. When a capture time or orientation
 * is wanted, it splices in an APP1 Exif segment whose payload comes from the hand-built TIFF
 * writer. TempProject creates the project and writes source files under a card folder beside it.
 * The tests copy those sources in and check counts, stored paths, SHA-256 hashes, per-path errors,
 * cancellation and the rescan of the Images folder.
 */
using System.Security.Cryptography;
using System.Text;
using PelvaDex.Core.Ingest;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;
using SkiaSharp;
using Xunit;

namespace PelvaDex.Tests;

/// <summary>Photos made for the import tests: JPEGs carrying a small Exif block, and raws that are TIFFs with a JPEG inside.</summary>
internal static class MadePhotos
{
    /// <summary>A temporary project, removed with its folder.</summary>
    public sealed class TempProject : IDisposable
    {
        public TempProject()
        {
            // A GUID-named folder under the temp directory keeps separate runs apart; the project
            // itself is created in its Shoot subfolder.
            Folder = Path.Combine(Path.GetTempPath(), "pelvadex-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Project = new ProjectService().Create(Path.Combine(Folder, "Shoot"), "Shoot", ProjectType.Defaults[0], new DateOnly(2026, 12, 10));
        }

        public string Folder { get; }
        public Project Project { get; }

        /// <summary>
        /// Writes the bytes to card/name under the folder, creating any subfolders the name
        /// contains, such as DCIM/100, and returns the full path to hand to the ingest service.
        /// </summary>
        public string Source(string name, byte[] bytes)
        {
            var path = Path.Combine(Folder, "card", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// The project lives inside Folder, so it is disposed before the recursive delete removes
        /// the folder.
        /// </summary>
        public void Dispose()
        {
            Project.Dispose();
            Directory.Delete(Folder, recursive: true);
        }
    }

    /// <summary>A scene: a coloured background with a few hard-edged shapes placed by <paramref name="seed"/>, blurred by <paramref name="blur"/>.</summary>
    public static byte[] Jpeg(int width, int height, int seed, DateTime? taken = null, string model = "Camera A", float blur = 0, int orientation = 1)
    {
        // The same seed, size and blur give identical pixels, since every colour and rectangle
        // comes from the seeded Random. Width and height must each be at least 40: below that,
        // width / 2 or height / 2 drops under 20 and Random.Next(20, ...) throws.
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            var random = new Random(seed);
            canvas.Clear(new SKColor((byte)random.Next(0, 90), (byte)random.Next(60, 160), (byte)random.Next(120, 255)));
            using var paint = new SKPaint { ImageFilter = blur > 0 ? SKImageFilter.CreateBlur(blur, blur) : null };
            using var layer = new SKPaint();
            // The rectangles are drawn into a layer whose paint carries the blur, so Restore blurs
            // them all together when it merges the layer; the background is cleared before the
            // layer and stays unblurred.
            canvas.SaveLayer(paint);
            for (var i = 0; i < 12; i++)
            {
                layer.Color = new SKColor((byte)random.Next(0, 80), (byte)random.Next(0, 255), (byte)random.Next(100, 255));
                canvas.DrawRect(random.Next(width), random.Next(height), random.Next(20, width / 2), random.Next(20, height / 2), layer);
            }
            canvas.Restore();
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        var jpeg = data.ToArray();
        // With no capture time and the default orientation, the plain JPEG is returned without an
        // Exif segment.
        if (taken is null && orientation == 1)
            return jpeg;
        var tiff = Tiff(model, taken, orientation);
        var app1 = new MemoryStream();
        // SOI marker, APP1 marker, then the big-endian segment length, which counts its own two
        // bytes, the six-byte Exif header and the TIFF. For example, a 300-byte TIFF gives 308,
        // written as 0x01 0x34. The length field has 16 bits, so the TIFF must stay under 65528
        // bytes.
        app1.Write([0xFF, 0xD8, 0xFF, 0xE1, (byte)((tiff.Length + 8) >> 8), (byte)(tiff.Length + 8)]);
        app1.Write("Exif\0\0"u8);
        app1.Write(tiff);
        // The encoded JPEG's first two bytes, its own SOI, are dropped so the result starts with a
        // single SOI followed by the Exif segment.
        app1.Write(jpeg.AsSpan(2));
        return app1.ToArray();
    }

    /// <summary>A TIFF structure: make and model, orientation, an Exif IFD with the capture time, and optionally a JPEG it points at (513/514).</summary>
    public static byte[] Tiff(string model, DateTime? taken, int orientation = 1, byte[]? jpeg = null)
    {
        // Tag 274 is a SHORT stored inline and left-justified in its four-byte field; only the low
        // byte of orientation is written, so values above 255 don't fit.
        var root = new List<(ushort Tag, ushort Type, byte[] Value)> { (271, 2, Ascii("PelvaTest")), (272, 2, Ascii(model)), (274, 3, [(byte)orientation, 0, 0, 0]) };
        var exif = new List<(ushort Tag, ushort Type, byte[] Value)>();
        if (taken is { } t)
        {
            exif.Add((36867, 2, Ascii(t.ToString("yyyy:MM:dd HH:mm:ss"))));
            exif.Add((37521, 2, Ascii(t.Millisecond.ToString("000"))));
        }
        // Offsets are fixed before the pointer entries are appended, so the count already includes
        // the Exif pointer and, with a JPEG, the two 513/514 entries. The layout is the header
        // (8), the root IFD (2 + 12 per entry + a 4-byte next offset), the Exif IFD, the
        // out-of-line values, then the JPEG. With a capture time and no JPEG, rootCount 4 gives
        // exifAt 62, and two Exif entries give dataAt 92.
        var rootCount = root.Count + 1 + (jpeg is null ? 0 : 2);
        var exifAt = 8 + 2 + 12 * rootCount + 4;
        var dataAt = exifAt + 2 + 12 * exif.Count + 4;
        // Only values longer than four bytes take space after the IFDs; shorter ones sit inside
        // their entry, so the four-byte pointer values added below don't change this sum.
        var jpegAt = dataAt + root.Concat(exif).Sum(e => e.Value.Length > 4 ? e.Value.Length : 0);
        root.Add((34665, 4, BitConverter.GetBytes((uint)exifAt)));
        if (jpeg is not null)
        {
            root.Add((513, 4, BitConverter.GetBytes((uint)jpegAt)));
            root.Add((514, 4, BitConverter.GetBytes((uint)jpeg.Length)));
        }
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("II"u8);
        w.Write((ushort)42);
        w.Write(8u);
        var next = dataAt;
        // The IFDs are written in the order the offsets assumed: root at 8, then Exif at exifAt.
        // Each ends with a zero next-IFD offset, so the Exif IFD is reached only through tag
        // 34665.
        foreach (var ifd in new[] { root, exif })
        {
            w.Write((ushort)ifd.Count);
            foreach (var (tag, type, value) in ifd)
            {
                w.Write(tag);
                w.Write(type);
                // ASCII entries count their bytes including the trailing NUL; every other entry
                // here holds one value.
                w.Write((uint)(type == 2 ? value.Length : 1));
                if (value.Length <= 4)
                    w.Write(value.Concat(new byte[4 - value.Length]).ToArray());
                else
                {
                    // next starts at dataAt and advances by each long value, in the same
                    // root-then-Exif order in which the values are written below, so each offset
                    // lands on its own value.
                    w.Write((uint)next);
                    next += value.Length;
                }
            }
            w.Write(0u);
        }
        foreach (var (_, _, value) in root.Concat(exif))
            if (value.Length > 4)
                w.Write(value);
        if (jpeg is not null)
            w.Write(jpeg);
        return stream.ToArray();
    }

    /// <summary>
    /// TIFF ASCII values end in a NUL, which counts toward their length and their entry count.
    /// </summary>
    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s + "\0");
}

public class IngestTests
{
    /// <summary>
    /// Blocks on Result until the copy ends, and drops every progress report.
    /// </summary>
    private static IngestResult Copy(MadePhotos.TempProject temp, params string[] sources) =>
        new IngestService(temp.Project).CopyAsync(sources, new ImmediateProgress<IngestProgress>(_ => { }), CancellationToken.None).Result;

    [Fact]
    public void A_folder_is_copied_with_its_subfolders_verified_and_what_is_not_a_new_photo_is_skipped()
    {
        using var temp = new MadePhotos.TempProject();
        // Five card files: a photo, a byte-identical copy under another name, a different photo
        // with the first one's name, a video and a text file. The extra path "gone" does not exist
        // and is expected to come back as the single error while the rest of the copy goes on.
        var a = temp.Source("DCIM/100/IMG_0001.JPG", MadePhotos.Jpeg(64, 48, 1));
        temp.Source("DCIM/101/copy.jpg", File.ReadAllBytes(a));
        temp.Source("DCIM/101/IMG_0001.JPG", MadePhotos.Jpeg(64, 48, 2)); // another camera's file of the same name
        temp.Source("DCIM/100/clip.MP4", [1, 2, 3]);
        temp.Source("MISC/notes.txt", [4, 5]);
        var card = Path.Combine(temp.Folder, "card");

        var result = Copy(temp, card, Path.Combine(temp.Folder, "gone"));

        // The two distinct photos are copied and the identical copy counts as a duplicate; the
        // name clash is stored as IMG_0001-2.JPG instead of overwriting. Each stored copy is
        // hashed again and must equal the record's lowercase hex SHA-256.
        Assert.Equal(2, result.Copied);
        Assert.Equal(1, result.Duplicates);
        Assert.Single(result.SkippedVideos);
        Assert.Single(result.SkippedOther);
        Assert.Empty(result.HashMismatches);
        Assert.Equal(Path.Combine(temp.Folder, "gone"), Assert.Single(result.Errors).Path);
        var records = temp.Project.Database.GetImageRecords();
        Assert.Equal(["Images/IMG_0001-2.JPG", "Images/IMG_0001.JPG"], records.Select(r => r.RelativePath).Order());
        foreach (var record in records)
        {
            var copy = File.ReadAllBytes(Path.Combine(temp.Project.Paths.Root, record.RelativePath));
            Assert.Equal(record.Sha256, Convert.ToHexStringLower(SHA256.HashData(copy)));
        }

        // Copying the same card again finds all three JPEGs already present by content, so nothing
        // is copied and no row is added.
        var again = Copy(temp, card);
        Assert.Equal(0, again.Copied);
        Assert.Equal(3, again.Duplicates);
        Assert.Equal(2, temp.Project.Database.GetImageCount());
    }

    [Fact]
    public void A_photo_whose_copy_fails_still_comes_in_from_another_copy_of_it()
    {
        using var temp = new MadePhotos.TempProject();
        var a = temp.Source("100/a.jpg", MadePhotos.Jpeg(64, 48, 1));
        var b = temp.Source("101/b.jpg", File.ReadAllBytes(a));
        // A directory sitting at a.jpg's target path makes that copy fail. The same bytes under
        // b.jpg must still be copied, not counted as a duplicate of the failed file, and stored
        // under b's own name.
        Directory.CreateDirectory(Path.Combine(temp.Project.Paths.Images, "a.jpg")); // a.jpg's copy can't be written

        var result = Copy(temp, a, b);

        Assert.Equal(a, Assert.Single(result.Errors).Path);
        Assert.Equal((1, 0), (result.Copied, result.Duplicates));
        Assert.Equal(["Images/b.jpg"], temp.Project.Database.GetImageRecords().Select(r => r.RelativePath));
    }

    [Fact]
    public void A_cancel_finishes_the_file_in_hand_and_adds_it()
    {
        using var temp = new MadePhotos.TempProject();
        for (var i = 0; i < 4; i++)
            temp.Source($"IMG_{i}.jpg", MadePhotos.Jpeg(64, 48, i));
        using var cts = new CancellationTokenSource();
        // Cancels on the first Copying report. The test then expects the result marked cancelled,
        // with exactly one file copied, recorded and present in Images.
        var progress = new ImmediateProgress<IngestProgress>(p =>
        {
            if (p.Phase == IngestPhase.Copying)
                cts.Cancel();
        });

        var result = new IngestService(temp.Project).CopyAsync([Path.Combine(temp.Folder, "card")], progress, cts.Token).Result;

        Assert.True(result.Cancelled);
        Assert.Equal(1, result.Copied);
        Assert.Equal(1, temp.Project.Database.GetImageCount());
        Assert.Single(Directory.GetFiles(temp.Project.Paths.Images));
    }

    [Fact]
    public void Scanning_the_Images_folder_adds_photos_put_there_by_hand_and_names_the_missing()
    {
        using var temp = new MadePhotos.TempProject();
        // Two photos are imported, then lost.jpg is deleted from disk, a JPEG is put in a
        // subfolder of Images and a video is placed beside them. The scan is expected to add only
        // the subfolder's JPEG, count three records in total including the missing one, list
        // lost.jpg as missing, and add nothing when run again.
        Copy(temp, temp.Source("kept.jpg", MadePhotos.Jpeg(64, 48, 1)), temp.Source("lost.jpg", MadePhotos.Jpeg(64, 48, 2)));
        File.Delete(Path.Combine(temp.Project.Paths.Images, "lost.jpg"));
        Directory.CreateDirectory(Path.Combine(temp.Project.Paths.Images, "extra"));
        File.WriteAllBytes(Path.Combine(temp.Project.Paths.Images, "extra", "by-hand.jpg"), MadePhotos.Jpeg(64, 48, 3));
        File.WriteAllBytes(Path.Combine(temp.Project.Paths.Images, "clip.mov"), [1]);

        var result = new IngestService(temp.Project).ScanImagesFolder();

        Assert.Equal(1, result.Added);
        Assert.Equal(3, result.Total);
        Assert.Equal(["Images/lost.jpg"], result.Missing);
        Assert.Equal(0, new IngestService(temp.Project).ScanImagesFolder().Added);
    }
}
