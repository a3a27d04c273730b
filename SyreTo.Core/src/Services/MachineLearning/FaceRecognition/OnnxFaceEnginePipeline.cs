/*
 * Runs face recognition on one image. ScrfdDetector finds faces in a detection file, then each box
 * and its landmarks are scaled into the source image. Each detection is filtered by score and then
 * by size, aligned by FaceAligner and encoded by ArcFaceEncoder. Every detection leaves a
 * FaceDetectionDiagnostic, and the counters are summed at the end. The pipeline owns both ONNX
 * sessions and releases them in Dispose.
 */
using System.Linq;

using SyreTo.Core.Logging;

using Microsoft.ML.OnnxRuntime;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SyreTo.Core.Services.MachineLearning.FaceRecognition;

/// <summary>
/// Thresholds and toggles for the single-image ONNX face pipeline.
/// </summary>
public sealed class FaceEngineRunOptions
{
    /// <summary>
    /// Minimum SCRFD score passed to non-max suppression.
    /// </summary>
    public float DetectionScoreThreshold { get; set; } = 0.35f;

    /// <summary>
    /// Minimum detection score for a face to be aligned and encoded.
    /// Detections below this score are rejected as low-score.
    /// </summary>
    public float AcceptanceScoreThreshold { get; set; } = 0.50f;

    /// <summary>
    /// IoU threshold for NMS (same family as SCRFD Python).
    /// </summary>
    public int MinimumFaceSizePx { get; set; } = 12;

    /// <summary>
    /// IoU threshold for NMS.
    /// </summary>
    public float NmsThreshold { get; set; } = 0.4f;

    /// <summary>
    /// When true, crops of accepted faces are written under
    /// <see cref="AcceptedCropsOutputDirectory"/>.
    /// </summary>
    public bool SaveAcceptedCrops { get; set; }

    /// <summary>
    /// Read only when SaveAcceptedCrops is true; an empty value then makes saving throw, and that
    /// face is recorded as an encoding failure.
    /// </summary>
    public string AcceptedCropsOutputDirectory { get; set; } = string.Empty;
}

/// <summary>
/// Per-detection outcome for logging and gates.
/// </summary>
public sealed class FaceDetectionDiagnostic
{
    public int Index { get; set; }
    public float Score { get; set; }
    /// <summary>
    /// Holds the box after scaling into source-image space, before clamping; it is not the
    /// detector's own coordinates.
    /// </summary>
    public RectangleF RawBounds { get; set; }
    public Rectangle ClampedBounds { get; set; }
    public bool Accepted { get; set; }
    public FaceRejectionReason RejectionReason { get; set; }
    public string CropPath { get; set; } = string.Empty;
    public int EmbeddingLength { get; set; }
    public bool EmbeddingIsFinite { get; set; }
    /// <summary>
    /// Close to 1 for a normal embedding, because the encoder unit-normalises its output. A value
    /// near 0 indicates a degenerate vector that was left unscaled.
    /// </summary>
    public double EmbeddingL2Norm { get; set; }
    public float[] Embedding { get; set; } = [];
}

public sealed class FaceEngineRunResult
{
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>SCRFD detections after postprocess + NMS (before alignment/encoding).</summary>
    public int RawDetectedCount { get; set; }

    /// <summary>Detections that completed alignment and embedding.</summary>
    public int AcceptedCount { get; set; }

    /// <summary>
    /// Counts every non-accepted detection: low score, tiny box, invalid crop and failed encoding.
    /// </summary>
    public int RejectedCount { get; set; }
    public int TinyRejectedCount { get; set; }
    public int LowScoreRejectedCount { get; set; }

    /// <summary>Smallest width among boxes rejected as too small, or 0 if none.</summary>
    public float MinTinyRejectedWidth { get; set; }

    public float MinTinyRejectedHeight { get; set; }
    public float MaxTinyRejectedWidth { get; set; }
    public float MaxTinyRejectedHeight { get; set; }

    public List<FaceDetectionDiagnostic> Detections { get; set; } = [];
}

