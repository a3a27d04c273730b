using System.Linq;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.PostProcessing;

/// <summary>
/// Service for clustering detected faces based on embedding similarity.
/// Uses a simple threshold-based algorithm for face recognition/grouping.
/// </summary>
public sealed class FaceClusteringService
{
    private readonly ILiveGalleryLogger _logger;

    /// <summary>
    /// Distance threshold for clustering (lower = stricter clustering).
    /// </summary>
    private readonly double _similarityThreshold;

    public FaceClusteringService(ILiveGalleryLogger logger, double similarityThreshold = 0.6)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _similarityThreshold = similarityThreshold;
    }

    /// <summary>
    /// Clusters faces by embedding similarity and returns a dictionary
    /// mapping face ID to assigned cluster ID.
    /// </summary>
    /// <param name="faceData">List of face embeddings with face IDs.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>Dictionary mapping FaceId to ClusterId assignments.</returns>
    public ValueTask<Dictionary<int, int>> ClusterFacesAsync(
        IList<FaceEmbeddingEntity> faceData,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(faceData);

        // Filter out faces with invalid encodings
        faceData = faceData.Where(f => f.Encoding != null && f.Encoding.Length > 0).ToList();

        return ValueTask.FromResult(SimpleThresholdClustering(faceData, _similarityThreshold));
    }

    private Dictionary<int, int> SimpleThresholdClustering(IList<FaceEmbeddingEntity> faceData, double threshold)
    {
        int clusterId = 0;
        var count = faceData.Count;
        // An empty or fully filtered list yields an empty dictionary and zero groups.
        var clusterAssignments = new int[count]; // -1 = unassigned

        // Initialize all as unassigned
        for (var i = 0; i < count; i++)
        {
            clusterAssignments[i] = -1;
        }

        for (var i = 0; i < count; i++)
        {
            // A face already pulled into an earlier group is skipped, so each face ends up in
            // exactly one group.
            if (clusterAssignments[i] != -1)
                continue;

            // Start new cluster with this face
            clusterAssignments[i] = clusterId;

            // Find similar faces within threshold distance
            for (var j = i + 1; j < count; j++)
            {
                if (clusterAssignments[j] == -1)
                {
                    // Each candidate is measured only against the group's starting face i, not
                    // against other members, so the result depends on input order. The value is a
                    // distance, so smaller means closer.
                    var similarity = EuclideanDistance(
                        faceData[i].Encoding.ToFloatArray(),
                        faceData[j].Encoding.ToFloatArray());

                    // With the default 0.6, a face at distance 0.6 from the starting face still
                    // joins the group.
                    if (similarity <= threshold)
                    {
                        clusterAssignments[j] = clusterId;
                    }
                }
            }

            // Group IDs run consecutively from 0, so after the loop clusterId equals the number of
            // groups.
            clusterId++;
        }

        // Map results to dictionary
        var result = new Dictionary<int, int>(count);
        for (var i = 0; i < count; i++)
        {
            // If two faces share a FaceId, the later one's group overwrites the earlier entry.
            result[faceData[i].FaceId] = clusterAssignments[i];
        }

        _logger.LogDebug($"[FaceClusteringService] Clustering complete: {count} faces into {clusterId} groups");

        return result;
    }

    /// <summary>
    /// Computes Euclidean distance between two float arrays.
    /// </summary>
    private static double EuclideanDistance(float[] a, float[] b)
    {
        var sum = 0.0;

        // The loop runs over the length of a, so b must be at least as long as a.
        for (var i = 0; i < a.Length; i++)
        {
            // For example, a = {0, 3} and b = {4, 0} gives 16 + 9 = 25, and the distance is 5.
            var diff = a[i] - b[i];
            sum += diff * diff;
        }

        return Math.Sqrt(sum);
    }

    /// <summary>
    /// Converts a float array to byte array using Buffer.BlockCopy (efficient).
    /// </summary>
    public static byte[] FloatArrayToByteArray(float[] floatArray)
    {
        // For example, a 128-float embedding becomes 512 bytes in the machine's native byte order.
        var byteArray = new byte[floatArray.Length * sizeof(float)];
        System.Buffer.BlockCopy(floatArray, 0, byteArray, 0, byteArray.Length);
        return byteArray;
    }

    /// <summary>
    /// Converts a byte array back to float array using Buffer.BlockCopy.
    /// </summary>
    public static float[] ByteArrayToFloatArray(byte[] byteArray)
    {
        // For example, 512 bytes give 128 floats.
        var floatArray = new float[byteArray.Length / sizeof(float)];
        System.Buffer.BlockCopy(byteArray, 0, floatArray, 0, byteArray.Length);
        return floatArray;
    }
}
