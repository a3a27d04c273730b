using SyreTo.Core.Configuration;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Gallery;

/// <summary>
/// Tile sizing, header sizing and scroll-buffer sizing for the gallery; every method is a pure
/// function of its arguments and any tuning values passed in.
/// </summary>
public static class GalleryLayoutHelper
{
    /// <summary>
    /// Tile aspect bounds: a 10000x1000 panorama (ratio 10) is shown at 2.5, and a 1000x4000 strip
    /// (ratio 0.25) at 0.5.
    /// </summary>
    public const double MinAspectRatio = 0.5;
    public const double MaxAspectRatio = 2.5;
    /// <summary>
    /// Fixed header height in pixels; a container 960 wide gives a header ratio of 960 / 48 = 20.
    /// </summary>
    public const double GroupHeaderHeight = 48.0;

    /// <summary>
    /// Returns the clamped display aspect ratio (width/height) for a gallery tile.
    /// Prefers thumbnail dimensions over raw dimensions. If the thumbnail is square, it is not trusted
    /// and the raw dimensions are used as a fallback so rotated-portrait images are not displayed as square.
    /// </summary>
    public static double GetTileAspectRatio(ImageSummaryDto image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Math.Clamp(GetRawAspectRatio(image), MinAspectRatio, MaxAspectRatio);
    }

    /// <summary>
    /// Diagnostic variant — returns (clampedAspectRatio, rawAspectRatio, source) where source describes
    /// whether the thumbnail or raw dimensions were used.
    /// </summary>
    public static (double clamped, double raw, string source) GetTileAspectRatioTrace(ImageSummaryDto image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Must stay in step with GetRawAspectRatio so the trace reports the same choice the real
        // layout makes.
        if (image.ThumbnailWidth > 0 && image.ThumbnailHeight > 0 && image.ThumbnailWidth != image.ThumbnailHeight)
        {
            var rawThumb = (double)image.ThumbnailWidth / image.ThumbnailHeight;
            return (Math.Clamp(rawThumb, MinAspectRatio, MaxAspectRatio), rawThumb,
                $"thumb={image.ThumbnailWidth}x{image.ThumbnailHeight}");
        }

        if (image.Width > 0 && image.Height > 0)
        {
            var rawRaw = (double)image.Width / image.Height;
            // A square thumbnail is only reported as skipped when the thumbnail exists; a missing
            // thumbnail reads as "no-thumb" even if only its height is zero.
            var reason = image.ThumbnailWidth > 0 && image.ThumbnailWidth == image.ThumbnailHeight
                ? "sq-thumb-skipped"
                : "no-thumb";
            return (Math.Clamp(rawRaw, MinAspectRatio, MaxAspectRatio), rawRaw, $"raw={image.Width}x{image.Height}[{reason}]");
        }

        // With no usable dimensions the tile is square, and this ratio is never clamped; 1.0
        // already lies inside the bounds.
        return (1.0, 1.0, $"no-dims(tw={image.ThumbnailWidth},th={image.ThumbnailHeight},w={image.Width},h={image.Height})");
    }

    /// <summary>
    /// Computes the desired aspect ratio for a group header tile given the container width
    /// and the fixed group header height.
    /// </summary>
    public static double GetHeaderAspectRatio(double containerWidth)
    {
        // A zero or negative width, as seen before the first layout pass, yields a square header
        // rather than a zero or negative ratio.
        if (containerWidth <= 0) return 1.0;
        return containerWidth / GroupHeaderHeight;
    }

    /// <summary>
    /// Computes the ItemsRepeater BufferRows value that creates enough element overscan to prevent
    /// the recycling pool from thrashing on large viewports.
    ///
    /// BufferRows = ceil(viewportHeight / lineHeight) × multiplier; the configured default is
    /// returned when either measurement is not positive.
    /// </summary>
    public static int ComputeBufferRows(double lineHeight, double viewportHeight)
    {
        // Each call builds a fresh configuration, so these overloads always use the default tuning
        // values and ignore any loaded settings.
        var tuning = new GalleryTuningConfiguration();
        return ComputeBufferRows(lineHeight, viewportHeight, tuning);
    }

    public static int ComputeBufferRows(double lineHeight, double viewportHeight, GalleryTuningConfiguration tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);

