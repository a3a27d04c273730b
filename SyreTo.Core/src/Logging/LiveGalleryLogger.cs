using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SyreTo.Core.Logging;

/// <summary>
/// Enterprise-grade structured logging implementation using Serilog with high-performance,
/// thread-safe operations and comprehensive error handling for the SyreTo desktop image viewer
/// </summary>
#pragma warning disable CA1310 // Specify StringComparison for correctness
#pragma warning disable CA1310 // Specify StringComparison for correctness
#pragma warning disable CA1310 // Specify StringComparison for correctness
#pragma warning disable CA1310 // Specify StringComparison for correctness
#pragma warning disable CA1310 // Specify StringComparison for correctness
#pragma warning disable CA1310 // Specify StringComparison for correctness
public sealed class LiveGalleryLogger : ILiveGalleryLogger, IDisposable
{
    /// <summary>
    /// Singleton instance of the logger
    /// </summary>
    private static LiveGalleryLogger? _instance;
        
    /// <summary>
    /// Thread synchronization lock for singleton access
    /// </summary>
    private static readonly System.Threading.Lock _lock = new();

    /// <summary>
    /// Fallback cache for storing multiple log entries during logger failure
    /// </summary>
    private static readonly ConcurrentQueue<CachedLogEntry> _fallbackCache = new();
        
    /// <summary>
    /// Counter for tracking cached log entries
    /// </summary>
    private static int _cacheCount;

    /// <summary>
    /// Concurrent cache for storing component names derived from call site paths,
    /// maps file paths to derived component name strings for efficient lookup
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _componentNameCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        
    /// <summary>
    /// Full path to the log file for the current application instance
    /// </summary>
    private readonly string _logFilePath;

    /// <summary>
    /// Configured directory where log files are stored
    /// </summary>
    private readonly string _logDirectory;

    /// <summary>
    /// Configured session timestamp for log file naming
    /// </summary>
    private readonly string _sessionTimestamp;

    /// <summary>
    /// Flag indicating whether debug logging is enabled
    /// </summary>
    private readonly bool _enableDebugLogging;
        
    /// <summary>
    /// Cached subsystem prefix derived from the current process name
    /// </summary>
    private static readonly string _subsystemName = DeriveSubsystemName();
        
    /// <summary>
    /// Underlying Serilog logger instance for structured logging operations
    /// </summary>
    private Serilog.ILogger? _serilogLogger;
        
    /// <summary>
    /// Indicates whether the logger has been disposed to prevent further operations
    /// </summary>
    private bool _disposed;
        
    /// <summary>
    /// Indicates whether the logger is operating in fallback mode (degraded functionality)
    /// </summary>
    private bool _isFallbackState;
        
    /// <summary>
    /// Configuration used to initialize the logger
    /// </summary>
    private LiveGalleryLoggerConfiguration? _currentConfiguration;

    /// <summary>
    /// Maximum number of log entries to cache during fallback
    /// </summary>
    private const int MaxCacheSize = 1000;
        
    /// <summary>
    /// Event raised whenever a complete log message has been written to the fallback file.
    /// This is the legacy fallback mechanism only. 
    /// Primary log messages are broadcast via Serilog.BroadcastSink to subscribers.
    /// </summary>
    public static event Action<string>? LogAppended;
        
    /// <summary>
    /// Inmemory prefix for log entries created during fallback state before reinitialization
    /// </summary>
    public static string InMemoryPrefix
    {
        // This value is read when messages are formatted, so changing it affects only entries
        // cached or written afterwards.
        get => _inMemoryPrefix;
        // Null is replaced by the default, so prefixes formatted from this value are never built
        // from null.
        set => _inMemoryPrefix = value ?? "InMemoryLogging";
    }
    private static string _inMemoryPrefix = "InMemoryLogging";

