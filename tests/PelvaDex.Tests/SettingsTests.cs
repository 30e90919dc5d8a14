/*
 * Checks settings logic that needs no UI. That covers folder-name patterns, face bands against
 * project thresholds, and saving and loading the settings file through SettingsStore.
 */
using PelvaDex.Core.Faces;
using PelvaDex.Core.Settings;

namespace PelvaDex.Tests;

public sealed class SettingsTests
{
    [Theory]
    [InlineData("<yyyy-MM-dd> <Shoot Name>", "2026-06-20 Smith Wedding")]
    [InlineData("<Project Type>/<Shoot Name> <yyyy>", "WeddingSmith Wedding 2026")]
    [InlineData("<MMMM d> - <shoot name>:  <Project Type>", "June 20 - Smith Wedding Wedding")]
    public void FolderNamePatternReplacesItsTokensAndDropsWhatAFolderCantHold(string pattern, string expected) =>
        Assert.Equal(expected, FolderNameFormatter.Format(pattern, "Smith Wedding", "Wedding", new DateOnly(2026, 6, 20)));

    [Fact]
    public void FaceBandsAndClosedEyesChangeAtTheirThresholds()
    {
        var t = new ProjectThresholds { SharpGreenMin = 0.6, SharpAmberMin = 0.35, MinFaceSizePx = 40 };
        FaceResult Face(double sharpness, double size = 100, double? eyes = 0.3) => new() { Sharpness = sharpness, SizeOnPreview = size, EyeOpenness = eyes };

        // Both bounds are inclusive: 0.6 is Sharp and 0.35 is Maybe, and just below each drops a
        // band. A face under the 40px MinFaceSizePx is Ignored whatever its sharpness.
        Assert.Equal(FaceBand.Sharp, FaceScoring.BandOf(Face(0.6), t));
        Assert.Equal(FaceBand.Maybe, FaceScoring.BandOf(Face(0.5999), t));
        Assert.Equal(FaceBand.Maybe, FaceScoring.BandOf(Face(0.35), t));
        Assert.Equal(FaceBand.Bad, FaceScoring.BandOf(Face(0.3499), t));
        Assert.Equal(FaceBand.Ignored, FaceScoring.BandOf(Face(0.9, size: 39), t));
        // Eyes count as closed below 0.09, and a null reading counts as not closed.
        Assert.True(FaceScoring.EyesClosed(Face(0.9, eyes: 0.089)));
        Assert.False(FaceScoring.EyesClosed(Face(0.9, eyes: 0.09)));
        Assert.False(FaceScoring.EyesClosed(Face(0.9, eyes: null)));

        // One Sharp face and one Bad face summarize as Maybe. Only the sharp face's eyes count as
        // closed, because the ignored face at size 10 is left out even with eyes at 0.
        var summary = FaceScoring.Summarize([Face(0.9, eyes: 0.01), Face(0.1), Face(0.9, size: 10, eyes: 0)], t);
        Assert.Equal((FaceBand?)FaceBand.Maybe, summary.Band);
        Assert.Equal(1, summary.EyesClosed);
        Assert.Null(FaceScoring.Summarize([Face(0.9, size: 10)], t).Band);
        // With no faces, the 0.7 value decides; a single Bad face outweighs a 0.9 value.
        Assert.True(FaceScoring.IsSharp([], 0.7, t));
        Assert.False(FaceScoring.IsSharp([Face(0.1)], 0.9, t));
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAndAProblemIsNamed()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("pelvadex-settings-").FullName, "settings.json");
        var store = new SettingsStore(file);
        Assert.Equal(3, store.Load().ProjectTypes.Count);
        // Re-adding /a moves it to the front instead of listing it twice, which gives /a, /b.
        var settings = store.Load().WithRecentProject("/a").WithRecentProject("/b").WithRecentProject("/a") with
        {
            BaseFolder = "/photos",
            OpenPicksIn = PicksTarget.Nothing,
            ShareUsage = false,
        };
        store.Save(settings);
        var loaded = store.Load();
        Assert.Equal(["/a", "/b"], loaded.RecentProjects);
        Assert.Equal((PicksTarget.Nothing, false, "/photos"), (loaded.OpenPicksIn, loaded.ShareUsage, loaded.BaseFolder));
        Assert.Empty(loaded.Validate());
        // The names A and "a " differ only by case and a trailing space, and they yield exactly
        // one problem.
        Assert.Single((loaded with { ProjectTypes = [new() { Name = "A" }, new() { Name = "a " }] }).Validate());
    }
}
