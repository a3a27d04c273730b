/*
 * Exposes one service's live figures as bindable properties that read the orchestrator on every
 * get, so this class caches nothing. A lookup with no entry for the service yields zero. The
 * values never announce their own changes: after the orchestrator's counts, rates, channel depths
 * or file-system total change, the matching Notify method must be called, and each one raises
 * every property derived from that source.
 */
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using System.ComponentModel;

namespace SyreTo.Core.ViewModels;

public class ServiceStatsModel : INotifyPropertyChanged
{
    readonly ServiceOrchestrator orchestrator;

    public ServiceStatsModel(string serviceName, ServiceOrchestrator orchestrator)
    {
        ServiceName = serviceName;
        this.orchestrator = orchestrator;
    }

    public string ServiceName { get; }

    public int InboundCount
    {
        get
        {
            // Both counts come from one TryGetChannelCounts call, but InboundCount and
            // OutboundCount each make their own call, so a displayed pair can reflect two
            // different moments.
            return orchestrator.TryGetChannelCounts(ServiceName, out var inv, out var outv) ? inv : 0;
        }
    }

    public int OutboundCount
    {
        get
        {
            return orchestrator.TryGetChannelCounts(ServiceName, out var inv, out var outv) ? outv : 0;
        }
    }

    public int ProcessedCount
    {
        get
        {
            return orchestrator.StatisticsTracker.ResultsProcessedPerService.TryGetValue(ServiceName, out var v) ? v : 0;
        }
    }

    public double ItemsPerSecond
    {
        get
        {
            return orchestrator.StatisticsTracker.ItemsPerSecondPerService.TryGetValue(ServiceName, out var v) ? v : 0.0;
        }
    }

    public int AlreadyProcessedDbCount
    {
        get
        {
            // InitialServiceCounts may be null, and then this returns 0 rather than throwing.
            return orchestrator.InitialServiceCounts != null && orchestrator.InitialServiceCounts.TryGetValue(ServiceName, out var v) ? v : 0;
        }
    }

    /// <summary>
    /// Items from earlier runs plus items from this run, e.g. 40 already in the database plus 10
    /// processed now gives 50.
    /// </summary>
    public int CombinedTotal => AlreadyProcessedDbCount + ProcessedCount;

    public double PercentageComplete
    {
        get
        {
            var total = orchestrator.ViewModel.TotalImageCount_FileSystem;
            // The total check keeps the division from running on zero; e.g. 50 done of 200 files
            // gives 25.0, shown as "25.00%".
            if (total > 0 && CombinedTotal > 0)
            {
                return (double)CombinedTotal / total * 100.0;
            }
            return 0.0;
        }
    }

    public string PercentageCompleteString => $"{PercentageComplete:F2}%";

    public string ItemsPerSecondDisplay => $"{ItemsPerSecond:F1}";

    public void NotifyCountsChanged()
    {
        OnPropertyChanged(nameof(ProcessedCount));
        OnPropertyChanged(nameof(CombinedTotal));
        OnPropertyChanged(nameof(PercentageComplete));
        OnPropertyChanged(nameof(PercentageCompleteString));
    }

    public void NotifyRatesChanged()
    {
        OnPropertyChanged(nameof(ItemsPerSecond));
        OnPropertyChanged(nameof(ItemsPerSecondDisplay));
    }

    public void NotifyChannelCountsChanged()
    {
        OnPropertyChanged(nameof(InboundCount));
        OnPropertyChanged(nameof(OutboundCount));
    }

    /// <summary>
    /// Raises only the percentage properties, because TotalImageCount_FileSystem is the one input
    /// they have that this row's other counts don't share.
    /// </summary>
    public void NotifyTotalChanged()
    {
        OnPropertyChanged(nameof(PercentageComplete));
        OnPropertyChanged(nameof(PercentageCompleteString));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
