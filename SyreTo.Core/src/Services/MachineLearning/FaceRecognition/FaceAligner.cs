/*
 * Builds a 112×112 face chip by fitting a rotation, uniform scale and translation that carries the
 * five detected landmarks onto a fixed template. AlignFace inverts that fit and pulls every chip
 * pixel from the source by bilinear interpolation. When the fitted matrix has no inverse, it
 * instead copies a plain 112×112 window centred on the landmarks. The class keeps no per-call
 * state; its only field is the static template.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SyreTo.Core.Services.MachineLearning.FaceRecognition;

/// <summary>
/// CPU-based alignment to the canonical ArcFace 112×112 similarity-transform template.
///
/// Algorithm:
///   Least-squares similarity transform from detected landmarks to the canonical template
///   → Inverse transform maps destination pixels into source space.
///   → Bilinear sampling for warping.
/// </summary>
public sealed class FaceAligner
{
    private const int ChipSize = 112;

    // Canonical ArcFace 112×112 landmark template.
    private static readonly PointF[] CanonicalLandmarks =
    [
        new(38.2946f, 51.6963f), // left eye
        new(73.5318f, 51.5014f), // right eye
        new(56.0252f, 71.7366f), // nose tip
        new(41.5493f, 92.3655f), // left mouth corner
        new(70.7299f, 92.2041f), // right mouth corner
    ];

    /// <summary>
    /// Returns a new <see cref="Image{Rgb24}"/> that is 112×112 Rgb24, aligned to ArcFace
    /// Canonical landmarks.
    /// </summary>
    /// <param name="source">Source image decoded using ImageSharp.</param>
    /// <param name="landmarks">5 detected facial landmarks.</param>
    public Image<Rgb24> AlignFace(Image<Rgb24> source, PointF[] landmarks)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(landmarks);
        // Landmark i is paired with template point i, so the caller must supply left eye, right
        // eye, nose tip, left mouth corner and right mouth corner in that order.
        if (landmarks.Length != 5)
            throw new ArgumentException("Exactly 5 landmarks required.", nameof(landmarks));

        // The forward transform maps source landmark coordinates into chip coordinates.
        var similarityTransform = EstimateSimilarityTransform(landmarks, CanonicalLandmarks);

        // Fallback if the transform cannot be inverted
        if (!Matrix3x2.Invert(similarityTransform, out var inverseTransform))
            return FallbackCrop(source, landmarks);

        return WarpBilinear(source, inverseTransform);
    }

    /// <summary>
    /// Estimates 4-DOF similarity matrix (rotation, scale, translation) via least-squares fit.
    /// </summary>
    private static Matrix3x2 EstimateSimilarityTransform(PointF[] src, PointF[] dst)
    {
        // Both point sets are centred on their centroids first, so the rotation and scale can be
        // solved without the translation.
        int n = src.Length;
        float sumSx = 0, sumSy = 0, sumDx = 0, sumDy = 0;

        for (int i = 0; i < n; i++)
        {
            sumSx += src[i].X;
            sumSy += src[i].Y;
            sumDx += dst[i].X;
            sumDy += dst[i].Y;
        }

        sumSx /= n;
        sumSy /= n;
        sumDx /= n;
        sumDy /= n;

        float num1 = 0, num2 = 0, den = 0;
        for (int i = 0; i < n; i++)
        {
            float sx = src[i].X - sumSx;
            float sy = src[i].Y - sumSy;
            float dx = dst[i].X - sumDx;
            float dy = dst[i].Y - sumDy;

            // num1 and num2 are the dot and cross terms between the centred pairs, and den is the
            // spread of the source points; together they give the closed-form least-squares
            // solution.
            num1 += sx * dx + sy * dy;
            num2 += sx * dy - sy * dx;
            den += sx * sx + sy * sy;
        }

        // den is near zero only when all five source landmarks practically coincide. The identity
        // is returned in that case; it inverts, so the warp copies the source's top-left 112×112
        // region unscaled.
        if (den < 1e-8f)
            return Matrix3x2.Identity;

        float a = num1 / den; // scale * cos(theta)
        float b = num2 / den; // scale * sin(theta)

        // The translation sends the source centroid onto the template centroid. With
        // System.Numerics row-vector transforms, the matrix below yields x' = a·x − b·y + tx and
        // y' = b·x + a·y + ty.
        float tx = sumDx - (a * sumSx - b * sumSy);
        float ty = sumDy - (b * sumSx + a * sumSy);

        // Matrix3x2 contains: (M11, M12), (M21, M22), and (M31, M32) translation
        return new Matrix3x2(a, b, -b, a, tx, ty);
    }

    private static Image<Rgb24> WarpBilinear(Image<Rgb24> src, Matrix3x2 invM)
    {
        var result = new Image<Rgb24>(ChipSize, ChipSize);
        int srcW = src.Width;
        int srcH = src.Height;

        result.ProcessPixelRows(src, (chipAccessor, srcAccessor) =>
        {
            for (int dy = 0; dy < ChipSize; dy++)
            {
                var dstRow = chipAccessor.GetRowSpan(dy);

                for (int dx = 0; dx < ChipSize; dx++)
                {
                    // Integer chip coordinates go through the inverse matrix to give a fractional
                    // position in the source, with no half-pixel offset.
                    var v = Vector2.Transform(new Vector2(dx, dy), invM);
                    float sx = v.X;
                    float sy = v.Y;

                    dstRow[dx] = BilinearSample(srcAccessor, sx, sy, srcW, srcH);
                }
            }
        });

        return result;
    }

    private static Rgb24 BilinearSample(
        PixelAccessor<Rgb24> accessor,
        float sx, float sy,
        int w, int h)
    {
        // Example: sx = 10.25, sy = 4.5 gives x0 = 10, x1 = 11, fx = 0.25, fy = 0.5. The corner
        // weights are then 0.375 top-left, 0.125 top-right, 0.375 bottom-left and 0.125
        // bottom-right.
        int x0 = (int)MathF.Floor(sx);
        int y0 = (int)MathF.Floor(sy);
        int x1 = x0 + 1;
        int y1 = y0 + 1;

        float fx = sx - x0;
        float fy = sy - y0;

        var tl = SampleClamped(accessor, x0, y0, w, h);
        var tr = SampleClamped(accessor, x1, y0, w, h);
        var bl = SampleClamped(accessor, x0, y1, w, h);
        var br = SampleClamped(accessor, x1, y1, w, h);

        // The four weights sum to 1, so each channel stays within 0..255 and the byte cast cannot
        // wrap.
        return new Rgb24(
            r: (byte)MathF.Round(tl.R * (1 - fx) * (1 - fy) + tr.R * fx * (1 - fy) + bl.R * (1 - fx) * fy + br.R * fx * fy),
            g: (byte)MathF.Round(tl.G * (1 - fx) * (1 - fy) + tr.G * fx * (1 - fy) + bl.G * (1 - fx) * fy + br.G * fx * fy),
            b: (byte)MathF.Round(tl.B * (1 - fx) * (1 - fy) + tr.B * fx * (1 - fy) + bl.B * (1 - fx) * fy + br.B * fx * fy));
    }

    private static Rgb24 SampleClamped(PixelAccessor<Rgb24> accessor, int x, int y, int w, int h)
    {
        // Positions outside the source repeat the nearest edge pixel instead of producing black
        // borders.
        x = Math.Clamp(x, 0, w - 1);
        y = Math.Clamp(y, 0, h - 1);
        return accessor.GetRowSpan(y)[x];
    }

    private static Image<Rgb24> FallbackCrop(Image<Rgb24> source, PointF[] landmarks)
    {
        // The window is centred on the mean of the five landmarks.
        float cx = landmarks.Average(p => p.X);
        float cy = landmarks.Average(p => p.Y);
        const int halfSize = ChipSize / 2;

        // Math.Max(0, …) keeps the clamp's upper bound at least 0, so Math.Clamp gets a valid
        // range even when the source is narrower or shorter than 112.
        int x0 = Math.Clamp((int)(cx - halfSize), 0, Math.Max(0, source.Width - ChipSize));
        int y0 = Math.Clamp((int)(cy - halfSize), 0, Math.Max(0, source.Height - ChipSize));

        var result = new Image<Rgb24>(ChipSize, ChipSize);
        source.ProcessPixelRows(result, (srcAcc, dstAcc) =>
        {
            for (int i = 0; i < ChipSize; i++)
            {
                var srcRow = srcAcc.GetRowSpan(y0 + i);
                var dstRow = dstAcc.GetRowSpan(i);
                srcRow.Slice(x0, ChipSize).CopyTo(dstRow);
            }
        });

        return result;
    }
}
