namespace PelvaDex.Core.Faces;

/// <summary>Compares face embeddings.</summary>
public static class FaceRecognizer
{
    /// <summary>Cosine similarity of two embeddings: 1 for the same direction, 0 for unrelated.</summary>
    public static double Similarity(float[] a, float[] b)
    {
        var length = Math.Min(a.Length, b.Length);
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        return normA == 0 || normB == 0 ? 0 : dot / Math.Sqrt(normA * normB);
    }

    /// <summary>Scales an embedding to unit length, in place.</summary>
    public static void Normalise(float[] v)
    {
        double sum = 0;
        foreach (var x in v) sum += x * x;
        if (sum == 0) return;
        var scale = (float)(1 / Math.Sqrt(sum));
        for (var i = 0; i < v.Length; i++) v[i] *= scale;
    }
}
