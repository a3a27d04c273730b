using System;
using System.Collections.Generic;
using SyreTo.Core.Enums;

namespace SyreTo.Core.DataBase
{
    /// <summary>
    /// Per-root processing summary: image count plus per-service counts.
    /// </summary>
    public class StorageDirectoryProcessingSummary
    {
        /// <summary>Storage root path.</summary>
        public string StorageDirectory { get; set; }

        /// <summary>Count of images under the root.</summary>
        public int TotalImages { get; set; }

        /// <summary>
        /// Counts keyed by service name (case-insensitive).
        /// </summary>
        public Dictionary<string, int> ServiceCounts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Service-vs-folder processing statistics snapshot.
    /// </summary>
    public class FolderServiceStatistics
    {
        /// <summary>Images already processed for the service.</summary>
        public int ProcessedCount { get; set; }

        /// <summary>Total images under the folder path.</summary>
        public int TotalImagesInFolder { get; set; }

        /// <summary>Folder path key.</summary>
        public string FolderPath { get; set; } = string.Empty;

        /// <summary>Service name correlated with the statistics row.</summary>
        public string ServiceName { get; set; } = string.Empty;

        public string FolderSourcePath { get; set; } = string.Empty;

        public FolderSourceType FolderSourceType { get; set; }

        public string FolderDisplayName { get; set; } = string.Empty;

        public int MediaItemsCount { get; set; }

        public int StorageDirectoryId { get; set; }
    }
}
