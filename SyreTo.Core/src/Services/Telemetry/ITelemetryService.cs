/*
 * Declares the telemetry contract: it exposes database and processing statistics, raises
 * StatsChanged, and offers async initialisation and refresh plus per-name counter updates.
 */
using SyreTo.Core.Services.Telemetry.Models;

namespace SyreTo.Core.Services.Telemetry;

public interface ITelemetryService
{
    DatabaseStats DatabaseStats { get; }
    ProcessingStats ProcessingStats { get; }
    event EventHandler<StatsChangedEventArgs>? StatsChanged;
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task RefreshDatabaseStatsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Each update method takes a statistic or service name and an integer delta, while
    /// ReplaceServiceProcessedCounts takes a whole name-to-count map.
    /// </summary>
    void UpdateDatabaseStat(string statisticName, int delta);
    void UpdateProcessingStat(string statisticName, int delta);
    void UpdateServiceProcessedCount(string serviceName, int delta);
    void ReplaceServiceProcessedCounts(IReadOnlyDictionary<string, int> counts);
}
