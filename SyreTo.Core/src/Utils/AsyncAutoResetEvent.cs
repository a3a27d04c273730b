namespace SyreTo.Core.Utils
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// An async version of AutoResetEvent
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    public sealed class AsyncAutoResetEvent
    {
        /// <summary>
        /// One shared completed task is returned for every already-signalled wait, so that path
        /// allocates nothing.
        /// </summary>
        private static readonly Task completed = Task.FromResult(true);
        private readonly Lock mutex      = new();
        private          bool signaled;
        private          int waiters;
        /// <summary>
        /// Continuations run asynchronously so that Set, which completes this under the lock, does
        /// not run waiter code while holding it.
        /// </summary>
        private          TaskCompletionSource<bool> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Create a new AsyncAutoResetEvent
        /// </summary>
        /// <param name="initialState">is the AsyncAutoResetEvent initially signaled or not signaled</param>
        public AsyncAutoResetEvent(bool initialState = false)
        {
            // When starting signalled, the first wait consumes the flag and gets the completed
            // task.
            if (!initialState) return;

            this.tcs.SetResult(true);
            this.tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            this.signaled = true;
        }

        /// <summary>
        /// Will wait for a signal
        /// </summary>
        /// <returns>a Task that will complete when a signal has been received</returns>
        public Task WaitAsync(CancellationToken cancellationToken = default)
        {
            using (this.mutex.EnterScope())
            {
                // Consuming the flag here is what makes the event auto-reset: one Set releases
                // exactly one wait.
                if (this.signaled)
                {
                    this.signaled = false;
                    return completed;
                }

                // An already-cancelled token yields a cancelled task without joining the waiters.
                if (cancellationToken.IsCancellationRequested)
                {
                    return Task.FromCanceled(cancellationToken);
                }

                // All waiters share the current source; Set completes it and replaces it, so
                // waiters queued before a Set are released together.
                var current = this.tcs;
                this.waiters++;

                // Pre-cache so the continuation closure doesn't alloc per invocation
                if (!cancellationToken.CanBeCanceled)
                {
                    return current.Task;
                }

                // Cancelling one waiter ends only its own task; the shared source stays for the
                // others.
                var waitTask = current.Task.WaitAsync(cancellationToken);

                // A cancelled waiter no longer counts towards the pending waiters of its source.
                _ = waitTask.ContinueWith(
                    _ =>
                    {
                        using (this.mutex.EnterScope())
                        {
                            if (this.tcs == current) this.waiters--;
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnCanceled,
                    TaskScheduler.Default);
                return waitTask;
            }
        }

        /// <summary>
        /// Will wait for a signal with a timeout
        /// </summary>
        /// <param name="timeout">the amount of time to wait for a signal before timing out</param>
        /// <param name="cancellationToken">If the task is cancelled</param>
        /// <returns>a boolean to indicate if the signal was received or not</returns>
        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // On timeout the underlying wait stays pending and can still consume a later signal.
            var waitTask = this.WaitAsync(cancellationToken);
            var delayTask = Task.Delay(timeout, cancellationToken);
            return await Task.WhenAny(waitTask, delayTask).ConfigureAwait(false) == waitTask;
        }

        /// <summary>
        /// Sends a signal that will complete the first uncompleted Task returned by <see cref="WaitAsync()"/>.
        /// If no waiting Task exists then the next call to WaitAsync will return a completed Task.
        /// Only one Task returned by WaitAsync will be completed for each call to set.
        /// </summary>
        public void Set()
        {
            using (this.mutex.EnterScope())
            {
                // Signals do not accumulate: a second Set before any wait is ignored.
                if (this.signaled) return;

                if (this.waiters == 0)
                {
                    this.signaled = true;
                    return;
                }

                this.waiters = 0;
                this.tcs.TrySetResult(true);
                // A fresh source ensures later waits block until the next Set.
                this.tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }
}