    /// <summary>
    /// Gets the singleton instance of LiveGalleryLogger
    /// </summary>
    public static LiveGalleryLogger? Instance
    {
        get
        {
            // Taking the lock here makes the read wait for any Initialize or Reinitialize call
            // that is swapping the instance.
            lock (_lock)
            {
                return _instance;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the logger instance has been initialized
    /// </summary>
    public static bool IsInitialised
        { get { lock (_lock) { return _instance != null; } } }

    /// <summary>
    /// Gets a value indicating whether the logger instance is in fallback state (using default/temp paths)
    /// </summary>
    public static bool IsInFallbackState
        { get { lock (_lock) { return _instance?._isFallbackState ?? false; } } }

    /// <summary>
    /// Gets the current configuration used by the logger instance
    /// </summary>
    public static LiveGalleryLoggerConfiguration? CurrentConfiguration
        { get { lock (_lock) { return _instance?._currentConfiguration; } } }

    /// <summary>
    /// Gets the count of cached log entries available for replay
    /// </summary>
    public static int CachedLogCount => _cacheCount;

    /// <summary>
    /// Initializes the singleton logger instance with the specified configuration using
    /// thread-safe locking
    /// </summary>
    public static void Initialize(LiveGalleryLoggerConfiguration configuration)
    {
        // Initialize is also called from Reinitialize while that method already holds _lock, which
        // works because the lock is re-entrant on the same thread.
        lock (_lock)
        {
            if (_instance != null)
            {
                // The old instance is disposed before the new one is built, so two instances never
                // both hold the same log file.
                _instance.Dispose(); // Dispose any previous instance
                _instance = null;
            }
            _instance = new LiveGalleryLogger(configuration);
        }
    }

    /// <summary>
    /// Reinitialises the logger with a new valid configuration after fallback state
    /// </summary>
    public static bool Reinitialize(LiveGalleryLoggerConfiguration newConfiguration)
    {
        // The whole swap runs under the singleton lock, so callers of Instance never see a
        // half-replaced logger.
        lock (_lock)
        {
            try
            {
                // If we don't have an instance, just initialise normally
                if (_instance == null)
                {
                    // Initialize takes _lock again; this is safe because the lock is re-entrant on
                    // the same thread.
                    Initialize(newConfiguration);
                    return true;
                }

                // Check if configurations are essentially the same (avoid unnecessary reinit)
                if (!_instance._isFallbackState &&
                    _instance._currentConfiguration != null &&
                    ConfigurationsAreEqual(_instance._currentConfiguration, newConfiguration))
                {
                    // An identical, non-fallback configuration keeps the current file and sink, so
                    // repeated settings loads do not create new log files.
                    return true; // No change needed
                }

                // The fallback flag is captured before the old instance is dropped, because replay
                // depends on the state that existed before the swap.
                var wasFallback = _instance._isFallbackState;
                
                // Log transition info before disposing
                _instance.LogInformation("Logger reinitialisation starting");
                // These lines go through the old logger; if it is still in fallback, they are
                // cached as well and appear again among the replayed entries.
                _instance.LogInformation($"Transitioning from fallback state: {wasFallback}");
                _instance.LogInformation("New log directory: " + newConfiguration.LogDirectory);
                _instance.LogInformation($"Debug logging enabled: {newConfiguration.EnableDebugLogging}");
                _instance.LogInformation($"Cached entries to replay: {_cacheCount}");
                if (wasFallback)
                {
                    _instance.LogInformation($"Transitioning from in-memory logging. In-memory prefix used: '{_inMemoryPrefix}'");
                }

                // Gracefully dispose current Serilog logger
                var oldLogger = _instance;
                // The old instance is marked disposed and its logger reference is cleared before
                // Dispose is called, so concurrent writes through it return early instead of
                // reaching a closing sink.
                var oldSerilogLogger = oldLogger._serilogLogger;
                oldLogger._disposed = true;
                oldLogger._serilogLogger = null;

                // Disposing the Serilog logger flushes and closes its sinks. Any error here is
                // ignored so that the new instance is still created.
                if (oldSerilogLogger is IDisposable disposables)
                {
                    try
                    {
                        disposables.Dispose();
                    }
                    catch (Exception)
                    {
                        // Ignore disposal errors during reinitialization
                    }
                }

                // Create new instance with proper configuration
                _instance = new LiveGalleryLogger(newConfiguration);

                // Replay cached logs if transitioning from in-memory logging
                if (wasFallback)
                {
                    // In the new instance _isFallbackState is false unless the new directory also
                    // counts as fallback, so the replayed lines are written without being cached
                    // again.
                    _instance.LogInformation($"Replaying cached logs with in-memory prefix: '{_inMemoryPrefix}'");
                    _instance.ReplayCachedLogs();
                }

                _instance.LogInformation("Logger reinitialisation completed successfully");
                _instance.LogInformation("Using log file: " + _instance._logFilePath);

                return true;
            }
            catch (Exception ex)
            {
                // If the failure came from constructing the new instance, _instance may still
                // point at the old, disposed logger, and this call then logs nothing.
                _instance?.LogError(ex, "Failed to reinitialize logger");
                return false;
            }
        }
    }

    /// <summary>
    /// Replays cached log entries from fallback state to the newly initialized logger
    /// </summary>
    private void ReplayCachedLogs()
    {
        try
        {
            // This is only a quick check; entries enqueued after it are still drained by the loop
            // below.
            if (_fallbackCache.IsEmpty)
            {
                LogInformation("No cached log entries to replay");
                return;
            }

            // The queue is drained into a list so the entries can be sorted, because a
            // ConcurrentQueue cannot be reordered in place.
            var cachedEntries = new List<CachedLogEntry>();

            // Dequeue all cached entries
            while (_fallbackCache.TryDequeue(out var entry))
            {
                // This copies only non-null entries, so the null check belongs to the loop and not
                // to the queue's contract.
                if (entry is not null) cachedEntries.Add(entry);
            }

            // This is reached when the queue emptied between the IsEmpty check and the dequeue
            // loop.
            if (cachedEntries.Count == 0)
            {
                LogInformation("No cached log entries found to replay");
                return;
            }

            // Sort by timestamp to maintain chronological order
            cachedEntries.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));

            LogInformation("==================== REPLAYING CACHED FALLBACK LOGS ====================");
            LogInformation($"Replaying {cachedEntries.Count} cached log entries from fallback state");

            var replayedCount = 0;
            foreach (var entry in cachedEntries)
            {
                try
                {
                    // Add replay prefix if this was an in-memory entry
                    var message = entry.IsInMemory ? $"[REPLAYED][{_inMemoryPrefix}] {entry.FormattedMessage}" : $"[REPLAYED] {entry.FormattedMessage}";

                    // LogInternalDirect does not add a component prefix or cache the entry, so a
                    // replayed message keeps its original component prefix.
                    LogInternalDirect(entry.Level, message, entry.Exception);
                    // A failure on one entry skips only that entry, so the success count can be
                    // lower than the number of entries dequeued.
                    replayedCount++;
                }
                catch (Exception)
                {
                    // Continue with other entries if one fails
                    // Continue processing remaining entries
                }
            }

            LogInformation($"Successfully replayed {replayedCount} cached log entries");
            LogInformation("==================== END REPLAYED FALLBACK LOGS ====================");

            // Reset cache count
            _cacheCount = 0;
        }
        catch (Exception ex)
        {
            LogError(ex, "Failed to replay cached logs");
        }
    }

    /// <summary>
    /// Adds a log entry to the cache if the logger is in fallback state
    /// </summary>
    private static void AddToCacheIfFallback(LogLevel level, string formattedMessage, Exception? exception)
    {
        // Callers of this method do not hold the lock, so the instance read here may be replaced
        // concurrently.
        var isFallback = _instance?._isFallbackState ?? false;
        // The check and the increment are separate steps, so concurrent callers can go slightly
        // past MaxCacheSize. Once the cap is reached, new entries are dropped rather than older
        // ones evicted.
        if (isFallback && _cacheCount < MaxCacheSize)
        {
            var cachedEntry = new CachedLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = level,
                FormattedMessage = $"[{_inMemoryPrefix}] {formattedMessage}",
                Exception = exception,
                IsInMemory = true
            };

            _fallbackCache.Enqueue(cachedEntry);
            Interlocked.Increment(ref _cacheCount);
        }
    }

