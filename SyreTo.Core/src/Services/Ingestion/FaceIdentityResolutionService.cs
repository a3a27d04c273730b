/*
 * Matches detected face boxes to named person regions stored in image metadata by their overlap
 * ratio (intersection over union), and writes the best-matching name onto copies of the faces. The
 * overload without a size first works out the image dimensions, from metadata width and height
 * values or else from how far the faces reach, and then calls the sized overload. The sized
 * overload pairs each XMP-WLPG region's rectangle with its display name by region index and scales
 * the normalized rectangle to pixels. It then gives each face the name of the region it overlaps
 * most, if that overlap reaches the threshold. The class also runs as a pipeline service whose
 * filter selects images that facial recognition has already handled successfully.
 */
using System.Collections.Concurrent;
using System.Globalization;
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.Services.Ingestion;

public sealed class FaceIdentityResolutionService : PhotoProcessingServiceBase, IPhotoProcessingService
{
    private const string FacialRecognitionServiceName = "FacialRecognitionService";
    private const string IdentityResolutionServiceName = "FaceIdentityResolutionService";
    /// <summary>
    /// Default minimum overlap ratio a face and a region must share before the region's name is
    /// suggested; both overloads reject values outside 0 to 1.
    /// </summary>
    private const float DefaultMinimumIouThreshold = 0.15f;

    public FaceIdentityResolutionService(
        IImageRepository imageRepository,
        LiveGallerySettings settings,
        ILiveGalleryLogger logger,
        CancellationToken cancellationToken)
        : base(imageRepository, settings, logger, cancellationToken)
    {
        // Written once per instance, when it is constructed, so the thresholds in effect show up
        // in the log.
        Logger.LogInformation(
            $"[FaceIdentityResolutionService] Startup tuning | IdentityMetric=EuclideanDistance | FaceIdentityMatchingThreshold={settings.FaceIdentityMatchingThreshold:F2} | FaceClusteringDistanceThreshold={settings.FaceClusteringDistanceThreshold:F2}");
    }

    /// <summary>
    /// An image qualifies once it has a successful facial recognition result. It drops out as soon
    /// as it has any result from this service, whether that result succeeded or failed.
    /// </summary>
    public override System.Linq.Expressions.Expression<Func<ImageEntity, bool>> WorkFilterPredicate =>
        image =>
            image.ImageProcessingServiceResults.Any(result =>
                result.ImageProcessingService != null &&
                result.ImageProcessingService.ServiceName == FacialRecognitionServiceName &&
                result.Success) &&
            !image.ImageProcessingServiceResults.Any(result =>
                result.ImageProcessingService != null &&
                result.ImageProcessingService.ServiceName == IdentityResolutionServiceName);

    /// <summary>
    /// Builds one successful result per work item, carrying the item's id and source directory, and
    /// returns them as an already completed task; a null list throws. The ConcurrentBag does not
    /// keep order, so results need not follow the input order.
    /// </summary>
    public override Task<IEnumerable<IPhotoProcessingResult>> DoWorkAsync(List<ImageEntity> workItems)
    {
        ArgumentNullException.ThrowIfNull(workItems);

        ConcurrentBag<IPhotoProcessingResult> results = [];
        foreach (ImageEntity workItem in workItems)
        {
            FaceIdentityResolutionResult result = new()
            {
                WorkItemId = workItem.Id,
                MediaSourceDirectoryEntityId = workItem.MediaSourceDirectoryEntityId,
                Success = true,
                Notes = "Face identity resolution placeholder completed."
            };
            result.StopProcessingTimer();
            results.Add(result);
        }

        return Task.FromResult<IEnumerable<IPhotoProcessingResult>>(results.ToList());
    }

    public override IPhotoProcessingResult ProcessPhoto(string filename)
    {
        FaceIdentityResolutionResult result = new()
        {
            Success = true,
            Notes = "Face identity resolution placeholder completed."
        };
        result.StopProcessingTimer();
        return result;
    }

    protected override ValueTask<IPhotoProcessingResult> ProcessWorkItemAsync(ImageEntity workItem, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, before the result is built; after that the method
        // completes synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        FaceIdentityResolutionResult result = new()
        {
            WorkItemId = workItem.Id,
            MediaSourceDirectoryEntityId = workItem.MediaSourceDirectoryEntityId,
            Success = true,
            Notes = "Face identity resolution placeholder completed."
        };
        result.StopProcessingTimer();
        return ValueTask.FromResult<IPhotoProcessingResult>(result);
    }

