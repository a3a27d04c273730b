using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Models;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// UI-facing wrapper around a published service progress snapshot.
/// </summary>
public partial class ServiceProgressItem : ObservableObject
{
    public ServiceProgressItem(ServiceProgress source, int totalImages = 0)
    {
        UpdateFrom(source, totalImages);
    }

    [ObservableProperty]
    private string serviceName = string.Empty;

    [ObservableProperty]
    private int inboundQueueDepth;

    [ObservableProperty]
    private int outboundQueueDepth;

    [ObservableProperty]
    private int processedThisSession;

    [ObservableProperty]
    private int processedPreviously;

    [ObservableProperty]
    private double itemsPerSecond;

    /// <summary>
    /// Combined processed count across previous and current sessions.
    /// </summary>
    public int TotalProcessed => ProcessedThisSession + ProcessedPreviously;

    /// <summary>
    /// Formatted items per second string.
    /// </summary>
    public string ItemsPerSecondDisplay => ItemsPerSecond.ToString("F1");

    /// <summary>
    /// Formatted progress against the supplied total image count.
    /// Use FormatPercentComplete() to compute with a specific total.
    /// </summary>
    public string PercentCompleteDisplay => FormatPercentComplete(_lastTotalImages);

    /// <summary>
    /// Cached total images used in the last update (for PercentCompleteDisplay).
    /// </summary>
    private int _lastTotalImages = 0;

    /// <summary>
    /// Update this item from a new progress snapshot.
    /// </summary>
    public void UpdateFrom(ServiceProgress source, int totalImages = 0)
    {
        bool changed = false;

        // The total is compared first, so a new total alone is enough to refresh
        // PercentCompleteDisplay.
        if (this._lastTotalImages != totalImages)
        {
            this._lastTotalImages = totalImages;
            changed = true;
        }

        if (this.ServiceName != source.ServiceName) { this.ServiceName = source.ServiceName; changed = true; }
        if (this.InboundQueueDepth != source.InboundQueueDepth) { this.InboundQueueDepth = source.InboundQueueDepth; changed = true; }
        if (this.OutboundQueueDepth != source.OutboundQueueDepth) { this.OutboundQueueDepth = source.OutboundQueueDepth; changed = true; }
        if (this.ProcessedThisSession != source.ProcessedThisSession) { this.ProcessedThisSession = source.ProcessedThisSession; changed = true; }
        if (this.ProcessedPreviously != source.ProcessedPreviously) { this.ProcessedPreviously = source.ProcessedPreviously; changed = true; }
        // Changes of 0.01 or less are ignored and the old value is kept, so small jitter in the
        // rate does not trigger UI updates.
        if (Math.Abs(this.ItemsPerSecond - source.ItemsPerSecond) > 0.01) { this.ItemsPerSecond = source.ItemsPerSecond; changed = true; }

        // Raise custom property change events for computed properties
        if (changed)
        {
            OnPropertyChanged(nameof(TotalProcessed));
            OnPropertyChanged(nameof(ItemsPerSecondDisplay));
            OnPropertyChanged(nameof(PercentCompleteDisplay));
        }
    }

    /// <summary>
    /// Calculate the percentage complete against the supplied total.
    /// Returns 0 if totalImages is less than or equal to 0 or if no items have been processed yet.
    /// </summary>
    public double CalculatePercentComplete(int totalImages)
    {
        // Both checks return 0 rather than dividing by zero or showing a negative figure.
        if (totalImages <= 0 || this.TotalProcessed <= 0)
        {
            return 0;
        }

        // The result is not clamped. For example, 30 this session plus 20 previously against 200
        // images gives 25.00%, and processing more than the total gives over 100%.
        return ((double)this.TotalProcessed / totalImages) * 100;
    }

    /// <summary>
    /// Format percent complete with 2 decimal places.
    /// </summary>
    public string FormatPercentComplete(int totalImages)
    {
        // F2 formatting follows the current culture, so the decimal separator can differ between
        // machines.
        return this.CalculatePercentComplete(totalImages).ToString("F2") + "%";
    }
}