    /// <summary>
    /// Determines if two logger configurations are equivalent
    /// </summary>
    private static bool ConfigurationsAreEqual(LiveGalleryLoggerConfiguration config1, LiveGalleryLoggerConfiguration config2)
    {
        // Directory comparison ignores case, while the timestamp must match exactly. A new session
        // timestamp therefore always forces a new file.
        return string.Equals(config1.LogDirectory, config2.LogDirectory, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(config1.SessionTimestamp, config2.SessionTimestamp, StringComparison.Ordinal) &&
               config1.EnableDebugLogging == config2.EnableDebugLogging;
    }

    /// <summary>
    /// Derives a safe subsystem name string from the current process name, defaulting to "App" for the main executable
    /// </summary>
    private static string DeriveSubsystemName()
    {
        // This runs once, from a static initializer; an exception here would make the whole type
        // unusable.
        var processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        // When launched via `dotnet Foo.dll`, ProcessName is the runtime host ("dotnet"),
        // not the application. Fall back to the entry assembly's name so log filenames
        // still identify the app as "SyreTo".
        if (processName.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
            if (!string.IsNullOrEmpty(entryAssemblyName))
            {
                processName = entryAssemblyName;
            }
        }

        // Strip a leading "SyreTo." namespace prefix for shorter, cleaner component labels
        if (processName.StartsWith("SyreTo.", StringComparison.OrdinalIgnoreCase))
        {
            // Stripping the prefix turns a process named, for example, "SyreTo.Worker"
            // into "Worker".
            processName = processName["SyreTo.".Length..];
        }

        // Both the host name and the app's own name map to "App".
        var baseName = processName switch
        {
            "dotnet" => "App",
            "SyreTo" => "App",
            null or "" => "Unknown",
            _ => processName
        };

        // The result becomes part of a file name, so characters that are invalid on this platform
        // are removed. If nothing is left, "Unknown" is used.
        var invalidChars = Path.GetInvalidFileNameChars();
        foreach (var c in baseName)
        {
            if (invalidChars.Contains(c))
            {
                var sb = new StringBuilder(baseName.Length);
                foreach (var ch in baseName)
                {
                    if (!invalidChars.Contains(ch)) sb.Append(ch);
                }
                var sanitized = sb.ToString();
                return string.IsNullOrWhiteSpace(sanitized) ? "Unknown" : sanitized;
            }
        }

        return baseName;
    }

    /// <summary>
    /// Initializes a new instance of LiveGalleryLogger with specified configuration and validates
    /// directory creation and permission requirements.
    /// Configures file paths with timestamp-based naming and sets up fallback behavior for directory
    /// creation failures
    /// </summary>
    private LiveGalleryLogger(LiveGalleryLoggerConfiguration configuration)
    {
        _currentConfiguration = configuration;
        _logDirectory = configuration.LogDirectory;
        _sessionTimestamp = configuration.SessionTimestamp;
        _enableDebugLogging = configuration.EnableDebugLogging;

        // Determine if this is a fallback state
        _isFallbackState = configuration.IsFallbackConfiguration ||
                          _logDirectory.Contains("Temp") ||
                          _logDirectory.Contains("Diagnostic") ||
                          _logDirectory.Contains("Fallback");

        // Ensure directory exists
        if (!Directory.Exists(_logDirectory))
        {
            try
            {
                Directory.CreateDirectory(_logDirectory);
            }
            catch (Exception)
            {
                // If we can't create the configured directory, we're in a fallback state
                _isFallbackState = true;
            }
        }

        // Construct full log file path using the subsystem prefix and session timestamp
        // Example: Logs\SyreTo_MainUI_20250428_115134.log
        _logFilePath = Path.Combine(_logDirectory, $"SyreTo_{_subsystemName}_{_sessionTimestamp}.log");

        // Initialize Serilog
        InitializeSerilog();
    }

    /// <summary>
    /// Configures Serilog logger instance with appropriate sinks, log levels, and execution dispatcher context
    /// </summary>
    private void InitializeSerilog()
    {
        try
        {
            // Derived flush interval: Immediate mode writes synchronously;
            // normal mode batches through an async queue.
            var isImmediateMode = _currentConfiguration!.FlushMode == LogFlushMode.Immediate;
            var flushInterval = isImmediateMode
                ? TimeSpan.Zero
                : _currentConfiguration.BatchFlushInterval;
            
            // Configure Serilog pipeline — shared: true allows in-app log viewers to
            // read the file while the logger is still writing.
            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Is(_currentConfiguration.MinimumLogEventLevel);
            
            // Shared mode lets other readers open the file while it is being written. Buffering is
            // turned off below, because shared mode does not allow buffering.
            bool useSharedMode = true;

            // File sink
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                if (isImmediateMode)
                {
                    // Immediate mode writes on the caller's thread with no queue, so every line is
                    // on disk when the call returns.
                    loggerConfig = loggerConfig.WriteTo.File(
                        _logFilePath,
                        LogEventLevel.Verbose,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB session-size backstop
                        shared: useSharedMode,
                        retainedFileCountLimit: 31);
                }
                else
                {
                    // In async mode, writes go through a background queue of 10000 events, so a
                    // flush is needed to guarantee that the file holds the latest lines.
                    loggerConfig = loggerConfig.WriteTo.Async(a =>
                        a.File(
                            _logFilePath,
                            LogEventLevel.Verbose,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: 1024 * 1024 * 1024,
                            buffered: !useSharedMode,
                            shared: useSharedMode,
                            flushToDiskInterval: flushInterval,
                            retainedFileCountLimit: 31),
                        bufferSize: 10000);
                }
            }

            // Broadcast sink targeting registered message handlers
            loggerConfig = loggerConfig.WriteTo.Sink(new UiBroadcastSink());

            _serilogLogger = loggerConfig.CreateLogger();
            // The global Serilog logger is replaced too, which is why ForceFlushAsync can flush
            // through Serilog.Log.
            Serilog.Log.Logger = _serilogLogger;

            if (_isFallbackState)
            {
                // In fallback mode this warning is also cached, so it is replayed later.
                LogWarning($"Logger initialized in fallback state - in-memory caching enabled for replay. In-memory prefix: '{_inMemoryPrefix}'");
                LogWarning("Reinitialisation recommended once proper settings are available");
            }
            else
            {
                LogInformation("Logger initialized with full configuration");
            }
        }
        catch (Exception ex)
        {
            // Write initialization error to a separate diagnostics file
            try
            {
                // This writes next to the configured directory; if that directory could not be
                // created, the write fails silently.
                var initLogFile = Path.Combine(_logDirectory, "serilog_init_error.txt");
                var errorMsg = $"{DateTime.UtcNow:O} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n";
                File.AppendAllText(initLogFile, errorMsg, Encoding.UTF8);
            }
            catch { }
            
            // If Serilog initialization fails, switch to fallback state
            _isFallbackState = true;
        }
    }

