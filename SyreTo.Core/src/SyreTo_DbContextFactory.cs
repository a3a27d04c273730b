/*
 * Creates Entity Framework Core contexts backed by a SQLite file named SyreTo.db inside the
 * configured data directory. The constructor checks the settings, logs path diagnostics and makes
 * sure the data directory exists. CreateDbContext then opens a fresh connection for each context
 * and sets a busy timeout on it. The static helpers let startup code switch the database to WAL
 * mode and build connection strings without an instance. GetConnectionString throttles its debug
 * logging through static state shared by all callers and guarded by a lock.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SyreTo.Core;

public partial class SyreTo_DbContextFactory : IDbContextFactory<SyreTo_DbContext>
{
    public SyreTo_DbContextFactory(LiveGallerySettings settings)
    {
        if (settings is null)
            throw new ArgumentNullException(nameof(settings));

        _settings = settings;

        // Only the root directory has to be non-blank here; the data directory below is read as
        // given.
        if (string.IsNullOrWhiteSpace(_settings.Directory_LiveGalleryRoot))
            throw new InvalidOperationException($"{nameof(_settings.Directory_LiveGalleryRoot)} must be set before creating the DbContextFactory.");

        // If anything in this diagnostics block throws, only a warning is logged and construction
        // carries on with the steps below.
        try
        {
            string diagnosticsDataDirectory = _settings.Directory_Data;
            string diagnosticsDatabasePath = GetFullyQualifiedDatabaseName(diagnosticsDataDirectory);
            bool diagnosticsDatabaseExists = File.Exists(diagnosticsDatabasePath);
            // FileInfo is built only for an existing file, so a missing database logs SizeBytes=0.
            FileInfo? diagnosticsDatabaseFile = diagnosticsDatabaseExists ? new FileInfo(diagnosticsDatabasePath) : null;

            LiveGalleryLogger.Instance?.LogDebug($"DbContextFactory settings: Root='{_settings.Directory_LiveGalleryRoot}', DataDir='{diagnosticsDataDirectory}', DbPath='{diagnosticsDatabasePath}', Exists={diagnosticsDatabaseExists}, SizeBytes={diagnosticsDatabaseFile?.Length ?? 0}");
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogWarning($"DbContextFactory failed to log database path diagnostics: {ex.Message}");
        }

        // SQLite's ReadWriteCreate mode can create the database file but not its folder, so the
        // directory must exist before any connection opens.
        EnsureDatabaseDirectoryCreated(_settings.Directory_Data);
        DBDirectoryAndFileName = GetFullyQualifiedDatabaseName(_settings.Directory_Data);
    }

    /// <summary>
    /// WAL journal mode is stored in the SQLite database file, so setting it once on this
    /// short-lived connection carries over to later connections.
    /// </summary>
    public static void EnableWalMode(LiveGallerySettings settings)
    {
        EnsureDatabaseDirectoryCreated(settings.Directory_Data);
        EnableWalMode(GetConnectionString(settings.Directory_Data));
    }

    public static void EnableWalMode(string connectionString)
    {
        using (SqliteConnection connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using (SqliteCommand walCommand = connection.CreateCommand())
            {
                walCommand.CommandText = "PRAGMA journal_mode=WAL;";
                walCommand.ExecuteNonQuery();
            }
            // busy_timeout applies only to the connection it runs on, which is why CreateDbContext
            // sets it again for every new connection.
            using (SqliteCommand busyTimeoutCommand = connection.CreateCommand())
            {
                // A connection that finds the database locked retries for up to 5000 ms before it
                // fails as busy.
                busyTimeoutCommand.CommandText = "PRAGMA busy_timeout = 5000;";
                busyTimeoutCommand.ExecuteNonQuery();
            }
        }
        LiveGalleryLogger.Instance?.LogInformation("SQLite WAL mode enabled at startup.");
    }

    public static void EnsureDatabaseDirectoryCreated(string DataDirectoryPath)
    {
        if (!Directory.Exists(DataDirectoryPath)) Directory.CreateDirectory(DataDirectoryPath);
    }

    /// <summary>
    /// The database file is always SyreTo.db inside the data directory, resolved to an
    /// absolute path.
    /// </summary>
    public static string GetFullyQualifiedDatabaseName(string DataDirectoryPath) => Path.GetFullPath(Path.Combine(DataDirectoryPath, "SyreTo.db"));

    /// <summary>
    /// Passing false skips creating the directory, so the string is built without touching the file
    /// system.
    /// </summary>
    public static string GetConnectionString(string DataDirectoryPath, bool ensureDatabaseDirectoryCreated = true)
    {
        if (ensureDatabaseDirectoryCreated)
            EnsureDatabaseDirectoryCreated(DataDirectoryPath);

        string databasePath = GetFullyQualifiedDatabaseName(DataDirectoryPath);
        try
        {
            bool exists = File.Exists(databasePath);
            bool shouldLog = false;
            // The lock makes the check and the update of the last-logged state a single step, so
            // concurrent callers do not both log the same path.
            lock (ConnectionLogSync)
            {
                // The non-short-circuit | evaluates both tests. A log is due when the path
                // differs, ignoring case, or when 10 s have passed; the first call always
                // qualifies because the time starts at MinValue. For the same path, calls at t=0
                // s, 4 s and 11 s log at 0 s and 11 s only.
                shouldLog = !string.Equals(_lastConnectionLogPath, databasePath, StringComparison.OrdinalIgnoreCase) |
                            (DateTime.UtcNow - _lastConnectionLogUtc) >= TimeSpan.FromSeconds(10);
                if (shouldLog)
                {
                    _lastConnectionLogPath = databasePath;
                    _lastConnectionLogUtc = DateTime.UtcNow;
                }
            }

            if (shouldLog)
                LiveGalleryLogger.Instance?.LogDebug($"SQLite connection: DataSource='{databasePath}', Exists={exists}");
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogWarning($"SQLite connection logging failed: {ex.Message}");
        }
        // Private cache gives each connection its own page cache instead of SQLite shared-cache
        // mode.
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
        };
        return connectionStringBuilder.ToString();
    }

    public SyreTo_DbContext CreateDbContext()
    {
        var optionsBuilder = new DbContextOptionsBuilder<SyreTo_DbContext>();
        var connection = new SqliteConnection(GetConnectionString(_settings.Directory_Data));
        connection.Open();
        using (SqliteCommand busyTimeoutCommand = connection.CreateCommand())
        {
            busyTimeoutCommand.CommandText = "PRAGMA busy_timeout = 5000;";
            busyTimeoutCommand.ExecuteNonQuery();
        }
        optionsBuilder.UseSqlite(connection, contextOwnsConnection: true);
        // Events below Warning are dropped, and so are command errors and query-iteration failures
        // at any level. Everything else is written as a warning under the factory's name.
        optionsBuilder.LogTo(
            filter: (eventId, level) =>
            {
                if (level < LogLevel.Warning)
                {
                    return false;
                }

                // Suppress known high-volume, non-actionable runtime noise
                // (busy/locked SQLite contention under load + expected cancellation paths).
                if (eventId == RelationalEventId.CommandError ||
                    eventId == CoreEventId.QueryIterationFailed)
                {
                    return false;
                }

                return true;
            },
            logger: message =>
            {
                LiveGalleryLogger.Instance?.LogWarning(message.ToString(), nameof(SyreTo_DbContextFactory));
            });

        return new SyreTo_DbContext(optionsBuilder.Options);
    }
    /// <summary>
    /// These static fields are shared by every instance and by all static calls to
    /// GetConnectionString.
    /// </summary>
    private static readonly object ConnectionLogSync = new object();
    private static DateTime _lastConnectionLogUtc = DateTime.MinValue;
    private static string _lastConnectionLogPath = string.Empty;
}
