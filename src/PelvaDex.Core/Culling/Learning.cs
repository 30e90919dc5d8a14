using System.Text.Json;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Platform;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.Core.Culling;

/// <summary>Weights over a candidate's ranking features: one set for frames with faces, one for frames without.</summary>
public sealed record RankWeights(double[] Faces, double[] Frame)
{
    /// <summary>Hand-tuned defaults, used until a photo type has learned enough.</summary>
    public static RankWeights Default { get; } = new([0.55, 0.20, 0.15, 0.10], [0.70, 0.30]);

    /// <summary>One candidate's score: the weighted sum of its features, using the set that matches whether it has faces.</summary>
    public double Score(RankFeatures f)
    {
        var w = f.HasFaces ? Faces : Frame;
        double s = 0;
        for (var k = 0; k < w.Length; k++)
            s += w[k] * f.Values[k];
        return s;
    }
}

/// <summary>What the learning store holds about one photo type, for the settings window: enough to say how much it has to go on, and to say no more.</summary>
public sealed record LearningSummary(string ProjectType, int Shoots, int Groups, bool InUse);

/// <summary>Learns what signals make a photo better within a kind of shoot (wedding, portrait, product...), from the user's own pick
/// sessions.
/// <para>Every save learns from the project it was saving. Saving the same project again replaces what it held, so a learned project can
/// never be double counted, and only the most recent shoots of a type are kept.</para>
/// <para>Given a project type the weights are a pure function of the learning store, fitted once and cached until something new is
/// learned. Without enough to learn from, a photo type falls back to <see cref="RankWeights.Default"/>.</para>
/// </summary>
public static class Learning
{
    /// <summary>Learned weights are only used once a type's shoots hold at least this many groups.</summary>
    public const int MinGroups = 10;
    /// <summary>Shrinkage toward the defaults: learned weights only dominate above this many groups, and a type's first shoot barely moves the defaults.</summary>
    private const int PriorGroups = 40;
    private const int MaxPairsPerShoot = 800;
    private const int MaxShootsPerType = 30;
    /// <summary>No feature can fit itself into irrelevance: a small floor keeps every signal expressible.</summary>
    private const double MinWeight = 0.02;

    private static string? _file;
    private static LearningData? _data;
    /// <summary>Where the learning lives: the app's data folder unless rerouted with <see cref="UseFile"/>.</summary>
    public static string File => _file ??= AppPaths.Data("learning.json");

    /// <summary>Reroutes the learning to another file, clearing the cached copy so the next read and fit use it.</summary>
    public static void UseFile(string path)
    {
        lock (Gate)
        {
            _file = path;
            _data = null;
            Fitted.Clear();
        }
    }

    /// <summary>While off, nothing is learned and ranking uses the defaults.</summary>
    public static bool Enabled { get; set; }

    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, RankWeights> Fitted = [];
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>The weights this photo type's ranking should use, fitted once from its learning and cached until something new is learned.</summary>
    public static RankWeights WeightsFor(string projectType)
    {
        if (!Enabled)
            return RankWeights.Default;
        lock (Gate)
        {
            if (Fitted.TryGetValue(projectType, out var known))
                return known;
            var weights = Load().Types.TryGetValue(projectType, out var type) ? Fit(type) : RankWeights.Default;
            Fitted[projectType] = weights;
            return weights;
        }
    }

