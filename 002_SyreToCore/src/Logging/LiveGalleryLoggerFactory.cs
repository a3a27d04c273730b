using SyreTo.Core.Configuration;
using SyreTo.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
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

/// <summary>
/// Factory for creating properly configured ApplicationLogger instances.
/// </summary>
public static class LiveGalleryLoggerFactory
{
    /// <summary>
    /// Configures logging services in the DI container using user settings
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="settings">Application settings</param>
    public static void ConfigureLiveGalleryLogging(this IServiceCollection services, LiveGallerySettings settings)
    {
        // Only the directory, session timestamp and debug flag come from settings, so FlushMode
        // and MinimumLogEventLevel stay at their enum defaults and BatchFlushInterval stays at 5
        // seconds.
        LiveGalleryLogger.ReinitializeIfNeeded(new LiveGalleryLoggerConfiguration
        {
            LogDirectory = settings.Directory_Logs,
            SessionTimestamp = LiveGalleryManager.SessionTimestamp,
            EnableDebugLogging = settings.EnableDebugLogging,
        });
        // Instance can be null after initialization, and then no logger is registered, so later
        // resolution of ILiveGalleryLogger cannot find one.
        if (LiveGalleryLogger.Instance != null)
        {
            // TryAddSingleton leaves any existing ILiveGalleryLogger registration in place, so
            // calling this twice adds no duplicate.
            services.TryAddSingleton<ILiveGalleryLogger>(LiveGalleryLogger.Instance);
        }
    }

    /// <summary>
    /// Re-initialize Application logging from new settings (for settings changes)
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="settings">New application settings</param>
    public static bool ReinitializeLiveGalleryLogging(this IServiceCollection services, LiveGallerySettings settings)
    {
        // The result reports whether a new logger was built, and only then is a registration
        // added.
        var wasReinitialized = LiveGalleryLogger.ReinitializeIfNeeded(new LiveGalleryLoggerConfiguration
        {
            LogDirectory = settings.Directory_Logs,
            SessionTimestamp = LiveGalleryManager.SessionTimestamp,
            EnableDebugLogging = settings.EnableDebugLogging,
        });
        if (wasReinitialized && LiveGalleryLogger.Instance != null)
        {
            // AddSingleton appends instead of replacing, and a single resolve returns the last
            // registration. Providers built after this call get the new instance, while providers
            // already built keep the instance they were given.
            services.AddSingleton<ILiveGalleryLogger>(LiveGalleryLogger.Instance);
        }
        return wasReinitialized;
    }

    /// <summary>
    /// Re-initialize Application logging from new settings (for settings changes)
    /// </summary>
    /// <param name="serviceProvider">Service provider (must already be registered <see cref="ConfigureLiveGalleryLogging"/>)</param>
    /// <param name="settings">New application settings</param>
    public static bool ReinitializeLiveGalleryLogging(this IServiceProvider serviceProvider, LiveGallerySettings settings)
    {
        // Registrations are not touched here, so an ILiveGalleryLogger resolved from this provider
        // stays the instance registered earlier, even if Instance has been replaced.
        return LiveGalleryLogger.ReinitializeIfNeeded(new LiveGalleryLoggerConfiguration
        {
            LogDirectory = settings.Directory_Logs,
            SessionTimestamp = LiveGalleryManager.SessionTimestamp,
            EnableDebugLogging = settings.EnableDebugLogging,
        });
    }
}
