/*
 * Copies hand-made source files into a project with IngestService, runs PreviewService over them
 * and checks what the catalog records afterwards. The first test mixes readable and unreadable
 * files, collects PreviewReady ids and reruns the pass. The second builds a RAF and a CR3 byte by
 * byte to check where each preview is taken from.
 */
using PelvaDex.Core.Ingest;
using PelvaDex.Core.Projects;
using Xunit;

namespace PelvaDex.Tests;

public class PreviewTests
{
    [Fact]
    public void A_pass_makes_previews_from_raws_and_JPEGs_marks_what_it_cannot_read_and_a_second_pass_does_nothing()
    {
        using var temp = new MadePhotos.TempProject();
        var taken = new DateTime(2026, 6, 20, 14, 30, 5, 250);
        var raw = temp.Source("DSC_0001.NEF", MadePhotos.Tiff("Nikon Z 8", taken, 1, MadePhotos.Jpeg(600, 400, 1)));
        // Orientation 6 on a 300x200 JPEG is expected to come back as 200x300, so the stored size
        // is the upright one.
        var upright = temp.Source("IMG_0002.JPG", MadePhotos.Jpeg(300, 200, 2, taken.AddMinutes(1), orientation: 6));
        // A few header bytes and no image data; the pass is expected to fail it with an error
        // naming HEIC.
        var heic = temp.Source("IMG_0003.HEIC", [0, 0, 0, 24, (byte)'f', (byte)'t', (byte)'y', (byte)'p']);
        // A little-endian TIFF header whose first IFD, at offset 8, has zero entries, so there is
        // nothing to build a preview from.
        var broken = temp.Source("IMG_0004.CR2", [(byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 0, 0]);
        new IngestService(temp.Project).CopyAsync([raw, upright, heic, broken], new ImmediateProgress<IngestProgress>(_ => { }), CancellationToken.None).Wait();
        var service = new PreviewService(temp.Project);
        var ready = new List<long>();
        // The lock guards ready in case PreviewReady fires from several threads. The list is
        // sorted before the comparison, so only the set of ids is checked, and it holds just the
        // two readable files.
        service.PreviewReady += id => { lock (ready) ready.Add(id); };

        service.RunAsync(new ImmediateProgress<PreviewProgress>(_ => { }), CancellationToken.None).Wait();

        var images = temp.Project.Database.GetCullImages().ToDictionary(i => i.FileName);
        var nef = images["DSC_0001.NEF"];
        Assert.Equal(PreviewState.Ready, nef.PreviewState);
        Assert.Equal((600, 400), (nef.Width, nef.Height));
        Assert.Equal(taken, nef.CaptureTime);
        Assert.Equal("Nikon Z 8", nef.CameraModel);
        Assert.True(File.Exists(PreviewService.ThumbnailPath(temp.Project.Paths, nef.Id)));
        Assert.True(File.Exists(PreviewService.PreviewPath(temp.Project.Paths, nef.Id)));
        Assert.NotNull(nef.Focus);
        Assert.NotNull(nef.GroupIndex);
        Assert.Equal((200, 300), (images["IMG_0002.JPG"].Width, images["IMG_0002.JPG"].Height));
        Assert.Equal([nef.Id, images["IMG_0002.JPG"].Id], ready.Order());
        Assert.Equal(PreviewState.Failed, images["IMG_0003.HEIC"].PreviewState);
        Assert.Contains("HEIC", images["IMG_0003.HEIC"].PreviewError);
        Assert.Equal(PreviewState.Failed, images["IMG_0004.CR2"].PreviewState);
        Assert.False(string.IsNullOrWhiteSpace(images["IMG_0004.CR2"].PreviewError));

        var phases = new List<PreviewProgress>();
        service.RunAsync(new ImmediateProgress<PreviewProgress>(phases.Add), CancellationToken.None).Wait();
        // The single Done report with zero counts shows that images already Ready or Failed are
        // not picked up again.
        Assert.Equal([new PreviewProgress(PreviewPhase.Done, 0, 0, false)], phases);
    }

    [Fact]
    public void A_RAF_preview_comes_from_its_header_and_a_CR3_preview_is_the_largest_JPEG_in_the_file()
    {
        using var temp = new MadePhotos.TempProject();
        var jpeg = MadePhotos.Jpeg(320, 240, 3, new DateTime(2026, 6, 20, 15, 0, 0));
        var raf = new byte[100 + jpeg.Length];
        "FUJIFILMCCD-RAW "u8.CopyTo(raf);
        // RAF layout used here: the magic text at the start, then the embedded JPEG's offset as a
        // big-endian uint32 at byte 84 and its length at byte 88. The value 100 points at the copy
        // made on the next line.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(raf.AsSpan(84), 100);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(raf.AsSpan(88), (uint)jpeg.Length);
        jpeg.CopyTo(raf, 100);
        // A 24-byte box (4-byte size, "ftypcrx ", 12 zero bytes), then a 160x120 and a 480x320
        // JPEG, then padding. The expected 480x320 result shows that the larger embedded JPEG
        // wins.
        byte[] cr3 = [0, 0, 0, 24, .. "ftypcrx "u8, .. new byte[12], .. MadePhotos.Jpeg(160, 120, 4), .. MadePhotos.Jpeg(480, 320, 5), .. new byte[64]];
        var sources = new[] { temp.Source("DSCF0001.RAF", raf), temp.Source("IMG_0001.CR3", cr3) };
        new IngestService(temp.Project).CopyAsync(sources, new ImmediateProgress<IngestProgress>(_ => { }), CancellationToken.None).Wait();

        new PreviewService(temp.Project).RunAsync(new ImmediateProgress<PreviewProgress>(_ => { }), CancellationToken.None).Wait();

        var images = temp.Project.Database.GetCullImages().ToDictionary(i => i.FileName);
        Assert.Equal((PreviewState.Ready, 320, 240), (images["DSCF0001.RAF"].PreviewState, images["DSCF0001.RAF"].Width, images["DSCF0001.RAF"].Height));
        Assert.Equal(new DateTime(2026, 6, 20, 15, 0, 0), images["DSCF0001.RAF"].CaptureTime);
        Assert.Equal((PreviewState.Ready, 480, 320), (images["IMG_0001.CR3"].PreviewState, images["IMG_0001.CR3"].Width, images["IMG_0001.CR3"].Height));
    }
}
