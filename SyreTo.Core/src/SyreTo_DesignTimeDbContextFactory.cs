/*
 * Lets EF Core tooling build a context outside the running app. It creates minimal settings whose
 * gallery root is a SyreToDB folder under the TEMP environment variable, or under "." when TEMP is
 * unset. It sets up the logger with debug output if nothing has set it up yet, then hands the
 * settings to SyreTo_DbContextFactory.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core
{
    /// <summary>
    /// Provides a design-time implementation of the SyreTo_DbContext for use by EF Core tools
    /// </summary>
    public class SyreTo_DesignTimeDbContextFactory : IDesignTimeDbContextFactory<SyreTo_DbContext>
    {
        public SyreTo_DbContext CreateDbContext(string[] args)
        {
            // Create minimal LiveGallerySettings for EF Core setup
            var settings = new LiveGallerySettings
            {
                Directory_LiveGalleryRoot = System.IO.Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? ".", "SyreToDB")
            };

            // The IsInitialised guard keeps an already configured logger, such as one from a host
            // process, instead of configuring it a second time.
            if (!Logging.LiveGalleryLogger.IsInitialised)
                Logging.LiveGalleryLogger.Initialize(
                    new Logging.LiveGalleryLoggerConfiguration
                    {
                        LogDirectory = settings.Directory_Logs,
                        SessionTimestamp = Services.LiveGalleryManager.SessionTimestamp,
                        EnableDebugLogging = true
                    });
            // Context creation itself is delegated, so tooling and the application get their
            // context from the same factory.
            var factory = new SyreTo_DbContextFactory(settings);
            return factory.CreateDbContext();
        }
    }

}
