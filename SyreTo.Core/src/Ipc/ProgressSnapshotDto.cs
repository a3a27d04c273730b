/*
 * A plain settable data object that carries a point-in-time view of ingestion progress over IPC.
 * It holds run and pause flags, item counts, rates, timestamps, the current item, and per-service
 * and per-folder breakdowns.
 */
using System;
using System.Collections.Generic;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion;

namespace SyreTo.Core.Ipc;

public class ProgressSnapshotDto
{
    public bool IsRunning { get; set; }
    public bool IsPaused { get; set; }
    public SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState ProcessingState { get; set; }

    public int TotalItems { get; set; }
    public int TotalImagesOnDisk { get; set; }
    public int TotalMediaSourceDirectoriesCount { get; set; }
    public int ProcessedItems { get; set; }
    public int TotalImagesProcessedThisSession { get; set; }
    public int FailedItems { get; set; }
    public int QueuedItems { get; set; }

    public double ProgressPercentage { get; set; }
    public double OverallThroughputImagesPerSecond { get; set; }

    public DateTime? StartTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }

    public string? CurrentOperation { get; set; }
    public long? CurrentItemId { get; set; }
    public ProcessingPriority CurrentPriority { get; set; }

    /// <summary>
    /// Lookups by service name ignore case, so keys that differ only in case share one entry. If
    /// the setter replaces the dictionary, the new instance's comparer applies instead.
    /// </summary>
    public Dictionary<string, int> ServiceProcessedCounts { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<ServiceProgress> Services { get; set; } = [];

    public List<FolderProcessingProgress> FolderProgress { get; set; } = [];
}
