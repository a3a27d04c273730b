/*
 * Runs Entity Framework Core migrations against the database file in the settings' data folder and
 * reports the outcome as a MigrationExitCode integer. Main wraps RunCoreAsync so that the shared
 * LiveGalleryLogger singleton is disposed however the run ends. RunCoreAsync finds a settings
 * file, loads it and may start the logger. It then uses one context to list pending migrations and
 * a second, fresh one to apply them. An existing non-empty database is copied to a timestamped
 * backup before any migration runs, and a failed check on that copy stops the run before the
 * database is touched.
 */
using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace SyreTo.DatabaseMigrationManager;
internal class Program
{
    /// <summary>
    /// The exit code comes straight from RunCoreAsync. An exception it lets through, such as the
    /// FileNotFoundException below, still leaves Main after the finally block has run.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            return await RunCoreAsync(args);
        }
        finally
        {
            // Instance is null when Initialize never ran, for example when the settings failed to
            // load or had no logs folder, so the null-conditional call then skips disposal.
            LiveGalleryLogger.Instance?.Dispose();
        }
    }

    private static async Task<int> RunCoreAsync(string[] args)
    {
        // Contract: argument[0] = path to settings.json produced by caller
        if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.WriteLine("Usage: SyreTo.DatabaseMigrationManager [settingsPath]");
            return (int)MigrationExitCode.ArgsMissingOrInvalid;
        }

        var settingsPath = args[0];

        // A missing supplied path is not an error: the default settings location is tried instead,
        // and the run fails only if that file is also absent.
        if (!File.Exists(settingsPath))
        {
            var fallbackPath = LiveGallerySettingsService.GetSettingsFilePath();
            Console.WriteLine($"MigrationManager: Supplied settings file not found at '{settingsPath}'. Falling back to '{fallbackPath}'.");
            settingsPath = fallbackPath;
        }
        else
        {
            Console.WriteLine($"MigrationManager: Using supplied settings file: {settingsPath}");
        }

        if (!File.Exists(settingsPath))
        {
            var msg = $"MigrationManager: settings file does not exist at path: {settingsPath}";
            // This throw sits outside the try below, so it is not turned into UnhandledException;
            // it propagates out through Main instead.
            throw new FileNotFoundException(msg);
        }

        try
        {
            LiveGallerySettings? settings = await LiveGallerySettingsService.LoadSettingsFromDiskAsync(settingsPath, callerContext: "MigrationManager");
            if (settings is null)
            {
                Console.WriteLine($"MigrationManager: Failed to load settings from: {settingsPath}");
                return (int)MigrationExitCode.SettingsLoadFailed;
            }

            var loggerConfiguration = LoggerAndSettingsFactory.Get_LiveGalleryLoggerConfiguration(settings);
            // Settings without a root have no logs folder either; the logger is then left unset so
            // the data-folder check below is reached.
            if (!string.IsNullOrWhiteSpace(settings.Directory_Logs))
                LiveGalleryLogger.Initialize(loggerConfiguration);

            // Until Initialize runs, every Instance?. call does nothing, so a run without a logs
            // folder shows only the Console writes.
            LiveGalleryLogger.Instance?.LogInformation($"MigrationManager: Starting migration with settings: {settingsPath}");

            // Directory_Data is the data folder; Core keeps the database as SyreTo.db inside it
            // (SyreTo_DbContextFactory), so that file is the one checked and backed up.
            var dbFilePath = string.IsNullOrWhiteSpace(settings.Directory_Data)
                ? settings.Directory_Data
                : SyreTo_DbContextFactory.GetFullyQualifiedDatabaseName(settings.Directory_Data);
            // Reached when Directory_Data is empty or whitespace, because the conditional above
            // passes that value through unchanged.
            if (string.IsNullOrWhiteSpace(dbFilePath))
                {
                LiveGalleryLogger.Instance?.LogCritical($"MigrationManager: DatabaseFilePath is missing in settings.");
                Console.WriteLine("MigrationManager: DatabaseFilePath is missing in settings.");
                return (int)MigrationExitCode.DatabaseMissing;
            }

            var fileInfo = new FileInfo(dbFilePath);
            // A zero-length file counts as new: there is nothing worth backing up, and Migrate
            // builds the schema from scratch.
            var isNewDatabase = !fileInfo.Exists || fileInfo.Length == 0;

            if (isNewDatabase)
            {
                LiveGalleryLogger.Instance?.LogInformation($"MigrationManager: Database file does not exist or is empty. A new database will be created at: {dbFilePath}");
            }

            var factory = new SyreTo_DbContextFactory(settings);
            List<string> pendingMigrations = new();
            var shouldBackup = false;

            using (var context = factory.CreateDbContext())
            {
                pendingMigrations = context.Database.GetPendingMigrations().ToList();
                LiveGalleryLogger.Instance?.LogInformation($"MigrationManager: Found {pendingMigrations.Count} pending migrations.");
                foreach (var migration in pendingMigrations)
                {
                    LiveGalleryLogger.Instance?.LogInformation($"MigrationManager: Migration '{migration}' is pending.");
                }

                // Example: three pending migrations on an existing non-empty file give true; zero
                // pending migrations, or a missing or empty file, give false.
                shouldBackup = pendingMigrations.Any() && !isNewDatabase;
            }
            
            if (shouldBackup)
            {
                // Example: a path ending in SyreTo.db gives SyreTo_backup_yyyyMMdd_HHmmss.db in
                // the same folder, stamped in local time. EndsWith is case-sensitive here, so a
                // name ending in .DB keeps that suffix before _backup_.
                var filename = dbFilePath.EndsWith(".db") ? dbFilePath.Substring(0, dbFilePath.Length - 3) : dbFilePath;
                var backupPath = $"{filename}_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db";
                LiveGalleryLogger.Instance?.LogInformation($"MigrationManager: Starting backup to {backupPath}");
                // With overwrite set to true, two runs within the same second replace the earlier
                // backup instead of failing.
                fileInfo.CopyTo(backupPath, overwrite: true);

                var backupInfo = new FileInfo(backupPath);
                // Only existence and byte length are compared, not the contents of the two files.
                var backupValid = backupInfo.Exists && backupInfo.Length == fileInfo.Length;

                if (backupValid)
                {
                    LiveGalleryLogger.Instance?.LogInformation($"MigrationManager: Database backup created and validated at: {backupPath}");
                }
                else
                {
                    var errorMsg = $"MigrationManager: Backup file validation failed! Path: {backupPath}, Exists: {backupInfo.Exists}, Size: {backupInfo.Length}, Expected: {fileInfo.Length}";
                    LiveGalleryLogger.Instance?.LogCritical(errorMsg);
                    // Returning here skips the migration step, so the original database is left as
                    // it was.
                    return (int)MigrationExitCode.BackupValidationFailed;
                }
            }
            else
            {
                LiveGalleryLogger.Instance?.LogInformation("MigrationManager: No backup needed (no pending migrations or new database).");
            }

            // Apply migrations in a fresh context to ensure no side effects from queries above
            try
            {
                LiveGalleryLogger.Instance?.LogInformation("MigrationManager: Applying migrations.");
                using (var context = factory.CreateDbContext())
                {
                    // Migrate applies every pending migration in order and creates the database
                    // file when it is absent.
                    context.Database.Migrate();
                }
                LiveGalleryLogger.Instance?.LogInformation("MigrationManager: Migration process completed successfully.");
                return (int)MigrationExitCode.Success;
            }
            catch (Exception migEx)
            {
                LiveGalleryLogger.Instance?.LogError(migEx, "MigrationManager: Migration process failed.");
                // This inner catch gives migration failures their own exit code. Errors while
                // loading settings, listing migrations or backing up fall to the outer catch
                // instead.
                return (int)MigrationExitCode.MigrationApplyFailed;
            }
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogError(ex, "MigrationManager: Exception during migration/backup check.");
            Console.Error.WriteLine($"MigrationManager: Exception — {ex.GetType().Name}: {ex.Message}");
            // Walks the InnerException chain so that each wrapped cause is also written to
            // standard error, one line per level.
            while (ex.InnerException is not null)
            {
                ex = ex.InnerException;
                Console.Error.WriteLine($"  Inner: {ex.GetType().Name}: {ex.Message}");
            }
            return (int)MigrationExitCode.UnhandledException;
        }
    }
}
