namespace SyreTo.Core.Models
{
    /// <summary>
    /// Payload for aggregated file discovery results.
    /// Contains a single summary entry with the number of discovered files and the processed directory.
    /// </summary>
    public class FileDiscoveredSummaryResult : PhotoProcessingResultBase, IFileDiscoveredResult
    {
        /// <summary>
        /// Total number of files discovered in the processed directory.
        /// </summary>
        public int TotalFilesDiscovered { get; set; }

        /// <summary>
        /// The directory path that was processed for file discovery.
        /// </summary>
        public string Directory { get; set; } = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDiscoveredSummaryResult"/> class
        /// with discovery statistics.
        /// </summary>
        /// <param name="totalFiles">The total number of files discovered.</param>
        /// <param name="directory">The directory that was processed.</param>
        public FileDiscoveredSummaryResult(int totalFiles, string directory)
        {
            TotalFilesDiscovered = totalFiles;
            Directory = directory;
            // A summary is always reported as successful. Directory is stored as passed, so a null
            // argument replaces the empty default.
            Success = true;
        }
    }

}
