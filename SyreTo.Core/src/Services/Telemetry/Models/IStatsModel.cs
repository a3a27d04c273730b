/*
 * Statistics models raise property-change notifications and can refresh themselves asynchronously.
 */
using System.ComponentModel;

namespace SyreTo.Core.Services.Telemetry.Models;

public interface IStatsModel : INotifyPropertyChanged
{
    DateTime SnapshotTimestamp { get; }
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