    /// <summary>
    /// Associates detected faces with the existing WLPG PersonDisplayName when overlap is sufficient.
    /// </summary>
    public IReadOnlyList<FaceRegion> ResolveSuggestedWLPGPersonNames(
        MetaDataResult metaDataResult,
        FacialRecognitionResult facialRecognitionResult,
        float minimumIouThreshold = DefaultMinimumIouThreshold)
    {
        ArgumentNullException.ThrowIfNull(metaDataResult);
        ArgumentNullException.ThrowIfNull(facialRecognitionResult);

        // Checked here as well, so an invalid threshold throws even when the early return below is
        // taken.
        if (minimumIouThreshold < 0f || minimumIouThreshold > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumIouThreshold));
        }

        if (!TryResolveImageDimensions(
                metaDataResult.MetaDataItems,
                facialRecognitionResult.Faces,
                out int imageWidth,
                out int imageHeight))
        {
            // Without a size the normalized rectangles cannot be scaled, so the faces come back as
            // plain copies with no new suggestions.
            return CloneFaces(facialRecognitionResult.Faces);
        }

        return ResolveSuggestedWLPGPersonNames(
            metaDataResult,
            facialRecognitionResult,
            imageWidth,
            imageHeight,
            minimumIouThreshold);
    }

    /// <summary>
    /// Associates detected faces with existing WLPG PersonDisplayName values using normalized WLPG rectangles.
    /// </summary>
    public IReadOnlyList<FaceRegion> ResolveSuggestedWLPGPersonNames(
        MetaDataResult metaDataResult,
        FacialRecognitionResult facialRecognitionResult,
        int imageWidth,
        int imageHeight,
        float minimumIouThreshold = DefaultMinimumIouThreshold)
    {
        ArgumentNullException.ThrowIfNull(metaDataResult);
        ArgumentNullException.ThrowIfNull(facialRecognitionResult);
        if (imageWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageWidth));
        }
        if (imageHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageHeight));
        }
        if (minimumIouThreshold < 0f || minimumIouThreshold > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumIouThreshold));
        }

        // Working on clones means suggested names never touch the caller's
        // FacialRecognitionResult; every return path hands back copies.
        List<FaceRegion> faces = CloneFaces(facialRecognitionResult.Faces);
        if (faces.Count == 0)
        {
            return faces;
        }

        // Example: a rectangle "0.25, 0.1, 0.5, 0.4" in a 1000x800 image becomes Left 250, Top 80,
        // Width 500 and Height 320 pixels.
        List<WlpgRegion> wlpgRegions = ParseWlpgRegions(metaDataResult.MetaDataItems, imageWidth, imageHeight);
        if (wlpgRegions.Count == 0)
        {
            return faces;
        }

        foreach (FaceRegion face in faces)
        {
            WlpgRegion? bestMatch = null;
            float bestIoU = 0f;

            // The strict comparison keeps the first, lowest-index region on a tie. Because bestIoU
            // starts at 0, a region with no overlap is never chosen.
            foreach (WlpgRegion region in wlpgRegions)
            {
                float iou = ComputeIoU(face, region);
                if (iou <= bestIoU)
                {
                    continue;
                }

                bestIoU = iou;
                bestMatch = region;
            }

            // A weak match leaves the face's existing suggestion, copied from the input, in place.
            // Example: with the default 0.15, a best overlap of 0.12 is skipped.
            if (bestMatch is null || bestIoU < minimumIouThreshold)
            {
                continue;
            }

            face.SuggestedWLPGPersonName = bestMatch.PersonDisplayName;
        }

        return faces;
    }

    /// <summary>
    /// Takes metadata dimensions first. Otherwise it uses the furthest right and bottom edges of
    /// the faces, which is only a lower bound, since faces need not touch the image edges. Example:
    /// faces (10,20,100,120) and (300,50,80,90) give width max(110,380)=380 and height
    /// max(140,140)=140.
    /// </summary>
    private static bool TryResolveImageDimensions(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        IReadOnlyCollection<FaceRegion> faces,
        out int imageWidth,
        out int imageHeight)
    {
        if (TryResolveImageDimensionsFromMetadata(metadataItems, out imageWidth, out imageHeight))
        {
            return true;
        }

        int inferredWidth = 0;
        int inferredHeight = 0;

        foreach (FaceRegion face in faces)
        {
            int right = face.X + face.Width;
            int bottom = face.Y + face.Height;
            if (right > inferredWidth)
            {
                inferredWidth = right;
            }
            if (bottom > inferredHeight)
            {
                inferredHeight = bottom;
            }
        }

        // An empty face list, or faces that reach no positive extent, leaves the size unresolved.
        if (inferredWidth <= 0 || inferredHeight <= 0)
        {
            imageWidth = 0;
            imageHeight = 0;
            return false;
        }

        imageWidth = inferredWidth;
        imageHeight = inferredHeight;
        return true;
    }

    /// <summary>
    /// Any key containing "width" or "height", in any case, counts, and the largest value parsed
    /// for each wins, so a smaller value such as a thumbnail size cannot shrink the result. A key
    /// containing both words updates both.
    /// </summary>
    private static bool TryResolveImageDimensionsFromMetadata(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        out int imageWidth,
        out int imageHeight)
    {
        imageWidth = 0;
        imageHeight = 0;

        foreach (MetaDataItem item in metadataItems)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Value))
            {
                continue;
            }

            string key = item.Key ?? string.Empty;
            bool isWidth = key.IndexOf("width", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isHeight = key.IndexOf("height", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isWidth && !isHeight)
            {
                continue;
            }

            if (!TryParseFirstPositiveInteger(item.Value, out int parsed))
            {
                continue;
            }

            if (isWidth && parsed > imageWidth)
            {
                imageWidth = parsed;
            }

            if (isHeight && parsed > imageHeight)
            {
                imageHeight = parsed;
            }
        }

        // Both values must be found. If only one is found, the caller moves on to the face-based
        // fallback, which overwrites both outputs.
        return imageWidth > 0 && imageHeight > 0;
    }

    /// <summary>
    /// Takes the first run of digits anywhere in the text. For example, "4032 pixels" gives 4032
    /// and "Size: 12.5" gives 12. A run of zeros, or one too large for int, returns false.
    /// </summary>
    private static bool TryParseFirstPositiveInteger(string text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        int start = -1;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsDigit(text[i]))
            {
                start = i;
                break;
            }
        }

        if (start < 0)
        {
            return false;
        }

        int end = start;
        while (end < text.Length && char.IsDigit(text[end]))
        {
            end++;
        }

        string digits = text[start..end];
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    /// <summary>
    /// Only the listed properties are copied; any other FaceRegion property keeps its default on
    /// the clone.
    /// </summary>
    private static List<FaceRegion> CloneFaces(IReadOnlyCollection<FaceRegion> faces)
    {
        List<FaceRegion> clones = new(faces.Count);
        foreach (FaceRegion face in faces)
        {
            FaceRegion clone = new()
            {
                X = face.X,
                Y = face.Y,
                Width = face.Width,
                Height = face.Height,
                Yaw = face.Yaw,
                Pitch = face.Pitch,
                Roll = face.Roll,
                Encoding = face.Encoding,
                PersonId = face.PersonId,
                ClusterId = face.ClusterId,
                PersonName = face.PersonName,
                SuggestedWLPGPersonName = face.SuggestedWLPGPersonName,
                CroppedFaceImagePath = face.CroppedFaceImagePath
            };
            clones.Add(clone);
        }

        return clones;
    }

    private static List<WlpgRegion> ParseWlpgRegions(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        int imageWidth,
        int imageHeight)
    {
        // A region's rectangle and its name arrive as separate metadata items that share the index
        // in their keys. They are gathered into two maps and joined afterwards; when a key
        // repeats, the last value is kept.
        Dictionary<int, string> rectangles = [];
        Dictionary<int, string> personNames = [];

        foreach (MetaDataItem item in metadataItems)
        {
            if (!string.Equals(item.Group, "XMP-WLPG", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryExtractRegionIndex(item.Key, out int index))
            {
                continue;
            }

            // Matched by the key's suffix. For example, a key ending in
            // "MPRI:Regions[2]/MPReg:Rectangle" is stored under index 2.
            if (item.Key.EndsWith("/MPReg:Rectangle", StringComparison.OrdinalIgnoreCase))
            {
                rectangles[index] = item.Value;
                continue;
            }

            if (item.Key.EndsWith("/MPReg:PersonDisplayName", StringComparison.OrdinalIgnoreCase))
            {
                personNames[index] = item.Value;
            }
        }

        List<WlpgRegion> regions = [];
        // A region is kept only if it has both a non-blank name and a rectangle that parses; a
        // name without a rectangle is dropped. Ascending index order decides which region wins a
        // tie during matching.
        foreach (int index in rectangles.Keys.OrderBy(index => index))
        {
            if (!personNames.TryGetValue(index, out string? personDisplayName) ||
                string.IsNullOrWhiteSpace(personDisplayName))
            {
                continue;
            }

            if (!TryParseNormalizedRectangle(rectangles[index], out float left, out float top, out float normalizedWidth, out float normalizedHeight))
            {
                continue;
            }

            WlpgRegion region = new()
            {
                Index = index,
                PersonDisplayName = personDisplayName.Trim(),
                Left = left * imageWidth,
                Top = top * imageHeight,
                Width = normalizedWidth * imageWidth,
                Height = normalizedHeight * imageHeight
            };
            regions.Add(region);
        }

        return regions;
    }

    /// <summary>
    /// Reads the text between "MPRI:Regions[" and the next "]" as an integer. An empty index like
    /// "Regions[]" fails the position check, while a signed value such as "-1" parses successfully.
    /// </summary>
    private static bool TryExtractRegionIndex(string key, out int regionIndex)
    {
        const string marker = "MPRI:Regions[";
        int start = key.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            regionIndex = -1;
            return false;
        }

        int indexStart = start + marker.Length;
        int indexEnd = key.IndexOf(']', indexStart);
        if (indexEnd <= indexStart)
        {
            regionIndex = -1;
            return false;
        }

        return int.TryParse(
            key[indexStart..indexEnd],
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out regionIndex);
    }

    /// <summary>
    /// Expects comma-separated left, top, width and height fractions, and ignores any fields after
    /// the fourth. Width and height must be positive, while left and top only need to parse.
    /// </summary>
    private static bool TryParseNormalizedRectangle(string? rawRectangle, out float left, out float top, out float width, out float height)
    {
        left = 0f;
        top = 0f;
        width = 0f;
        height = 0f;

        if (string.IsNullOrWhiteSpace(rawRectangle))
        {
            return false;
        }

        string[] parts = rawRectangle.Split(
            ',',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4)
        {
            return false;
        }

        bool parsedLeft = float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left);
        bool parsedTop = float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top);
        bool parsedWidth = float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width);
        bool parsedHeight = float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height);
        if (!parsedLeft || !parsedTop || !parsedWidth || !parsedHeight)
        {
            return false;
        }

        return width > 0 && height > 0;
    }

    /// <summary>
    /// Example: a face at (0,0,100,100) and a region at (50,0,100,100) intersect in 50x100=5000.
    /// Their union is 10000+10000-5000=15000, so the result is about 0.333. Boxes that do not
    /// overlap give 0.
    /// </summary>
    private static float ComputeIoU(FaceRegion face, WlpgRegion region)
    {
        float faceLeft = face.X;
        float faceTop = face.Y;
        float faceRight = face.X + face.Width;
        float faceBottom = face.Y + face.Height;

        float regionLeft = region.Left;
        float regionTop = region.Top;
        float regionRight = region.Left + region.Width;
        float regionBottom = region.Top + region.Height;

        float intersectionLeft = Math.Max(faceLeft, regionLeft);
        float intersectionTop = Math.Max(faceTop, regionTop);
        float intersectionRight = Math.Min(faceRight, regionRight);
        float intersectionBottom = Math.Min(faceBottom, regionBottom);

        float intersectionWidth = Math.Max(0f, intersectionRight - intersectionLeft);
        float intersectionHeight = Math.Max(0f, intersectionBottom - intersectionTop);
        float intersectionArea = intersectionWidth * intersectionHeight;
        if (intersectionArea <= 0f)
        {
            return 0f;
        }

        // Negative sizes are clamped to zero, and the union check below guards the division
        // against a zero or negative denominator.
        float faceArea = Math.Max(0f, face.Width) * Math.Max(0f, face.Height);
        float regionArea = Math.Max(0f, region.Width) * Math.Max(0f, region.Height);
        float unionArea = faceArea + regionArea - intersectionArea;
        if (unionArea <= 0f)
        {
            return 0f;
        }

        return intersectionArea / unionArea;
    }

    /// <summary>
    /// Pixel-space rectangle for one metadata region, built by ParseWlpgRegions, holding the
    /// region's index and its trimmed display name.
    /// </summary>
    private sealed class WlpgRegion
    {
        public int Index { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public string PersonDisplayName { get; set; } = string.Empty;
    }
}
