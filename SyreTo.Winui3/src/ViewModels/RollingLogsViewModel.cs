using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using SyreTo.Core.Logging;
using System.Windows.Input;
using Microsoft.UI.Dispatching;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// Observable collection that provides range patch methods which suppress
/// individual CollectionChanged notifications and emit a single range
/// notification at the end (falling back to Reset if that fails).
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// While set, both collection and property notifications are swallowed, including the Count and
    /// indexer changes raised by each Insert or RemoveAt. The range methods raise one combined
    /// event afterwards.
    /// </summary>
    private bool _suppressNotification;

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (_suppressNotification) return;
        base.OnCollectionChanged(e);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (_suppressNotification) return;
        base.OnPropertyChanged(e);
    }

    public void InsertRangeAtStart(IEnumerable<T> items)
    {
        if (items == null) return;
        var list = items as IList<T> ?? items.ToList();
        if (list.Count == 0) return;

        try
        {
            _suppressNotification = true;
            // Inserting at index 0 in reverse keeps the batch in its given order at the front. For
            // example, [a,b,c] onto [x] gives [c,x], then [b,c,x], then [a,b,c,x].
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Insert(0, list[i]);
            }
        }
        finally
        {
            _suppressNotification = false;
            try
            {
                // The cast can throw when the source is only a generic IList<T>, and a handler can
                // throw too. Either way the catch below falls back to a Reset.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (System.Collections.IList)list, 0));
            }
            catch
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }

    public void RemoveRangeAtEnd(int count)
    {
        if (count <= 0) return;
        // A count larger than the collection is clamped, so removing 10 from 4 items removes all
        // 4.
        if (count > Count) count = Count;
        if (count == 0) return;

        var removed = new System.Collections.Generic.List<T>(count);
        try
        {
            _suppressNotification = true;
            for (int i = 0; i < count; i++)
            {
                var item = this[Count - 1];
                // Inserting each removed item at the front keeps the removed list in collection
                // order, which the Remove event below reports.
                removed.Insert(0, item);
                RemoveAt(Count - 1);
            }
        }
        finally
        {
            _suppressNotification = false;
            try
            {
                // The removed block started at the old Count minus count, which is the Count after
                // removal.
                var index = this.Count; // index after removal
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, (System.Collections.IList)removed, index));
            }
            catch
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}

