/*
 * Immutable records pairing a face embedding with a role or its source image.
 */
namespace PelvaDex.Core.Faces;

public sealed record KeyPerson(string Role, float[] Embedding);

public sealed record PersonCandidate(float[] Embedding, int Photos, long ImageId, FaceResult Face);
