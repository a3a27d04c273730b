using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

/// <summary>
/// Handles INPC property change notifications for the IngestionServiceOrchestrator.
/// Single responsibility: notify the UI when orchestrator state changes so that
/// bindings can update.
/// </summary>
public sealed class OrchestratorNotificationPublisher : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The name is not checked against real properties.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        // Handlers run synchronously on the calling thread, and any exception they throw reaches
        // the caller. The sender is this publisher, and nothing happens when no handler is
        // attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Publish that processing state changed; UI should refresh ProcessingState.
    /// </summary>
    public void PublishProcessingStateChanged(ProcessingState newState, ProcessingState previousState)
    {
        // nameof gives the type name "ProcessingState", so bindings must watch a property of
        // exactly that name, and renaming the type changes the string. Both state arguments are
        // dropped because the event carries only a name.
        OnPropertyChanged(nameof(ProcessingState));
    }

    /// <summary>
    /// Publish that total image count changed.
    /// </summary>
    public void PublishTotalImageCountChanged(int fileSystemCount, int databaseCount)
    {
    }

    /// <summary>
    /// Publish that a service stat was added or updated.
    /// </summary>
    public void PublishServiceStatsAdded(string serviceName)
    {
    }

    /// <summary>
    /// Publish that service stats were cleared.
    /// </summary>
    public void PublishServiceStatsCleared()
    {
    }

    /// <summary>
    /// Publish a batch processing note.
    /// </summary>
    public void PublishBatchProcessingNote(string note)
    {
    }

    /// <summary>
    /// Publish an initial startup note.
    /// </summary>
    public void PublishStartupNote()
    {
    }

    /// <summary>
    /// Publish that a batch was processed by a service.
    /// </summary>
    public void PublishBatchProcessed(string serviceName, int itemCount)
    {
    }

    /// <summary>
    /// Publish that a batch was filtered by deduplication.
    /// </summary>
    public void PublishBatchFiltered(string serviceName, int totalItems)
    {
    }

    /// <summary>
    /// Publish that file system discovery found files.
    /// </summary>
    public void PublishFileDiscovery(int fileCount, string directory)
    {
    }
}
