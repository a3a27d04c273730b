namespace SyreTo.Core.Services.Telemetry;

/// <summary>
/// Raised by <see cref="ITelemetryService.StatsChanged"/>: which area changed, what changed and when.
/// </summary>
public sealed class StatsChangedEventArgs : EventArgs
{
    public StatsCategory Category { get; set; }
    public string ChangeDescription { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
