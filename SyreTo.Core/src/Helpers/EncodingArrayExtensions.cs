using SyreTo.Core.Services.PostProcessing;

namespace SyreTo.Core;

/// <summary>Face-encoding blobs: float[] embeddings stored as byte[] columns.</summary>
public static class EncodingArrayExtensions
{
    public static float[] ToFloatArray(this byte[] bytes) => FaceClusteringService.ByteArrayToFloatArray(bytes);

    public static byte[] ToByteArray(this float[] floats) => FaceClusteringService.FloatArrayToByteArray(floats);
}
