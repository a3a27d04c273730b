/*
 * Holds face embeddings in a list and groups them greedily by Euclidean distance. Each unvisited
 * embedding starts a group and takes every later unvisited embedding closer to it than the
 * threshold.
 */
using System;
using System.Collections.Generic;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services;

public class InMemoryFaceEmbeddingStore
{
    /// <summary>
    /// GetAllEmbeddings returns a new list holding the same references, but callers can still
    /// change this public list directly.
    /// </summary>
    public List<FaceEmbedding> Embeddings = [];

    public void AddEmbedding(FaceEmbedding embedding)
    {
        if (embedding == null)
            throw new ArgumentNullException(nameof(embedding));
        Embeddings.Add(embedding);
    }

    public List<FaceEmbedding> GetAllEmbeddings()
    {
        return new List<FaceEmbedding>(Embeddings);
    }

    // Simple clustering by Euclidean distance threshold
    public List<List<FaceEmbedding>> GroupBySimilarity(float distanceThreshold)
    {
        List<List<FaceEmbedding>> groups = [];
        // Marks embeddings already placed so that each one lands in exactly one group. An empty
        // store yields no groups.
        bool[] visited = new bool[Embeddings.Count];

        for (int i = 0; i < Embeddings.Count; i++)
        {
            if (visited[i])
                continue;

            List<FaceEmbedding> group = [Embeddings[i]];
            visited[i] = true;

            for (int j = i + 1; j < Embeddings.Count; j++)
            {
                // Distance is measured only to the group's first member and must be strictly below
                // the threshold, so results depend on list order. With threshold 1, where A–B is
                // 0.8, B–C is 0.8 and A–C is 1.6, the groups are {A,B} and {C}.
                if (!visited[j] &&
                    CalculateEuclideanDistance(Embeddings[i].Encoding, Embeddings[j].Encoding) < distanceThreshold)
                {
                    group.Add(Embeddings[j]);
                    visited[j] = true;
                }
            }
            groups.Add(group);
        }
        return groups;
    }

    private double CalculateEuclideanDistance(float[] embedding1, float[] embedding2)
    {
        // A length mismatch throws and aborts the whole grouping call.
        if (embedding1.Length != embedding2.Length)
            throw new ArgumentException("Embeddings must have the same length.");

        double sum = 0;
        for (int i = 0; i < embedding1.Length; i++)
        {
            double diff = embedding1[i] - embedding2[i];
            sum += diff * diff;
        }
        return Math.Sqrt(sum);
    }
}