    /// <summary>
    /// Writes a log entry with specified severity level to configured output sinks
    /// </summary>
    public void Log(LogLevel level, string message, string? component = null, Exception? exception = null)
    {
        // Only this overload throws when no instance exists; the other log methods are instance
        // methods and need no check.
        if (!IsInitialised)
            throw new Exception("Logger not initialized. Call LiveGalleryLogger.Initialize() first.");

        // Passing a null component gives the label "General". An explicit component skips the
        // call-site path lookup.
        var memberName = component ?? "General";

        // Keep component prefix for this legacy overload
        var formattedMessage = $"[{memberName}] {message}";

        // If in fallback state, cache this log entry for later replay
        AddToCacheIfFallback(level, formattedMessage, exception);

        // Write immediately - no channel complexity
        LogInternalDirect(level, formattedMessage, exception);
    }

    /// <summary>
    /// Gets a value indicating whether debug logging is enabled
    /// </summary>
    public bool IsDebugEnabled => _enableDebugLogging;

    /// <summary>
    /// Structured trace logging with automatic component name derivation — debug-only
    /// </summary>
    public void LogTrace([InterpolatedStringHandlerArgument("")] LiveGalleryDebugLogHandler handler,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        // The handler only built a string when logging was enabled, so the flag is checked again
        // here to avoid logging an empty message.
        if (_enableDebugLogging) LogInternal(LogLevel.Trace, handler.ToStringAndClear(), null, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured debug logging with automatic component name derivation — debug-only
    /// </summary>
    public void LogDebug([InterpolatedStringHandlerArgument("")] LiveGalleryDebugLogHandler handler,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        if (_enableDebugLogging) LogInternal(LogLevel.Debug, handler.ToStringAndClear(), null, memberName, sourceFilePath);
    }

    /// <summary>
    /// String-based trace logging overload — debug-only
    /// </summary>
    public void LogTrace(string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        if (_enableDebugLogging) LogInternal(LogLevel.Trace, message, null, memberName, sourceFilePath);
    }

    /// <summary>
    /// String-based debug logging overload — debug-only
    /// </summary>
    public void LogDebug(string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        if (_enableDebugLogging) LogInternal(LogLevel.Debug, message, null, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured information logging with automatic component name derivation
    /// </summary>
    public void LogInformation(string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        LogInternal(LogLevel.Information, message, null, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured warning logging with automatic component name derivation
    /// </summary>
    public void LogWarning(string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        LogInternal(LogLevel.Warning, message, null, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured error logging with automatic component name derivation
    /// </summary>
    public void LogError(string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        LogInternal(LogLevel.Error, message, null, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured error logging with exception and automatic component name derivation
    /// </summary>
    public void LogError(Exception exception, string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        LogInternal(LogLevel.Error, message, exception, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured critical error logging with automatic component name derivation
    /// </summary>
    public void LogCritical(string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        LogInternal(LogLevel.Critical, message, null, memberName, sourceFilePath);
    }

    /// <summary>
    /// Structured critical error logging with exception and automatic component name derivation
    /// </summary>
    public void LogCritical(Exception exception, string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null)
    {
        LogInternal(LogLevel.Critical, message, exception, memberName, sourceFilePath);
    }

    public void LogInformation(string message, string component)
    {
        // Passing a null path makes GetComponentName use the given component string directly as
        // the label.
        LogInternal(LogLevel.Information, message, null, component, null);
    }

    public void LogWarning(string message, string component)
    {
        LogInternal(LogLevel.Warning, message, null, component, null);
    }

    public void LogError(string message, string component)
    {
        LogInternal(LogLevel.Error, message, null, component, null);
    }

    /// <summary>
    /// Internal structured logging implementation that writes immediately with prefix
    /// </summary>
    private void LogInternal(LogLevel level, string message, Exception? exception,
        string? memberName, string? sourceFilePath)
    {
        // Reinitialize and Dispose set _disposed, so calls through a retired instance are silently
        // dropped.
        if (_disposed) return;

        // Direct prefixing with derived component name
        var component = GetComponentName(sourceFilePath, memberName);
        // The component prefix is added once, here. Replay calls LogInternalDirect, so replayed
        // entries are not prefixed twice.
        var formattedMessage = $"[{component}] {message}";

        // If in fallback state, cache this log entry for later replay
        AddToCacheIfFallback(level, formattedMessage, exception);

        // Write immediately
        LogInternalDirect(level, formattedMessage, exception);
    }

    /// <summary>
    /// Direct logging implementation writing message immediately
    /// </summary>
    private void LogInternalDirect(LogLevel level, string formattedMessage, Exception? exception)
    {
        if (_disposed) return;

        try
        {
            // Write to Serilog (broadcast sink fires on emit)
            if (_serilogLogger != null && !_disposed)
            {
                // LogLevel.None and any other unlisted level match no case, but still return as if
                // written, so they are neither logged nor sent to the fallback path.
                switch (level)
                {
                    case LogLevel.Trace:
                        // The message is passed as a property value, not as the template, so
                        // braces in user text are not parsed as template holes.
                        _serilogLogger.Verbose(exception, "{Message}", formattedMessage);
                        break;
                    case LogLevel.Debug:
                        _serilogLogger.Debug(exception, "{Message}", formattedMessage);
                        break;
                    case LogLevel.Information:
                        _serilogLogger.Information(exception, "{Message}", formattedMessage);
                        break;
                    case LogLevel.Warning:
                        _serilogLogger.Warning(exception, "{Message}", formattedMessage);
                        break;
                    case LogLevel.Error:
                        _serilogLogger.Error(exception, "{Message}", formattedMessage);
                        break;
                    case LogLevel.Critical:
                        _serilogLogger.Fatal(exception, "{Message}", formattedMessage);
                        break;
                }
                // Returning here means FallbackLog runs only when there is no Serilog logger or
                // Serilog threw.
                return; // Success path - log went to Serilog
            }
        }
        catch (ObjectDisposedException)
        {
            // Intentionally ignored during shutdown
        }
        catch
        {
            // Intentionally ignored - fall through to fallback logging
        }

        // Fallback logging only when Serilog unavailable or disposed
        FallbackLog(level, formattedMessage, exception);
    }

    /// <summary>
    /// Direct fallback logging when Serilog is unavailable
    /// </summary>
    private void FallbackLog(LogLevel level, string formattedMessage, Exception? exception)
    {
        var timestamp = DateTime.UtcNow.ToString("HH:mm:ss.fff");
        // The prefix marks lines written while the instance is in fallback state.
        var fallbackIndicator = _isFallbackState ? $" [{_inMemoryPrefix}]" : string.Empty;
        var message = $"[{timestamp}] [{level}]{fallbackIndicator} {formattedMessage}";

        // Append exception details if present
        if (exception != null)
        {
            message += $"\nException: {exception}";
        }

        // Add newline
        message += Environment.NewLine;

        // Legacy fallback: notify subscribers of log messages written to file
        try
        {
            // Subscribers get the line even when the file append below is skipped or fails.
            LogAppended?.Invoke(message);
        }
        catch { /* Intentionally ignored */ }

        // Only write direct file IO if Serilog isn't working
        if (!string.IsNullOrEmpty(_logFilePath) && _serilogLogger == null)
        {
            try
            {
                File.AppendAllText(_logFilePath, message, Encoding.UTF8);
            }
            catch { /* Intentionally ignored */ }
        }
    }

    /// <summary>
    /// Resolves and caches a human-readable component name from a call site file path, 
    /// extracting the associated type identity from the path structure
    /// </summary>
    private string GetComponentName(string? sourceFilePath, string? memberName)
    {
        if (string.IsNullOrEmpty(sourceFilePath))
        {
            return memberName ?? "Unknown";
        }

        // The cache is keyed by the full call-site path and is never evicted, so it grows by one
        // entry per distinct source file that logs.
        return _componentNameCache.GetOrAdd(sourceFilePath, (path) =>
        {
            try
            {
                // GetFileNameWithoutExtension removes only the last extension, so "App.xaml.cs"
                // gives "App.xaml". That is why those two names appear below.
                var fileName = Path.GetFileNameWithoutExtension(path);

                // Handle known entry point assets identified from project structure
                var derived = fileName switch
                {
                    "App.xaml" => "App",
                    "MainWindow.xaml" => "MainWindow",
                    _ when fileName.EndsWith("ViewModel") => fileName,
                    _ when fileName.EndsWith("Service") => fileName,
                    _ when fileName.EndsWith("Page") => fileName,
                    _ => fileName
                };

                // Apart from the two .xaml cases, every branch returns the file name unchanged.
                return derived;
            }
            catch
            {
                return "Unknown";
            }
        });
    }

    /// <summary>
    /// Forces flush of all log data through Serilog's pipeline to destination file,
    /// synchronously awaiting completion
    /// </summary>
    public void ForceFlush()
    {
        if (_disposed) return;

        try
        {
            // Synchronous wait on exiting operations
            ForceFlushAsync().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Intentionally silent during shutdown - defensive exception swallow
        }
    }

    /// <summary>
    /// Asynchronously flushes pending log data through Serilog until buffer empty or disposed
    /// </summary>
    public async Task ForceFlushAsync()
    {
        if (_disposed) return;

        try
        {
            if (_serilogLogger != null)
            {
                // CloseAndFlushAsync closes the global Serilog logger, which this code sets to
                // this instance's logger. The field is cleared first so writes during the flush
                // go to FallbackLog, and a fresh logger is created afterwards.
                _serilogLogger = null;
                await Serilog.Log.CloseAndFlushAsync().ConfigureAwait(false);
                if (!_disposed) InitializeSerilog();
            }
        }
        catch (Exception)
        {
            // Intentionally silent during shutdown
        }
    }

    /// <summary>
    /// Static convenience method for getting log singleton and flushing synchronously
    /// </summary>
    public static void ForceFlushInstance() => Instance?.ForceFlush();

    /// <summary>
    /// Static convenience method for getting log singleton and flushing asynchronously
    /// </summary>
    public static async Task ForceFlushInstanceAsync()
    {
        var logger = Instance;
        if (logger is not null) await logger.ForceFlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reinitialises logger if currently operating in fallback state, otherwise no-op
    /// </summary>
    public static bool ReinitializeIfNeeded(LiveGalleryLoggerConfiguration newConfiguration)
        => IsInFallbackState || Instance == null
           ? Reinitialize(newConfiguration)
           : true;

    /// <summary>
    /// Clears the fallback cache and resets cache count, discarding all cached entries
    /// </summary>
    public static void ClearFallbackCache()
    {
        // Draining and then resetting is not atomic; entries added concurrently may remain in the
        // queue while the count reads zero.
        while (_fallbackCache.TryDequeue(out _)) { }
        _cacheCount = 0;
    }

    /// <summary>
    /// Manages disposal of logger resources including Serilog disposable references
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;

            try
            {
                var logger = _serilogLogger;
                // The field is cleared before Dispose, so concurrent writers see null and go to
                // the fallback path instead of a closing sink.
                _serilogLogger = null; // Mark local reference null early
                if (logger is IDisposable disposable) disposable.Dispose();
            }
            catch (Exception) { /* Intentionally ignored */ }
        }
    }

    /// <summary>
    /// Custom Serilog event sink that fires the LogAppended event for all emitted log events
    /// </summary>
    private sealed class UiBroadcastSink : ILogEventSink
    {
        private readonly IFormatProvider? _fmt;
        /// <summary>
        /// The queue is static and shared by every sink instance, so events from an old and a new
        /// logger can end up in the same batch.
        /// </summary>
        private static readonly ConcurrentQueue<string> _uiQueue = new();

        public UiBroadcastSink(IFormatProvider? fmt = null) { _fmt = fmt; }

        public void Emit(LogEvent logEvent)
        {
            try
            {
                var message = logEvent.RenderMessage(_fmt);
                // The timestamp is taken when the event is emitted, not from logEvent.Timestamp,
                // so replayed entries show replay time.
                var timestamp = DateTime.UtcNow.ToString("O");
                var formatted = $"[{timestamp}] [{logEvent.Level}] {message}";

                _uiQueue.Enqueue(formatted);

                // Count is always at least 1 right after Enqueue, so this block runs on every
                // event.
                if (_uiQueue.Count >= 1)
                {
                    List<string> batch = [];

                    // At most 50 lines are drained per event. Lines queued by concurrent emitters
                    // may be sent in another thread's batch.
                    do
                    {
                        string queued;
                        if (!_uiQueue.TryDequeue(out queued!)) break;
                        batch.Add(queued);
                    } while (batch.Count < 50);

                    if (batch.Count > 0)
                    {
                        try
                        {
                            var joined = string.Join("\n", batch);
                            // Batched lines are joined with "\n", so a subscriber may receive
                            // several log lines in a single call.
                            LogAppended?.Invoke(joined);
                        }
                        catch { /* Intentionally ignored */ }
                    }
                }
            }
            catch { /* Intentionally ignored */ }
        }
    }
}