/// <summary>
/// SCRFD → 112×112 alignment → ArcFace embedding for a single image.
/// </summary>
public sealed class OnnxFaceEnginePipeline : IDisposable
{
    private readonly ScrfdDetector _detector;
    private readonly ArcFaceEncoder _encoder;
    private readonly FaceAligner _aligner;
    private readonly ILiveGalleryLogger _logger;

    public OnnxFaceEnginePipeline(
        string detectionModelPath,
        string recognitionModelPath,
        SessionOptions sessionOptions,
        ILiveGalleryLogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detectionModelPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(recognitionModelPath);
        ArgumentNullException.ThrowIfNull(sessionOptions);
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
        // Both sessions are built from the same SessionOptions instance.
        _detector = new ScrfdDetector(detectionModelPath, sessionOptions, logger);
        _encoder = new ArcFaceEncoder(recognitionModelPath, sessionOptions, logger);
        _aligner = new FaceAligner();
    }

    /// <summary>
    /// Detects, aligns and encodes faces in a single image file, using the same file
    /// for detection and for crop extraction.
    /// </summary>
    public FaceEngineRunResult RunSingleImage(
        string imagePath,
        FaceEngineRunOptions options,
        CancellationToken cancellationToken)
    {
        return RunSingleImage(imagePath, imagePath, options, cancellationToken);
    }

