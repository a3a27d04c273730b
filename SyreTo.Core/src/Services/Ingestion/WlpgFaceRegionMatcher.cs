/*
 * Attaches person names from Windows Photo Gallery XMP region metadata to detected faces.
 * ApplyWlpgNames first finds an image size, from metadata keys containing "width" or "height", or
 * else from the extent of the faces. It then parses indexed region rectangles and names and scales
 * their normalized coordinates to pixels. Each face gets the name of the region with the highest
 * intersection-over-union if that value reaches the threshold. Faces with no qualifying region
 * keep whatever name they already had, and one region may be matched to several faces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Matches Windows Photo Gallery metadata (XMP-WLPG) person names to Windows FaceDetector
/// regions using bounding-box overlap after converting normalized WLPG coordinates to pixels.
/// </summary>
internal static class WlpgFaceRegionMatcher
{
    /// <summary>
    /// Two 100x100 boxes offset by 50 pixels horizontally overlap 5,000 of a 15,000 union, an IoU
    /// of about 0.33, which passes.
    /// </summary>
    private const float DefaultMinimumIouThreshold = 0.15f;

    internal static void ApplyWlpgNames(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        IReadOnlyCollection<FaceRegion> faces,
        float minimumIouThreshold = DefaultMinimumIouThreshold)
    {
        // Each early return leaves every face untouched.
        if (faces.Count == 0)
            return;

        if (!TryResolveImageDimensions(metadataItems, faces, out var imageWidth, out var imageHeight))
            return;

        var regions = ParseWlpgRegions(metadataItems, imageWidth, imageHeight);
        if (regions.Count == 0)
            return;

        foreach (var face in faces)
        {
            WlpgRegion? bestMatch = null;
            float bestIoU = 0f;

            // The strict greater-than means the first region with the top IoU wins ties, in
            // ascending index order. A face overlapping no region keeps bestMatch null.
            foreach (var region in regions)
            {
                var iou = ComputeIoU(face, region);
                if (iou > bestIoU)
                {
                    bestIoU = iou;
                    bestMatch = region;
                }
            }

            if (bestMatch is not null && bestIoU >= minimumIouThreshold)
                face.SuggestedWLPGPersonName = bestMatch.PersonDisplayName;
        }
    }

    /// <summary>
    /// Metadata dimensions win when both are found. The fallback takes the largest right and bottom
    /// edges among faces, so faces at (10,20,100,80) and (300,50,60,60) give 360x110.
    /// </summary>
    internal static bool TryResolveImageDimensions(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        IReadOnlyCollection<FaceRegion> faces,
        out int imageWidth,
        out int imageHeight)
    {
        if (TryResolveImageDimensionsFromMetadata(metadataItems, out imageWidth, out imageHeight))
            return true;

        var maxRight = 0;
        var maxBottom = 0;
        foreach (var face in faces)
        {
            var right = face.X + face.Width;
            var bottom = face.Y + face.Height;
            if (right > maxRight) maxRight = right;
            if (bottom > maxBottom) maxBottom = bottom;
        }

        if (maxRight <= 0 || maxBottom <= 0)
        {
            imageWidth = 0;
            imageHeight = 0;
            return false;
        }

        imageWidth = maxRight;
        imageHeight = maxBottom;
        return true;
    }

    internal static List<WlpgRegion> ParseWlpgRegions(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        int imageWidth,
        int imageHeight)
    {
        var rectanglesByIndex = new Dictionary<int, string>();
        var namesByIndex = new Dictionary<int, string>();

        foreach (var item in metadataItems)
        {
            // Only XMP-WLPG items whose key contains a region index and ends with a rectangle or
            // display-name suffix are kept. A later item with the same index and suffix overwrites
            // an earlier one.
            if (!string.Equals(item.Group, "XMP-WLPG", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!TryExtractRegionIndex(item.Key, out var regionIndex))
                continue;

            if (item.Key.EndsWith("/MPReg:Rectangle", StringComparison.OrdinalIgnoreCase))
                rectanglesByIndex[regionIndex] = item.Value;
            else if (item.Key.EndsWith("/MPReg:PersonDisplayName", StringComparison.OrdinalIgnoreCase))
                namesByIndex[regionIndex] = item.Value;
        }

        var result = new List<WlpgRegion>();
        // A region is emitted only when it has both a parseable rectangle and a non-blank name.
        // For example, "0.25,0.1,0.5,0.4" on a 2000x1000 image becomes Left 500, Top 100, Width
        // 1000, Height 400.
        foreach (var kvp in rectanglesByIndex.OrderBy(k => k.Key))
        {
            if (!namesByIndex.TryGetValue(kvp.Key, out var personName) || string.IsNullOrWhiteSpace(personName))
                continue;

            if (!TryParseNormalizedRectangle(kvp.Value, out var left, out var top, out var width, out var height))
                continue;

            result.Add(new WlpgRegion
            {
                Index = kvp.Key,
                PersonDisplayName = personName.Trim(),
                Left = left * imageWidth,
                Top = top * imageHeight,
                Width = width * imageWidth,
                Height = height * imageHeight
            });
        }

        return result;
    }

    private static bool TryResolveImageDimensionsFromMetadata(
        IReadOnlyCollection<MetaDataItem> metadataItems,
        out int imageWidth,
        out int imageHeight)
    {
        imageWidth = 0;
        imageHeight = 0;

        // Keeps the largest positive integer among all keys containing "width" and, separately,
        // "height"; a key containing both counts for both. A value such as "4000 pixels" reads as
        // 4000.
        foreach (var item in metadataItems)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Value))
                continue;

            var key = item.Key ?? string.Empty;
            var isWidthKey = key.IndexOf("width", StringComparison.OrdinalIgnoreCase) >= 0;
            var isHeightKey = key.IndexOf("height", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isWidthKey && !isHeightKey)
                continue;

            if (!TryParseFirstPositiveInteger(item.Value, out var value))
                continue;

            if (isWidthKey && value > imageWidth)
                imageWidth = value;

            if (isHeightKey && value > imageHeight)
                imageHeight = value;
        }

        return imageWidth > 0 && imageHeight > 0;
    }

    /// <summary>
    /// Reads the integer between "MPRI:Regions[" and the next ']' anywhere in the key, so
    /// ".../MPRI:Regions[2]/MPReg:Rectangle" gives 2. Empty brackets, a missing ']' or non-integer
    /// contents fail.
    /// </summary>
    private static bool TryExtractRegionIndex(string key, out int regionIndex)
    {
        var regionsStartToken = "MPRI:Regions[";
        var regionsStart = key.IndexOf(regionsStartToken, StringComparison.OrdinalIgnoreCase);
        if (regionsStart < 0)
        {
            regionIndex = -1;
            return false;
        }

        var valueStart = regionsStart + regionsStartToken.Length;
        var valueEnd = key.IndexOf(']', valueStart);
        if (valueEnd <= valueStart)
        {
            regionIndex = -1;
            return false;
        }

        return int.TryParse(key[valueStart..valueEnd], NumberStyles.Integer, CultureInfo.InvariantCulture, out regionIndex);
    }

    private static bool TryParseNormalizedRectangle(
        string rawRectangle,
        out float left,
        out float top,
        out float width,
        out float height)
    {
        left = 0f;
        top = 0f;
        width = 0f;
        height = 0f;

        if (string.IsNullOrWhiteSpace(rawRectangle))
            return false;

        // At least four parts are needed, and extra parts are ignored. All four must parse with
        // invariant culture, and width and height must be positive while left and top may be any
        // value.
        var parts = rawRectangle.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 4)
            return false;

        return
            float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left) &&
            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top) &&
            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width) &&
            float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height) &&
            width > 0f &&
            height > 0f;
    }

    /// <summary>
    /// Reads only the first run of digits, so "6000 x 4000" gives 6000 and "-5" gives 5. Zero, or a
    /// run too long for an int, fails.
    /// </summary>
    private static bool TryParseFirstPositiveInteger(string text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var startIndex = -1;
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsDigit(text[i]))
            {
                startIndex = i;
                break;
            }
        }

        if (startIndex < 0)
            return false;

        var endIndex = startIndex;
        while (endIndex < text.Length && char.IsDigit(text[endIndex]))
            endIndex++;

        if (!int.TryParse(text[startIndex..endIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return false;

        return value > 0;
    }

    /// <summary>
    /// A face at (0,0,100,100) against a region at (50,0,100,100) has an intersection of
    /// 50x100=5,000 and a union of 15,000, giving about 0.33. Negative sizes are clamped to zero
    /// area.
    /// </summary>
    internal static float ComputeIoU(FaceRegion face, WlpgRegion region)
    {
        var left = MathF.Max(face.X, region.Left);
        var top = MathF.Max(face.Y, region.Top);
        var right = MathF.Min(face.X + face.Width, region.Left + region.Width);
        var bottom = MathF.Min(face.Y + face.Height, region.Top + region.Height);

        var intersectionWidth = MathF.Max(0f, right - left);
        var intersectionHeight = MathF.Max(0f, bottom - top);
        var intersection = intersectionWidth * intersectionHeight;
        if (intersection <= 0f)
            return 0f;

        var faceArea = MathF.Max(0f, face.Width) * MathF.Max(0f, face.Height);
        var regionArea = MathF.Max(0f, region.Width) * MathF.Max(0f, region.Height);
        var union = faceArea + regionArea - intersection;
        if (union <= 0f)
            return 0f;

        return intersection / union;
    }

    /// <summary>
    /// A region in pixel coordinates after scaling, carrying its source index and trimmed display
    /// name.
    /// </summary>
    internal sealed class WlpgRegion
    {
        public int Index { get; set; }
        public string PersonDisplayName { get; set; } = string.Empty;
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
