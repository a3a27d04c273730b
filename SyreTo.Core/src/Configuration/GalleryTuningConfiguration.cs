/*
 * Holds settable tuning defaults for gallery buffering and adaptive overscan: buffer row counts,
 * overscan bounds per side, and two tiers each of velocity and latency thresholds, each tier
 * paired with slow/medium/fast or low/normal/high factors. The class only stores values; it does
 * not compute anything itself.
 */
namespace SyreTo.Core.Configuration;

public sealed class GalleryTuningConfiguration
{
    public int DefaultBufferRows { get; set; } = 12;
    public int BufferViewportMultiplier { get; set; } = 3;
    /// <summary>
    /// The defaults keep min ≤ baseline ≤ max (0.25 ≤ 0.50 ≤ 1.4), but the setters accept any value
    /// without checks.
    /// </summary>
    public double AdaptiveOverscanMinPerSide { get; set; } = 0.25;
    public double AdaptiveOverscanMaxPerSide { get; set; } = 1.4;
    public double AdaptiveOverscanBaselinePerSide { get; set; } = 0.50;
    public double MaxOverscanDeltaPerUpdate { get; set; } = 0.10;

    /// <summary>
    /// The thresholds ascend (600 below 1600), marking the boundaries between the three velocity
    /// factors that follow.
    /// </summary>
    public double VelocityThresholdSlowToMedium { get; set; } = 600.0;
    public double VelocityThresholdMediumToFast { get; set; } = 1600.0;
    public double VelocityFactorSlow { get; set; } = 0.5;
    public double VelocityFactorMedium { get; set; } = 1.0;
    public double VelocityFactorFast { get; set; } = 2.0;

    /// <summary>
    /// Latency thresholds in milliseconds, also ascending (40 below 120), with factors 0.5, 1.0 and
    /// 2.0.
    /// </summary>
    public double LatencyThresholdLowToNormalMs { get; set; } = 40.0;
    public double LatencyThresholdNormalToHighMs { get; set; } = 120.0;
    public double LatencyFactorLow { get; set; } = 0.5;
    public double LatencyFactorNormal { get; set; } = 1.0;
    public double LatencyFactorHigh { get; set; } = 2.0;
}
