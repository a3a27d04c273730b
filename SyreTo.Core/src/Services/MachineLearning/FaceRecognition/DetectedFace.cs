/*
 * Init-only record describing one detected face: its bounding rectangle, a score, and landmark
 * points.
 */
using System;

namespace SyreTo.Core.Services.MachineLearning.FaceRecognition
{
    public sealed record DetectedFace
    {
        public SixLabors.ImageSharp.RectangleF Bounds { get; init; }
        public float Score { get; init; }
        /// <summary>
        /// Defaults to an empty array rather than null when no landmarks are set.
        /// </summary>
        public SixLabors.ImageSharp.PointF[] Landmarks { get; init; } = Array.Empty<SixLabors.ImageSharp.PointF>();
    }
}
