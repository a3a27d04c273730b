// CachedLogEntry.cs
using Microsoft.Extensions.Logging;

namespace SyreTo.Core.Logging;

/// <summary>
/// Cached log entry for fallback logging
/// </summary>
public class CachedLogEntry
{
    /// <summary>
    /// UTC timestamp when the log entry was created
    /// </summary>
    public DateTime Timestamp { get; set; }
        
    /// <summary>
    /// Log level
    /// </summary>
    public LogLevel Level { get; set; }
        
    /// <summary>
    /// Formatted log message
    /// </summary>
    public string FormattedMessage { get; set; } = string.Empty;
        
    /// <summary>
    /// Optional exception associated with this log entry
    /// </summary>
    public Exception? Exception { get; set; }
        
    /// <summary>
    /// Flag indicating whether this is an in-memory log entry (vs. file-based fallback)
    /// </summary>
    public bool IsInMemory { get; set; }
}