    /// <summary>
    /// Detects faces on <paramref name="detectionImagePath"/> and aligns/encodes them from
    /// <paramref name="sourceImagePath"/>. When the two paths differ, the source image is
    /// auto-oriented and detections are scaled from detection space into source space.
    /// </summary>
    public FaceEngineRunResult RunSingleImage(
        string detectionImagePath,
        string sourceImagePath,
        FaceEngineRunOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detectionImagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceImagePath);
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(detectionImagePath))
            throw new FileNotFoundException("Detection image not found.", detectionImagePath);
        if (!File.Exists(sourceImagePath))
            throw new FileNotFoundException("Source image not found.", sourceImagePath);

        var result = new FaceEngineRunResult { ImagePath = sourceImagePath };
        // The floor of 1 means a zero or negative setting still rejects boxes that clamp to
        // nothing.
        int minSize = Math.Max(1, options.MinimumFaceSizePx);
        // Minimums start at float.MaxValue so the first tiny box replaces them; they are reported
        // as 0 if no box is tiny.
        float tinyWidthMin = float.MaxValue;
        float tinyHeightMin = float.MaxValue;
        float tinyWidthMax = 0f;
        float tinyHeightMax = 0f;

        // 1. Detect on the detection image
        IReadOnlyList<DetectedFace> faces = _detector.Detect(
            detectionImagePath, options.DetectionScoreThreshold, options.NmsThreshold);

        // This count comes from the detector after its own score threshold and NMS, before any
        // filtering done here.
        result.RawDetectedCount = faces.Count;

        // 2. Decode the source image
        using var image = Image.Load<Rgb24>(sourceImagePath);

        // Apply auto-orientation to the source image decode (only if distinct from detection file)
        if (!string.Equals(detectionImagePath, sourceImagePath, StringComparison.OrdinalIgnoreCase))
        {
            // Orientation correction is applied only to a separate source file. When one file
            // serves both roles, the pixels stay as stored, matching what the detector saw.
            image.Mutate(context => context.AutoOrient());
        }

        // 3. Determine scaling factor between the detection space and the source space
        float scaleX = 1f;
        float scaleY = 1f;
        // Paths are compared case-insensitively, so two spellings differing only in case are
        // treated as one file, with no orientation change and a scale of 1.
        if (!string.Equals(detectionImagePath, sourceImagePath, StringComparison.OrdinalIgnoreCase))
        {
            // Identify reads only the header, so the ratio compares the stored detection size with
            // the already auto-oriented source size. Example: detection 1000×750, source 4000×3000
            // gives scale 4, so box (100, 50, 30, 40) becomes (400, 200, 120, 160).
            var detInfo = Image.Identify(detectionImagePath);
            if (detInfo != null && detInfo.Width > 0 && detInfo.Height > 0)
            {
                scaleX = (float)image.Width / detInfo.Width;
                scaleY = (float)image.Height / detInfo.Height;
            }
        }

        for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            // Cancellation is checked before each face and outside the try below, so it propagates
            // instead of being logged as a failed encoding.
            cancellationToken.ThrowIfCancellationRequested();

            var face = faces[faceIndex];

            // Map raw bounds and landmarks into source pixel space for extraction
            var scaledBounds = face.Bounds;
            scaledBounds.X *= scaleX;
            scaledBounds.Y *= scaleY;
            scaledBounds.Width *= scaleX;
            scaledBounds.Height *= scaleY;

            var clampedBounds = ClampToImage(scaledBounds, image.Width, image.Height);

            var scaledLandmarks = new PointF[face.Landmarks.Length];
            for (int i = 0; i < face.Landmarks.Length; i++)
            {
                scaledLandmarks[i] = new PointF(
                    face.Landmarks[i].X * scaleX,
                    face.Landmarks[i].Y * scaleY);
            }

            // Every detection gets a diagnostic, whether it is accepted or rejected, so
            // Detections.Count always equals faces.Count.
            var diagnostic = new FaceDetectionDiagnostic
            {
                Index = faceIndex,
                Score = face.Score,
                RawBounds = scaledBounds,
                ClampedBounds = clampedBounds,
                Accepted = false,
                RejectionReason = FaceRejectionReason.None
            };

            // The score gate runs first. A detection scoring between DetectionScoreThreshold and
            // AcceptanceScoreThreshold, for example 0.40 with the defaults, counts only as low
            // score even if its box is also tiny.
            if (face.Score < options.AcceptanceScoreThreshold)
            {
                diagnostic.RejectionReason = FaceRejectionReason.LowScore;
                result.LowScoreRejectedCount++;
                result.Detections.Add(diagnostic);
                continue;
            }

            // Size is judged on the clamped box, so a face that lies mostly outside the image can
            // be rejected as tiny.
            if (clampedBounds.Width < minSize || clampedBounds.Height < minSize)
            {
                diagnostic.RejectionReason = FaceRejectionReason.TinyBox;
                result.TinyRejectedCount++;
                tinyWidthMin = Math.Min(tinyWidthMin, clampedBounds.Width);
                tinyHeightMin = Math.Min(tinyHeightMin, clampedBounds.Height);
                tinyWidthMax = Math.Max(tinyWidthMax, clampedBounds.Width);
                tinyHeightMax = Math.Max(tinyHeightMax, clampedBounds.Height);
                result.Detections.Add(diagnostic);
                continue;
            }

            if (clampedBounds.Width <= 0 || clampedBounds.Height <= 0)
            {
                diagnostic.RejectionReason = FaceRejectionReason.InvalidCrop;
                result.Detections.Add(diagnostic);
                continue;
            }

            try
            {
                // Alignment uses the scaled landmarks rather than the box; the box is used only
                // for the saved crop.
                using var chip = _aligner.AlignFace(image, scaledLandmarks);
                var embedding = _encoder.Encode(chip);
                diagnostic.EmbeddingLength = embedding.Length;
                // These checks are recorded for later gates but do not reject the face here.
                diagnostic.EmbeddingIsFinite = embedding.All(value => !float.IsNaN(value) && !float.IsInfinity(value));
                diagnostic.EmbeddingL2Norm = Math.Sqrt(embedding.Sum(value => value * value));
                diagnostic.Embedding = embedding;

                // The crop uses the clamped rectangle, so it always lies inside the image.
                using var crop = image.Clone(ctx => ctx.Crop(clampedBounds));
                if (options.SaveAcceptedCrops)
                {
                    if (string.Equals(detectionImagePath, sourceImagePath, StringComparison.OrdinalIgnoreCase))
                        crop.Mutate(context => context.AutoOrient());

                    // If saving throws, for example because no output directory is set, the catch
                    // below marks the face as failed even though its embedding fields are already
                    // filled in.
                    diagnostic.CropPath = SaveAcceptedCrop(
                        crop, sourceImagePath, faceIndex, options.AcceptedCropsOutputDirectory);
                }

                diagnostic.Accepted = true;
                result.Detections.Add(diagnostic);
            }
            catch (Exception ex)
            {
                // Any failure in alignment, encoding, cropping or saving rejects only this face;
                // the loop continues with the next detection.
                diagnostic.RejectionReason = FaceRejectionReason.EncodingFailed;
                result.Detections.Add(diagnostic);
                _logger.LogWarning(
                    $"[OnnxFaceEnginePipeline] Detection #{faceIndex} failed on {Path.GetFileName(sourceImagePath)}: {ex.Message}");
            }
        }

        // Accepted and rejected counts are derived from the diagnostics rather than from separate
        // counters, so the two always sum to the number of detections.
        result.AcceptedCount = result.Detections.Count(detection => detection.Accepted);
        result.RejectedCount = result.Detections.Count - result.AcceptedCount;
        // Without the TinyRejectedCount guard, an image with no tiny boxes would report
        // float.MaxValue as its minimum width and height.
        result.MinTinyRejectedWidth = result.TinyRejectedCount > 0 ? tinyWidthMin : 0f;
        result.MinTinyRejectedHeight = result.TinyRejectedCount > 0 ? tinyHeightMin : 0f;
        result.MaxTinyRejectedWidth = result.TinyRejectedCount > 0 ? tinyWidthMax : 0f;
        result.MaxTinyRejectedHeight = result.TinyRejectedCount > 0 ? tinyHeightMax : 0f;

        _logger.LogInformation(
            $"[OnnxFaceEnginePipeline] {Path.GetFileName(sourceImagePath)} detected={result.RawDetectedCount}, accepted={result.AcceptedCount}, rejected={result.RejectedCount}");
        return result;
    }

    private static Rectangle ClampToImage(RectangleF bounds, int imageWidth, int imageHeight)
    {
        // The int cast truncates toward zero and Math.Ceiling rounds the far edge up, so the box
        // can only grow to whole pixels before clipping. Example: X = −5.5, Width = 20.2 gives x =
        // 0 and right = 15, so width = 15.
        int x = Math.Max(0, (int)bounds.X);
        int y = Math.Max(0, (int)bounds.Y);
        int right = Math.Min(imageWidth, (int)Math.Ceiling(bounds.X + bounds.Width));
        int bottom = Math.Min(imageHeight, (int)Math.Ceiling(bounds.Y + bounds.Height));
        // Width and height floor at 0 when the box lies entirely outside the image.
        int width = Math.Max(0, right - x);
        int height = Math.Max(0, bottom - y);
        return new Rectangle(x, y, width, height);
    }

    private static string SaveAcceptedCrop(
        Image<Rgb24> crop,
        string sourceImagePath,
        int faceIndex,
        string outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException(
                "AcceptedCropsOutputDirectory must be set when SaveAcceptedCrops is true.",
                nameof(outputDirectory));
        }

        // Directory.CreateDirectory also creates any missing parent folders.
        if (!Directory.Exists(outputDirectory))
            Directory.CreateDirectory(outputDirectory);

        string sourceName = Path.GetFileNameWithoutExtension(sourceImagePath);
        // The random GUID keeps repeated runs from overwriting earlier crops of the same face
        // index.
        string name = $"direct_face_{sourceName}_{faceIndex}_{Guid.NewGuid():N}.jpg";
        string cropPath = Path.Combine(outputDirectory, name);
        using var outputStream = new FileStream(cropPath, FileMode.Create, FileAccess.Write, FileShare.None);
        crop.Save(outputStream, new JpegEncoder { Quality = 90 });
        return cropPath;
    }

    /// <summary>
    /// The aligner holds no unmanaged resources, so only the two inference sessions are released.
    /// </summary>
    public void Dispose()
    {
        _detector.Dispose();
        _encoder.Dispose();
    }
}
