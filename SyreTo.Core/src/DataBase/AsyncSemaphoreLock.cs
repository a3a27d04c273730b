using System.Threading;
using System.Threading.Tasks;

namespace SyreTo.Core.DataBase;

/// <summary>
/// Async-friendly RAII wrapper around a <see cref="SemaphoreSlim"/>, equivalent to a standard C++ <c>std::lock_guard</c> but safe to use across <c>await</c> boundaries.
/// </summary>
/// <remarks>
/// Prefer <see cref="SemaphoreSlim"/> over <see cref="Mutex"/> in async code: a mutex is owned by the thread that
/// acquired it, and the continuation after an <c>await</c> may run on a different thread that cannot release it.
/// A semaphore initialized to 1 has the same mutual-exclusion semantics but its count decouples acquisition from
/// the thread identity, so the lock can safely span <c>await</c> boundaries.
///
/// Usage:
/// <code>
/// await using var guard = await AsyncSemaphoreLock.WaitAsync(_semaphore);
/// // critical section
/// </code>
/// </remarks>
public sealed class AsyncSemaphoreLock : IAsyncDisposable
{
    private readonly SemaphoreSlim semaphore;
    /// <summary>
    /// This flag is not synchronized, so concurrent DisposeAsync calls on one guard can both see it
    /// unset.
    /// </summary>
    private bool disposed;

    // Constructor is private; use the asynchronous factory method below, which guarantees the semaphore has been acquired successfully before any user code runs.
    private AsyncSemaphoreLock(SemaphoreSlim semaphore)
    {
        this.semaphore = semaphore;
    }

    /// <summary>Acquires exclusive access to <paramref name="semaphore"/> and returns a disposable guard.</summary>
    /// <remarks>The semaphore is released only when the returned guard is disposed, so the guard may freely span multiple <c>await</c> expressions inside the critical section.</remarks>
    public static async Task<AsyncSemaphoreLock> WaitAsync(
        SemaphoreSlim semaphore,
        CancellationToken cancellationToken = default)
    {
        // If cancellation throws here, no guard is created, so nothing is released for a wait that
        // never acquired the semaphore.
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AsyncSemaphoreLock(semaphore);
    }

    /// <summary>Releases the semaphore exactly once; subsequent calls are no-ops.</summary>
    /// <remarks>Idempotency matters because the guard may be disposed more than once; without this guard, releasing twice would corrupt the semaphore's internal count.</remarks>
    public ValueTask DisposeAsync()
    {
        if (!disposed)
        {
            // Release comes before the flag is set, so if Release throws (SemaphoreFullException),
            // the guard stays undisposed.
            semaphore.Release();
            disposed = true;
        }

        return ValueTask.CompletedTask;
    }
}
