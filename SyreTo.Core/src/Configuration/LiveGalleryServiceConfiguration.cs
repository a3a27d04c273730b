/*
 * Registers the gallery's core services in a dependency injection container. It first sets up
 * logging, then makes sure the data and logs directories exist. Next it registers a singleton
 * SQLite DbContext factory, a size-limited memory cache, the search service, the gallery manager
 * and the database service. Two interfaces resolve to the same singleton instances as their
 * concrete types. Any failure is logged and rethrown wrapped, which stops configuration.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Search;

namespace SyreTo.Core.Configuration;

/// <summary>
/// Extension methods for configuring services with the .NET dependency injection container.
/// </summary>
public static class LiveGalleryServiceConfiguration
{
    /// <summary>
    /// Adds LiveGallery services to the service collection.
    /// </summary>
    public static IServiceCollection AddLiveGalleryServices(
        this IServiceCollection services,
        LiveGallerySettings settings,
        Action<Serilog.LoggerConfiguration>? configureLogging = null)
    {
        // Logging is set up first so the logger fetched next can record every later step; each log
        // call uses ?. so a null Instance only skips logging.
        LiveGalleryLoggerFactory.ConfigureLiveGalleryLogging(services, settings);

        var logger = LiveGalleryLogger.Instance;
        logger?.LogInformation("Starting AddLiveGalleryServices configuration");

        // The Path.Combine fallback is used only when Directory_Data is null; setting the root on
        // LiveGallerySettings already fills it with the same root\Data path.
        var dataDir = settings.Directory_Data ?? Path.Combine(settings.Directory_LiveGalleryRoot, "Data");
        // Ensure future services can rely on stable directory availability
        try
        {
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
                logger?.LogInformation($"Created data directory: {dataDir}");
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, $"Failed to create data directory '{dataDir}'");
            // Any creation failure, such as access denied, is rethrown as
            // DirectoryNotFoundException with the cause as inner exception, so registration never
            // proceeds without the directory.
            throw new DirectoryNotFoundException($"Unable to create or access data directory: {dataDir}", ex);
        }

        var logsDir = settings.Directory_Logs ?? Path.Combine(settings.Directory_LiveGalleryRoot, "Logs");

        try
        {
            if (!Directory.Exists(logsDir))
            {
                Directory.CreateDirectory(logsDir);
                logger?.LogInformation($"Created logs directory: {logsDir}");
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, $"Failed to create logs directory '{logsDir}'");
            throw new DirectoryNotFoundException($"Unable to create or access logs directory: {logsDir}", ex);
        }


        try
        {
            // Register EF Core DbContext factory
            services.AddDbContextFactory<SyreTo_DbContext>(options =>
            {
                // This lambda runs whenever the factory builds options, not during registration,
                // so it reads dataDir and the settings as captured here.
                var databasePath = Path.Combine(dataDir, "SyreTo.db");
                options.UseSqlite($"Data Source={databasePath}");

                // Enable sensitive data logging to see parameter values in logs (useful for debugging)
                options.EnableSensitiveDataLogging(settings.EnableDebugLogging);
            }, ServiceLifetime.Singleton);

            logger?.LogInformation($"Configured EF Core DbContext factory with database path: {Path.Combine(dataDir, "SyreTo.db")}");

            services.AddMemoryCache(options =>
            {
                // 50 × 1024 × 1024 = 52,428,800 size units. Once SizeLimit is set, every cache
                // entry must declare a Size or adding it throws. Compaction removes 25% when the
                // limit is hit.
                options.SizeLimit = 50 * 1024 * 1024;
                options.CompactionPercentage = 0.25;
                options.ExpirationScanFrequency = TimeSpan.FromMinutes(2);
            });
            logger?.LogInformation("Registered IMemoryCache singleton for SearchService");

            services.AddSingleton<ISearchService, SearchService>();
            logger?.LogInformation("Registered SearchService singleton");

            services.AddSingleton<LiveGalleryManager>(); // Singleton for MVVM consistency at the gallery loader
            logger?.LogInformation("Registered LiveGalleryManager singleton");
            // The interface resolves to the same LiveGalleryManager instance as the concrete
            // registration; TryAdd keeps any ILiveGalleryManager registered earlier.
            services.TryAddSingleton<ILiveGalleryManager>(provider => provider.GetRequiredService<LiveGalleryManager>());

            // Core services
            services.AddSingleton<DatabaseService>();
            logger?.LogInformation("Registered DatabaseService singleton");
            // IImageRepository shares the DatabaseService singleton unless an earlier registration
            // already exists.
            services.TryAddSingleton<IImageRepository>(provider => provider.GetRequiredService<DatabaseService>());
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to register core services");
            // Wrapping in InvalidOperationException hides the specific registration that failed;
            // check the inner exception.
            throw new InvalidOperationException("Unable to configure core services", ex);
        }

        logger?.LogInformation("Completed AddLiveGalleryServices configuration successfully");
        // The same collection is returned so calls can be chained.
        return services;
    }
}