    /// <summary>Saving learns from exactly what was saved. A project's latest save replaces what it held, so saving twice can't count a
    /// shoot twice, and a save with nothing learnable removes what the project held. Returns the groups learned from, ungated: the ranking
    /// still waits for the threshold in <see cref="WeightsFor"/>.</summary>
    public static int Record(Project project)
    {
        if (!Enabled)
            return 0;
        try
        {
            var shoot = Collect(project.Database.GetSuggestionInputs(), project.Info.Thresholds, People.Load(project.Database));
            lock (Gate)
            {
                var data = Load();
                if (!data.Types.TryGetValue(project.Info.ProjectTypeName, out var type))
                    data.Types[project.Info.ProjectTypeName] = type = new();
                var id = project.Info.Id.ToString();
                if (shoot.Groups == 0)
                    type.Shoots.Remove(id);
                else
                    type.Shoots[id] = shoot;
                foreach (var stale in type.Shoots.OrderByDescending(s => s.Value.Updated).Skip(MaxShootsPerType).Select(s => s.Key).ToList())
                    type.Shoots.Remove(stale);
                Fitted.Remove(project.Info.ProjectTypeName);
                Save(data);
            }
            return shoot.Groups;
        }
        catch (Exception e)
        {
            AppLog.Warn("Couldn't learn from the shoot", e);
            return 0;
        }
    }

    /// <summary>Every type PelvaDex has started to learn from, fitted or not, for the settings window: how much it has seen, and whether ranking is using it yet.</summary>
    public static IReadOnlyList<LearningSummary> Summaries()
    {
        lock (Gate)
        {
            return Load().Types
                .Select(t => new LearningSummary(t.Key, t.Value.Shoots.Count, t.Value.Shoots.Values.Sum(s => s.Groups), t.Value.Shoots.Values.Sum(s => s.Groups) >= MinGroups))
                .Where(s => s.Groups > 0)
                .OrderBy(s => s.ProjectType)
                .ToList();
        }
    }

    /// <summary>Forgets everything learned, so every photo type is ranked by the defaults again.</summary>
    public static void Forget()
    {
        lock (Gate)
        {
            _data = new();
            Fitted.Clear();
            try
            {
                if (System.IO.File.Exists(File))
                    System.IO.File.Delete(File);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Couldn't delete the learning file", e);
            }
        }
    }

    /// <summary>One shoot's picks turned into difference pairs, each group's pairs sharing one unit of weight so a busy group can't
    /// outvote quieter ones.</summary>
    internal static ShootData Collect(IReadOnlyList<SuggestionInput> inputs, ProjectThresholds t, IReadOnlyList<KeyPerson>? people = null)
    {
        var data = new ShootData { Updated = DateTimeOffset.Now };
        foreach (var group in inputs.GroupBy(Suggester.GroupKey))
        {
            var members = group.ToList();
            if (members.Count < 2 || !members.Any(m => m.Confirmed))
                continue;
            var maxFocus = members.Max(m => m.Focus ?? 0);
            var ranked = members
                .Where(m => m.Status != CullStatus.None)
                .Select(m => (rank: Rank(m.Status), features: Suggester.Features(m, maxFocus, t, people)))
                .Where(x => !x.features.EyesClosed)
                .ToList();
            var pairs = new List<(bool hasFaces, double[] diff)>();
            foreach (var chosen in ranked)
                foreach (var other in ranked)
                    if (chosen.rank > other.rank && chosen.features.HasFaces == other.features.HasFaces)
                        pairs.Add((chosen.features.HasFaces,
                            chosen.features.Values.Zip(other.features.Values, (a, b) => Math.Round(a - b, 4)).ToArray()));
            if (pairs.Count == 0)
                continue;
            var weight = Math.Round(1.0 / pairs.Count, 5);
            foreach (var (hasFaces, diff) in pairs)
                (hasFaces ? data.Faces : data.Frame).Add([weight, .. diff]);
            data.Groups++;
        }
        Thin(data.Faces);
        Thin(data.Frame);
        return data;
    }

    /// <summary>Pick (2) over Similar (1) over everything else (0).</summary>
    private static int Rank(CullStatus status) => status switch
    {
        CullStatus.Pick => 2,
        CullStatus.Similar => 1,
        _ => 0,
    };

