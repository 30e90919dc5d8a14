using System.Text.Json;
using PelvaDex.Core.Projects;

namespace PelvaDex.Core.Faces;

/// <summary>Key people identified in a project by face, and the auto-suggestion that finds them.</summary>
public static class People
{
    const string StateKey = "people";
    const double ClusterMin = 0.5;   // same person
    const double DuplicateMin = 0.385;  // two candidates this close are the same person; keep the one
                                        // found in more photographs
    const double ShowableSize = 60;
    public const double KeyMatchMin = 0.55;

    public static IReadOnlyList<KeyPerson> Load(ProjectDatabase db)
    {
        try
        {
            string? json = db.GetState(StateKey);
            if (string.IsNullOrEmpty(json)) return new List<KeyPerson>();
            return JsonSerializer.Deserialize<List<KeyPerson>>(json) ?? new();
        }
        catch (JsonException) { return Array.Empty<KeyPerson>(); }
    }

    public static void Save(ProjectDatabase db, IReadOnlyList<KeyPerson> people)
        => db.SetState(StateKey, JsonSerializer.Serialize(people));

    public static int? Match(FaceResult face, IReadOnlyList<KeyPerson> people) => MatchAll([face], people)[0];

    /// <summary>Assigns key people to faces across a whole import: each face goes to its most similar
    /// person at or above the threshold. When two faces want the same person the more confident keeps
    /// it; the other falls to its next-best person, if any.</summary>
    public static int?[] MatchAll(IReadOnlyList<FaceResult> faces, IReadOnlyList<KeyPerson> people, Func<FaceResult, bool>? include = null)
    {
        var assigned = new int?[faces.Count];
        if (people.Count == 0) return assigned;
        var candidates = new List<(int face, int person, double score)>();
        for (int i = 0; i < faces.Count; i++)
        {
            float[]? emb = faces[i].Embedding;
            if (emb == null || (include != null && !include(faces[i]))) continue;
            for (int p = 0; p < people.Count; p++)
            {
                double sim = FaceRecognizer.Similarity(emb, people[p].Embedding);
                if (sim >= KeyMatchMin) candidates.Add((i, p, sim));
            }
        }
        var taken = new bool[people.Count];
        foreach (var (i, p, _) in candidates.OrderByDescending(c => c.score))
        {
            if (assigned[i] == null && !taken[p]) { assigned[i] = p; taken[p] = true; }
        }
        return assigned;
    }

    /// <summary>This project's main subject(s), newly recognised: the faces that occur across the
    /// most photographs, grouped by identity. Nobody names the main person — a subject appears in
    /// far more photographs than any other face, so frequency finds him without knowing anyone.
    /// Faces are clustered as they stream in (running mean), because holding
    /// every face's embedding for a large library is too much memory.</summary>
    public static IReadOnlyList<PersonCandidate> FindMain(IReadOnlyDictionary<long, List<FaceResult>> faces, int max = 12)
    {
        var clusters = new List<Cluster>();
        foreach (var (imageId, face) in faces.SelectMany(kv => kv.Value.Where(f => f.Embedding != null).Select(f => (kv.Key, f))).OrderByDescending(x => x.f.SizeOnPreview))
        {
            Cluster? best = null;
            double bestSim = ClusterMin;
            foreach (var cluster in clusters)
            {
                double sim = FaceRecognizer.Similarity(face.Embedding!, cluster.Centre);
                if (sim >= bestSim) { best = cluster; bestSim = sim; }
            }
            if (best == null) clusters.Add(best = new Cluster(face.Embedding!.Length));
            best.Add(imageId, face);
        }
        var picked = new List<Cluster>();
        foreach (var cluster in clusters.Where(c => c.Photos.Count >= 2).OrderByDescending(c => c.Photos.Count))
        {
            if (picked.Count == max) break;
            if (picked.All(s => FaceRecognizer.Similarity(s.Centre, cluster.Centre) < DuplicateMin)) picked.Add(cluster);
        }
        return picked.Select(c => c.ToCandidate()).ToList();
    }

    sealed class Cluster
    {
        readonly float[] _sum;
        (long Image, FaceResult Face, double Score)? _best;
        public Cluster(int length) { _sum = new float[length]; Centre = new float[length]; Photos = new HashSet<long>(); }
        public float[] Centre { get; }
        public HashSet<long> Photos { get; }

        public void Add(long imageId, FaceResult face)
        {
            float[] e = face.Embedding!;
            for (int i = 0; i < _sum.Length; i++) _sum[i] += e[i];
            Array.Copy(_sum, Centre, _sum.Length);
            FaceRecognizer.Normalise(Centre);
            Photos.Add(imageId);
            double score = Math.Min(face.SizeOnPreview, 400) / 400.0
                         + (face.EyeOpenness is >= FaceScoring.EyesClosedBelow ? 0.5 : 0)
                         + (face.Sharpness ?? 0) * 0.5
                         + (face.SizeOnPreview >= ShowableSize ? 1 : 0);
            if (_best == null || score > _best.Value.Score) _best = (imageId, face, score);
        }

        public PersonCandidate ToCandidate() => new((float[])Centre.Clone(), Photos.Count, _best!.Value.Image, _best.Value.Face);
    }

    /// <summary>A key person from one face, blended with the same person's other faces in the
    /// project. Returned unnamed; the caller offers it for confirmation: the user types a role,
    /// and nothing is saved without it. A key person may be anyone — the subject or someone
    /// standing beside them.</summary>
    public static KeyPerson FromFace(string role, float[] embedding, IReadOnlyDictionary<long, List<FaceResult>> faces)
    {
        var sum = (float[])embedding.Clone();
        foreach (var other in faces.Values.SelectMany(f => f))
        {
            float[]? e = other.Embedding;
            if (e != null && FaceRecognizer.Similarity(embedding, e) >= ClusterMin)
                for (int i = 0; i < sum.Length; i++) sum[i] += e[i];
        }
        FaceRecognizer.Normalise(sum);
        return new KeyPerson(role, sum);
    }
    /// <summary>What the key people are called for this project. Only a wedding is known to
    /// produce two roles; everything else keeps the general wording.</summary>
    public static (string First, string Second) Roles(string projectType)
        => projectType.Contains("wedding", StringComparison.OrdinalIgnoreCase) ? ("Bride", "Groom") : ("Main person", "Second person");
}