/// <summary>
/// Simple view-model that exposes a small, capped collection of recent log lines
/// suitable for binding to the main window's log view. Hooks into
/// <see cref="LiveGalleryLogger.LogAppended"/> and only updates the UI when
/// not paused (auto-scroll) to minimize overhead.
/// </summary>
public class RollingLogsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly DispatcherQueue _dispatcher;
    private readonly Timer _flushTimer;
    private int _maxLines = 500; // default keep last 500 lines for binding
    private const int FlushIntervalMs = 200; // flush up to every 200ms
    private const int MaxPendingItems = 5000;
    private const int MaxItemsPerDispatch = 50;

    // Use a concurrent queue for producers (lock-free enqueue)
    private readonly ConcurrentQueue<string> _pending = new();

    // Use the bulk observable collection so we can suppress per-item notifications
    private readonly BulkObservableCollection<string> _lines = new();

    private bool _isLogPaused = true; // paused by default

    // Profiling counters
    private long _totalEnqueuedCount;
    private long _totalDroppedCount;
    private long _totalFlushes;
    private long _totalDispatchedItems;
    private long _lastFlushItemCount;
    private long _lastUiMs;
    private readonly Stopwatch _uptime = Stopwatch.StartNew();

    // Periodically report profiling output to the rolling logs
    private int _flushesSinceLastReport;
    private const int ReportFlushInterval = 25;

    /// <summary>
    /// Number of flushes required before the viewmodel marks profiling data as
    /// ready. Configurable so callers can make unit tests fast.
    /// </summary>
    public int PerfReportFlushThreshold { get; set; } = 125;

    /// <summary>
    /// Snapshot of performance metrics suitable for serialization.
    /// </summary>
    public class PerfSnapshot
    {
        public DateTime Timestamp { get; set; }
        public long UptimeMs { get; set; }
        public long TotalEnqueued { get; set; }
        public long TotalDropped { get; set; }
        public long TotalFlushes { get; set; }
        public long TotalDispatched { get; set; }
        public double AveragePerFlush { get; set; }
        public long LastFlushItemCount { get; set; }
        public long LastUiMs { get; set; }
        public int PendingNow { get; set; }
    }

    /// <summary>
    /// True once the number of flushes has reached <see cref="PerfReportFlushThreshold"/>.
    /// </summary>
    public bool PerfReady { get; private set; }

    /// <summary>
    /// JSON string containing the most recent performance snapshot. May be
    /// non-empty when <see cref="PerfReady"/> is true.
    /// </summary>
    public string? LastProfileJson { get; private set; }

    /// <summary>
    /// Last performance snapshot data.
    /// </summary>
    public PerfSnapshot? LastSnapshot { get; private set; }

    public RollingLogsViewModel()
    {
        // GetForCurrentThread returns null off a dispatcher thread, so this view-model cannot be
        // built from a background thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread() ?? throw new InvalidOperationException("RollingLogsViewModel must be created on UI thread");
        RefreshLogCommand = new SimpleRelayCommand(RefreshLog);

        try
        {
            // LogAppended is a static event. Dispose must unsubscribe, or the logger keeps this
            // instance alive and keeps calling into it.
            LiveGalleryLogger.LogAppended += OnLogAppended;
        }
        catch
        {
        }

        // Start a periodic flush timer. The timer callback will drain pending lines
        // and enqueue a single Dispatcher call to apply them to the ObservableCollection.
        _flushTimer = new Timer(FlushTimerCallback, null, FlushIntervalMs, FlushIntervalMs);

        // Ensure the UI has an empty collection so bindings render immediately
        try
        {
            _dispatcher.TryEnqueue(() =>
            {
                OnPropertyChanged(nameof(Lines));
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Diagnostic helper used to surface internal failures to rolling logs
    /// via the LiveGalleryLogger.
    /// </summary>
    private void LogDiag(string message)
    {
        try
        {
            // Route diagnostics into the central rolling logger so they appear in LiveGalleryWindow
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogDebug(message);
        }
        catch
        {
            // swallow - diagnostics must not throw
        }
    }

    /// <summary>
    /// Now defaults to paused meaning we do not add the lines to the display.
    /// </summary>
    public bool IsLogPaused
    {
        get => _isLogPaused;
        set
        {
            if (_isLogPaused != value)
            {
                _isLogPaused = value;
                OnPropertyChanged(nameof(IsLogPaused));
            }
        }
    }

    /// <summary>
    /// Exposed collection bound to the UI. Read-only property of the ObservableCollection.
    /// </summary>
    public BulkObservableCollection<string> Lines => _lines;

    /// <summary>
    /// Command to refresh the log display (enables auto-scroll mode).
    /// </summary>
    public ICommand RefreshLogCommand { get; private set; }

    /// <summary>
    /// Called by the logger whenever new text is appended. Enqueues lines for
    /// later batched application. This avoids posting a Dispatcher item per
    /// write which was causing heavy contention and UI pressure.
    /// </summary>
    private void OnLogAppended(string line)
    {
        if (PerfReady)
        {
            GetLastProfileJson();
        }

        // While paused, incoming lines are discarded rather than queued, so unpausing shows only
        // lines logged afterwards.
        if (_isLogPaused) return;
        try
        {
            if (string.IsNullOrEmpty(line)) return;

            // Split into logical lines but avoid creating many intermediate strings
            var parts = line.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var trimmed = p.TrimEnd('\r');
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Drop oldest if queue is full
                if (_pending.Count >= MaxPendingItems)
                {
                    // dequeue one (oldest) to make room
                    _pending.TryDequeue(out _);
                    _pending.Enqueue(trimmed);
                    Interlocked.Increment(ref _totalDroppedCount);
                }
                else
                {
                    _pending.Enqueue(trimmed);
                    Interlocked.Increment(ref _totalEnqueuedCount);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Timer callback that drains the pending queue and merges up to a wider batch
    /// into the bound collection using larger prepend batches and a single Dispatcher call.
    /// This reduces per-item UI overhead while still bounding memory.
    /// </summary>
    private void FlushTimerCallback(object? state)
    {
        var sw = Stopwatch.StartNew();

        // System.Threading.Timer callbacks run on the thread pool and may overlap. Draining the
        // ConcurrentQueue lets each line go to only one tick.
        if (_pending.IsEmpty)
        {
            sw.Stop();
            return;
        }

        var drainSw = Stopwatch.StartNew();
        var items = new List<string>();
        while (_pending.TryDequeue(out var l))
        {
            items.Add(l);
        }
        drainSw.Stop();

        // If no items, nothing to do
        if (items.Count == 0)
        {
            sw.Stop();
            return;
        }

        // Bound single-dispatch size to avoid large UI churn; keep latest K items only
        if (items.Count > MaxItemsPerDispatch)
        {
            items = items.GetRange(items.Count - MaxItemsPerDispatch, MaxItemsPerDispatch);
        }

        var batchCount = items.Count;
        var drainedMs = drainSw.ElapsedMilliseconds;

        try
        {
            // Time only the UI enqueue call and the UI-side application of changes
            var enqueueSw = Stopwatch.StartNew();
            // items is a fresh list each tick, so the UI lambda never shares it with a later tick.
            var queued = _dispatcher.TryEnqueue(() =>
            {
                var uiSw = Stopwatch.StartNew();
                try
                {
                    // Prepend the batch in a single range operation (in order)
                    _lines.InsertRangeAtStart(items);

                    // Trim to max lines by removing the tail in a single operation
                    if (_lines.Count > _maxLines)
                    {
                        // For example, 480 existing lines plus a 50-line batch gives 530, so the
                        // 30 oldest lines at the tail are removed.
                        var toRemove = _lines.Count - _maxLines;
                        _lines.RemoveRangeAtEnd(toRemove);
                    }

                    OnPropertyChanged(nameof(Lines));

                    // _totalFlushes counts only UI callbacks that got this far. A tick whose
                    // dispatch failed or threw is not included.
                    Interlocked.Increment(ref _totalFlushes);
                    Interlocked.Add(ref _totalDispatchedItems, items.Count);
                    _lastFlushItemCount = items.Count;
                }
                catch (Exception ex)
                {
                    // Route UI exceptions to diagnostics so we can see why
                    // enqueued updates aren't appearing in the rolling log.
                    LogDiag($"RollingLogs: UI callback exception: {ex.Message}");
                }
                finally
                {
                    // Set in finally, so _lastUiMs also records callbacks that threw.
                    uiSw.Stop();
                    _lastUiMs = uiSw.ElapsedMilliseconds;
                }
            });
            enqueueSw.Stop();

            if (!queued)
            {
                // log failure to diagnostics
                LogDiag($"RollingLogs: dispatcher.TryEnqueue returned false for batch={batchCount} drainedMs={drainedMs} enqueueMs={enqueueSw.ElapsedMilliseconds}");
            }
        }
        catch (Exception ex)
        {
            // log exception to diagnostics
            LogDiag($"RollingLogs: dispatcher exception for batch={batchCount} drainedMs={drainedMs} ex={ex.Message}");
        }
        finally
        {
            sw.Stop();

            // Periodically emit a concise profiling line to the rolling logger
            if (Interlocked.Increment(ref _flushesSinceLastReport) >= ReportFlushInterval)
            {
                try
                {
                    ReportProfile();
                }
                catch
                {
                }

                // The counter resets even if ReportProfile threw, because its exceptions are
                // swallowed above.
                Interlocked.Exchange(ref _flushesSinceLastReport, 0);
            }
        }
    }

    /// <summary>
    /// Compute a snapshot of current perf counters and emit it to the rolling logger.
    /// Also populate <see cref="LastProfileJson"/> and <see cref="PerfReady"/> so
    /// tests can synchronize on profiling output.
    /// </summary>
    private void ReportProfile()
    {
        try
        {
            var enq = Interlocked.Read(ref _totalEnqueuedCount);
            var drop = Interlocked.Read(ref _totalDroppedCount);
            var flushes = Interlocked.Read(ref _totalFlushes);
            var dispatched = Interlocked.Read(ref _totalDispatchedItems);
            // For example, 1000 dispatched lines over 40 flushes gives 25.0. With no flushes the
            // average is 0, which avoids dividing by zero.
            var avgPerFlush = flushes == 0 ? 0.0 : (double)dispatched / flushes;

            var snapshot = new PerfSnapshot
            {
                Timestamp = DateTime.UtcNow,
                UptimeMs = _uptime.ElapsedMilliseconds,
                TotalEnqueued = enq,
                TotalDropped = drop,
                TotalFlushes = flushes,
                TotalDispatched = dispatched,
                AveragePerFlush = avgPerFlush,
                LastFlushItemCount = _lastFlushItemCount,
                LastUiMs = _lastUiMs,
                PendingNow = _pending.Count
            };

            LastSnapshot = snapshot;

            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
            LastProfileJson = json;

            var report = $"RollingLogs PROFILE: uptime={snapshot.UptimeMs}ms enq={snapshot.TotalEnqueued} dropped={snapshot.TotalDropped} flushes={snapshot.TotalFlushes} dispatched={snapshot.TotalDispatched} avgPerFlush={snapshot.AveragePerFlush:F1} lastFlushItems={snapshot.LastFlushItemCount} lastUiMs={snapshot.LastUiMs} pendingNow={snapshot.PendingNow}";
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation(report, "RollingLogs");

            // With the default threshold of 125, PerfReady needs at least 125 completed flushes,
            // roughly 25 s of steady logging. A threshold of zero or less never sets it. It is
            // only checked when a report runs, so it can become true up to 25 ticks late.
            if (PerfReportFlushThreshold > 0 && snapshot.TotalFlushes >= PerfReportFlushThreshold)
            {
                PerfReady = true;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retrieve the serialized JSON for the most recently emitted performance snapshot.
    /// Useful for debugging or tests that want to read the nested values.
    /// </summary>
    public string? GetLastProfileJson()
    {
        return LastProfileJson;
    }

    /// <summary>
    /// Unpauses the log and adds a marker line. Lines logged while paused are not recovered.
    /// </summary>
    public void RefreshLog()
    {
        // Legacy RefreshLog-enables auto-scroll. With the new pause-by-default
        // approach this doesn't explicitly clear lines anymore; it just makes
        // the log display active and shows the most recent lines.
        IsLogPaused = false; // enable auto-scroll when manually refreshing

        try
        {
            _dispatcher.TryEnqueue(() =>
            {
                // Add a visual cue that we've refreshed
                var line = $"[{DateTime.Now:HH:mm:ss}] Log refresh enabled - showing real-time updates";
                // This bypasses the pending queue and the _maxLines trim. The cap is only
                // reapplied on the next flush that carries lines.
                _lines.Insert(0, line);
                OnPropertyChanged(nameof(Lines));
            });
        }
        catch
        {
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public void Dispose()
    {
        try
        {
            LiveGalleryLogger.LogAppended -= OnLogAppended;
        }
        catch
        {
        }

        try
        {
            // A timer callback already started may still run after this returns.
            _flushTimer?.Dispose();
        }
        catch
        {
        }
    }
}
