/*
 * Runs the database initialization once per process, whatever the number of callers. The first
 * caller flips _initialized with Interlocked.Exchange and does the work; every later caller awaits
 * the shared TaskCompletionSource and so sees the same success or the same exception.
 */
using SyreTo.Core.DataBase;
using SyreTo.Core.Services;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace SyreTo.Winui3.Startup
{
    internal static class StartupInitializer
    {
        private static int _initialized;
        /// <summary>
        /// RunContinuationsAsynchronously keeps waiting callers from resuming inline on the thread
        /// that completes the source.
        /// </summary>
        private static readonly TaskCompletionSource<bool> _initDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public static async Task EnsureInitializedAsync(IServiceProvider services, CancellationToken cancellationToken = default)
        {
            // The flag is never reset, so after a failure later calls rethrow the stored exception
            // rather than retrying. Only the first caller's cancellationToken reaches the database
            // call; waiters ignore theirs.
            if (Interlocked.Exchange(ref _initialized, 1) == 1)
            {
                await _initDone.Task.ConfigureAwait(false);
                return;
            }

            try
            {
                if (services.GetService(typeof(DatabaseService)) is not DatabaseService db) throw new InvalidOperationException("DatabaseService not registered in DI.");
                await db.InitialiseDatabaseAsync(true, false, cancellationToken).ConfigureAwait(false);
                _initDone.TrySetResult(true);
            }
            catch (Exception ex)
            {
                _initDone.TrySetException(ex);
                throw;
            }
        }
    }
}