        if (lineHeight <= 0 || viewportHeight <= 0)
            return tuning.DefaultBufferRows;
        // Partial rows count as whole rows: a viewport 1000 high with rows 300 high gives
        // ceil(3.33) = 4; with a multiplier of 2 that is 8 buffer rows.
        var rowsInViewport = (int)Math.Ceiling(viewportHeight / lineHeight);
        return rowsInViewport * tuning.BufferViewportMultiplier;
    }

    /// <summary>
    /// Computes the visible item count for one scroll viewport using explicit width and height
    /// measurements from the currently displayed gallery layout.
    /// </summary>
    public static int ComputeVisibleItems(
        double viewportHeight,
        double itemHeightWithSpacing,
        double viewportWidth,
        double itemWidthWithSpacing,
        int fallbackVisibleItems)
    {
        // Any unmeasured dimension returns the caller's fallback, so a collapsed or
        // not-yet-laid-out viewport never reports zero items.
        if (viewportHeight <= 0 || itemHeightWithSpacing <= 0 ||
            viewportWidth <= 0 || itemWidthWithSpacing <= 0)
            return fallbackVisibleItems;

        // At least one item each way, so a viewport smaller than a single tile still counts one;
        // 900x1300 with 250x310 tiles gives 4 x 5 = 20.
        var verticalItems = Math.Max(1, (int)Math.Ceiling(viewportHeight / itemHeightWithSpacing));
        var horizontalItems = Math.Max(1, (int)Math.Ceiling(viewportWidth / itemWidthWithSpacing));

        return verticalItems * horizontalItems;
    }

    /// <summary>
    /// Computes one-side overscan item count from the provider's visible item count and desired overscan multiplier.
    /// </summary>
    public static int ComputeBufferItems(int visibleItems, double overscanPerSide)
    {
        var tuning = new GalleryTuningConfiguration();
        return ComputeBufferItems(visibleItems, overscanPerSide, tuning);
    }

    public static int ComputeBufferItems(int visibleItems, double overscanPerSide, GalleryTuningConfiguration tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);

        // A visible count of zero or less is treated as one, so the result is never zero.
        var clampedVisibleItems = Math.Max(1, visibleItems);
        var clampedOverscan = Math.Clamp(
            overscanPerSide,
            tuning.AdaptiveOverscanMinPerSide,
            tuning.AdaptiveOverscanMaxPerSide);
        // Rounded up: 20 visible items at 0.75 overscan gives 15 items on each side; the floor of
        // 1 keeps some buffer even with a tiny clamped overscan.
        return Math.Max(1, (int)Math.Ceiling(clampedVisibleItems * clampedOverscan));
    }

    /// <summary>
    /// Computes an adaptive one-side overscan multiplier from recent scroll velocity and image fetch latency.
    /// </summary>
    public static double ComputeAdaptiveOverscanPerSide(
        double itemsPerSecond,
        double averageFetchLatencyMs,
        double previousOverscanPerSide)
    {
        var tuning = new GalleryTuningConfiguration();
        return ComputeAdaptiveOverscanPerSide(itemsPerSecond, averageFetchLatencyMs, previousOverscanPerSide, tuning);
    }

    public static double ComputeAdaptiveOverscanPerSide(
        double itemsPerSecond,
        double averageFetchLatencyMs,
        double previousOverscanPerSide,
        GalleryTuningConfiguration tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);

        double velocityFactor;
        // The slow band excludes its threshold while the medium band includes its upper one, so a
        // velocity exactly on a threshold falls into the lower-speed band above it.
        if (itemsPerSecond < tuning.VelocityThresholdSlowToMedium)
        {
            velocityFactor = tuning.VelocityFactorSlow;
        }
        else if (itemsPerSecond <= tuning.VelocityThresholdMediumToFast)
        {
            velocityFactor = tuning.VelocityFactorMedium;
        }
        else
        {
            velocityFactor = tuning.VelocityFactorFast;
        }

        double latencyFactor;
        // Same boundary rule as velocity: a latency equal to a threshold belongs to the band above
        // the low one, and equal to the upper threshold stays normal.
        if (averageFetchLatencyMs < tuning.LatencyThresholdLowToNormalMs)
        {
            latencyFactor = tuning.LatencyFactorLow;
        }
        else if (averageFetchLatencyMs <= tuning.LatencyThresholdNormalToHighMs)
        {
            latencyFactor = tuning.LatencyFactorNormal;
        }
        else
        {
            latencyFactor = tuning.LatencyFactorHigh;
        }

        // First apply hard bounds so the proposed value is always within the allowed range
        var adaptive = Math.Clamp(
            tuning.AdaptiveOverscanBaselinePerSide * velocityFactor * latencyFactor,
            tuning.AdaptiveOverscanMinPerSide,
            tuning.AdaptiveOverscanMaxPerSide);

        // Then clamp the per-update movement to avoid buffer size oscillation
        var minDelta = previousOverscanPerSide - tuning.MaxOverscanDeltaPerUpdate;
        var maxDelta = previousOverscanPerSide + tuning.MaxOverscanDeltaPerUpdate;

        // If the previous value lies far outside the bounds, this window may not overlap them at
        // all; the final clamp then snaps straight to a bound.
        var smoothedWithinDelta = Math.Clamp(adaptive, minDelta, maxDelta);

        // Re-apply hard bounds to the delta-clamped value to guarantee containment
        return Math.Clamp(
            smoothedWithinDelta,
            tuning.AdaptiveOverscanMinPerSide,
            tuning.AdaptiveOverscanMaxPerSide);
    }

    private static double GetRawAspectRatio(ImageSummaryDto image)
    {
        // The thumbnail is used only when both sides are positive and they differ.
        if (image.ThumbnailWidth > 0 && image.ThumbnailHeight > 0 && image.ThumbnailWidth != image.ThumbnailHeight)
        {
            // Thumbnail is present and non-square: use its aspect ratio.
            return (double)image.ThumbnailWidth / image.ThumbnailHeight;
        }

        if (image.Width > 0 && image.Height > 0)
        {
            // Fall back to raw dimensions when:
            // 1. No thumbnail exists yet, or
            // 2. Thumbnail is square — cannot be trusted because it may have been generated from
            //    raw pre-rotation pixel data.
            return (double)image.Width / image.Height;
        }

        return 1.0;
    }
}
