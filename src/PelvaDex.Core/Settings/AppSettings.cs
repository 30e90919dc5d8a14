namespace PelvaDex.Core.Settings;

/// <summary>Everything the person sets for the whole app, saved between runs.</summary>
public sealed record AppSettings
{
    /// <summary>How many recent projects Home lists.</summary>
    private const int MaxRecent = 10;

    /// <summary>Where new project folders are made.</summary>
    public string BaseFolder { get; init; } = "";

    /// <summary>How a new project's folder is named; see <see cref="FolderNameFormatter"/>.</summary>
    public string FolderNamePattern { get; init; } = "<yyyy-MM-dd> <Shoot Name>";

    /// <summary>A blank Lightroom catalog copied into each approved project.</summary>
    public string TemplateCatalogPath { get; init; } = "";

    public string LightroomExePath { get; init; } = "";

    /// <summary>Whether similar shots go with the picks: null asks each time.</summary>
    public bool? SendSimilarToLightroom { get; init; }

    public PicksTarget OpenPicksIn { get; init; } = PicksTarget.Lightroom;

    /// <summary>The accent colour as #RRGGBB; null for the app's own.</summary>
    public string? AccentColor { get; init; }

    public bool AdvanceAfterMark { get; init; } = true;

    public bool LearnFromChoices { get; init; } = true;

    /// <summary>Whether usage statistics are shared: null until the person has answered.</summary>
    public bool? ShareUsage { get; init; }

    /// <summary>
    /// Defaults to Automatic, the enum's first member.
    /// </summary>
    public InferenceDevice InferenceDevice { get; init; }

    /// <summary>
    /// A fresh list for each instance, so editing it never changes ProjectType.Defaults. The
    /// records it shares are immutable.
    /// </summary>
    public List<ProjectType> ProjectTypes { get; init; } = [.. ProjectType.Defaults];

    /// <summary>The licence agreement version the person accepted, if any.</summary>
    public string? AcceptedAgreementVersion { get; init; }

    public List<string> SeenTours { get; init; } = [];

    /// <summary>Project folders, most recent first.</summary>
    public List<string> RecentProjects { get; init; } = [];

    /// <summary>These settings with <paramref name="root"/> first among the recent projects.</summary>
    public AppSettings WithRecentProject(string root) => this with
    {
        RecentProjects = [root, .. RecentProjects.Where(p => !string.Equals(p, root, StringComparison.Ordinal)).Take(MaxRecent - 1)],
    };

    /// <summary>What is wrong with these settings, in words; nothing when they can be saved.</summary>
    public IEnumerable<string> Validate()
    {
        // Each check yields its own message, so one call can report several problems.
        if (string.IsNullOrWhiteSpace(FolderNamePattern))
            yield return "The folder name pattern can't be empty.";
        if (ProjectTypes.Count == 0)
            yield return "Keep at least one project type.";
        if (ProjectTypes.Any(t => string.IsNullOrWhiteSpace(t.Name)))
            yield return "Every project type needs a name.";
        // Names clash after trimming and ignoring case, so "Wedding" and " wedding " count as the
        // same.
        foreach (var name in ProjectTypes.GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key))
            yield return $"There are two project types called \"{name}\".";
        // Equal values are allowed. Then every face at or above that value is sharp, and none is
        // mostly sharp.
        foreach (var type in ProjectTypes.Where(t => t.Thresholds.SharpAmberMin > t.Thresholds.SharpGreenMin))
            yield return $"{type.Name}: \"mostly sharp\" can't start above \"sharp\".";
    }
}
