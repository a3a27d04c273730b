/*
 * Times one named operation from construction to Dispose and folds the elapsed milliseconds into a
 * process-wide running total and count per operation name. GetMetrics turns those totals into
 * averages. For example, two "Detect" scopes of 30 ms and 50 ms store (80, 2) and report an
 * average of 40.0.
 */
using SyreTo.Core.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;

public class PerformanceScope : IDisposable
{
    private readonly string _operation;
    private readonly Stopwatch _stopwatch;
    private readonly int _faceCount;
    /// <summary>
    /// Shared by every instance and thread. Each entry is created with Count 1, so the average
    /// division in GetMetrics never divides by zero.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long TotalMs, int Count)> _metrics = new();

    public PerformanceScope(string operation, int faceCount = 0)
    {
        _operation = operation;
        _faceCount = faceCount;
        _stopwatch = Stopwatch.StartNew();
    }

    public void Dispose()
    {
        _stopwatch.Stop();
        _metrics.AddOrUpdate(_operation,
            _ => (_stopwatch.ElapsedMilliseconds, 1),
            (key, old) => (old.TotalMs + _stopwatch.ElapsedMilliseconds, old.Count + 1));

        // The debug line is written only when a logger instance exists, and the face count is
        // appended only when it is above zero.
        if (LiveGalleryLogger.Instance is { } logger)
            logger.LogDebug($"{_operation}: {_stopwatch.ElapsedMilliseconds}ms{(_faceCount > 0 ? $", Faces: {_faceCount}" : "")}");
    }

    public static IReadOnlyDictionary<string, (double AvgMs, int Count)> GetMetrics() =>
        _metrics.ToDictionary(kvp => kvp.Key, kvp => ((double)kvp.Value.TotalMs / kvp.Value.Count, kvp.Value.Count));
}