    /// <summary>A shoot is capped by evenly thinning it, preserving its total weight, so no single shoot can outvote the rest nor make the
    /// stored file unbounded.</summary>
    private static void Thin(List<double[]> pairs)
    {
        if (pairs.Count <= MaxPairsPerShoot)
            return;
        var step = pairs.Count / (double)MaxPairsPerShoot;
        var kept = Enumerable.Range(0, MaxPairsPerShoot).Select(i => pairs[(int)(i * step)]).ToList();
        var scale = pairs.Sum(p => p[0]) / kept.Sum(p => p[0]);
        pairs.Clear();
        pairs.AddRange(kept.Select(p => (double[])[p[0] * scale, .. p[1..]]));
    }

    private static RankWeights Fit(TypeData type)
    {
        var groups = type.Shoots.Values.Sum(s => s.Groups);
        if (groups < MinGroups)
            return RankWeights.Default;
        var trust = groups / (double)(groups + PriorGroups);
        return new RankWeights(
            Blend(RankWeights.Default.Faces, FitSet(type.Shoots.Values.SelectMany(s => s.Faces).ToList(), RankWeights.Default.Faces), trust),
            Blend(RankWeights.Default.Frame, FitSet(type.Shoots.Values.SelectMany(s => s.Frame).ToList(), RankWeights.Default.Frame), trust));
    }

    /// <summary>Fits one set by gradient steps on a logistic loss over the difference pairs, started at the hand-tuned weights and gently
    /// pulled back toward them, renormalised after each step.</summary>
    internal static double[] FitSet(IReadOnlyList<double[]> pairs, double[] start)
    {
        if (pairs.Count == 0)
            return start;
        var w = (double[])start.Clone();
        var total = pairs.Sum(p => p[0]);
        for (var iteration = 0; iteration < 400; iteration++)
        {
            var gradient = new double[w.Length];
            foreach (var pair in pairs)
            {
                double margin = 0;
                for (var k = 0; k < w.Length; k++)
                    margin += w[k] * pair[k + 1];
                double slope = -12 * pair[0] / (1 + Math.Exp(12 * margin)) / total;
                for (var k = 0; k < w.Length; k++)
                    gradient[k] += slope * pair[k + 1];
            }
            for (var k = 0; k < w.Length; k++)
                w[k] -= 0.05 * (gradient[k] + MinWeight * (w[k] - start[k]));
            Normalise(w);
        }
        return Floor(w);
    }

    private static double[] Blend(double[] defaults, double[] learned, double trust)
        => Floor(defaults.Zip(learned, (d, l) => d + trust * (l - d)).ToArray()).Select(x => Math.Round(x, 4)).ToArray();

    private static void Normalise(double[] w)
    {
        for (var k = 0; k < w.Length; k++)
            w[k] = Math.Max(0, w[k]);
        var sum = w.Sum();
        for (var k = 0; k < w.Length; k++)
            w[k] = sum > 0 ? w[k] / sum : 1.0 / w.Length;
    }

    private static double[] Floor(double[] w)
    {
        Normalise(w);
        var spare = 1 - MinWeight * w.Length;
        return w.Select(x => MinWeight + spare * x).ToArray();
    }

    private static LearningData Load()
    {
        if (_data is not null)
            return _data;
        try
        {
            if (System.IO.File.Exists(File))
                _data = JsonSerializer.Deserialize<LearningData>(System.IO.File.ReadAllText(File), Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("Couldn't read the learning file; starting afresh", e);
        }
        return _data ??= new();
    }

    private static void Save(LearningData data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            var temp = File + ".tmp";
            System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
            System.IO.File.Move(temp, File, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't save the learning file", e);
        }
    }

    internal sealed class LearningData
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, TypeData> Types { get; set; } = [];
    }

    internal sealed class TypeData
    {
        public Dictionary<string, ShootData> Shoots { get; set; } = [];
    }

    internal sealed class ShootData
    {
        public DateTimeOffset Updated { get; set; }
        public int Groups { get; set; }
        public List<double[]> Faces { get; set; } = [];
        public List<double[]> Frame { get; set; } = [];
    }
}
