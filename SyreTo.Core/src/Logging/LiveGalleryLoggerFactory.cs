using SyreTo.Core.Configuration;
using SyreTo.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;

namespace SyreTo.Core.Logging;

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
