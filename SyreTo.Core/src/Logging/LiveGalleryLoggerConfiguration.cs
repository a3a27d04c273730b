using System;

namespace SyreTo.Core.Logging;

/// <summary>
/// Configuration for LiveGallery ApplicationLogger
/// </summary>
public class LiveGalleryLoggerConfiguration
{
    /// <summary>
    /// Directory where log files will be stored
    /// </summary>
    public required string LogDirectory { get; set; }

    /// <summary>
    /// Session timestamp for log file naming
    /// </summary>
    public required string SessionTimestamp { get; set; }

    /// <summary>
    /// Whether debug mode is enabled for verbose logging
    /// </summary>
    public bool EnableDebugLogging { get; set; }

    /// <summary>
    /// The interval at which the log buffer is flushed to disk (in seconds).
    /// Default is 5 seconds. Only applies when using <see cref="LogFlushMode.Batched"/>.
    /// </summary>
    public TimeSpan BatchFlushInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Indicates whether this configuration was created as a fallback
    /// (i.e. using non-ideal settings because no valid user configuration was available).
    /// </summary>
    public bool IsFallbackConfiguration { get; set; }

    /// <summary>
    /// The minimum log event level that will be written to the log file.
    /// </summary> 
    public Serilog.Events.LogEventLevel MinimumLogEventLevel { get; set; }

    /// <summary>
    /// Controls how the log buffer is flushed to disk.
    /// <para>
    /// - <see cref="LogFlushMode.Batched"/>: Batches writes on a timer using async buffering.
    /// Ideal for background tasks where low I/O contention is preferred.
    /// </para>
    /// <para>
    /// - <see cref="LogFlushMode.ImmediateShutdown"/>: Flushes only when the application shuts down.
    /// Ideal for short-lived processes where minimal background overhead is desired.
    /// </para>
    /// <para>
    /// - <see cref="LogFlushMode.ImmediateWhenLoggingErrorsThenShutdownFlush"/>: Flushes immediately after logging an error, warning or fatal.
    /// Ideal for interactive applications when crash safety is critical.
    /// </para>
    /// </summary>
    public LogFlushMode FlushMode { get; set; }
}
