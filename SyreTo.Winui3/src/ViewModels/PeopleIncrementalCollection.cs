/*
 * Feeds a WinUI list with people read from the database one page at a time through
 * ISupportIncrementalLoading. Each LoadMoreItemsAsync call runs LoadSegmentAsync, which reads one
 * page at the current offset, converts each entity to a PersonModel, queues each Add onto the main
 * window's dispatcher queue and then advances the offset. Reset and the loader share a generation
 * counter, so a load that overlaps a reset drops its results. The nested TaskToAsyncOperation
 * wraps the task as the IAsyncOperation the list control expects and raises its Completed handler
 * once.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using SyreTo.Core.DataBase;
using SyreTo.Core.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;


namespace SyreTo.Winui3.ViewModels
{
    public class PeopleIncrementalCollection : ObservableCollection<PersonModel>, ISupportIncrementalLoading
    {
        private readonly DatabaseService _databaseService;
        private readonly int _pageSize;

        /// <summary>
        /// Index of the next row to request; it grows by the size of each loaded page and returns
        /// to 0 on Reset.
        /// </summary>
        private int _currentOffset;
        private bool _isLoading;
        private bool _hasMoreItems = true;
        /// <summary>
        /// Reset bumps this value; a load compares its captured copy with it to learn whether the
        /// list was cleared while the load waited.
        /// </summary>
        private int _generation;

        public PeopleIncrementalCollection(DatabaseService databaseService, int pageSize = 50)
        {
            _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
            // A page size of zero or below falls back to 50, so both 0 and -5 give 50.
            if (pageSize <= 0) pageSize = 50;
            _pageSize = pageSize;
            _currentOffset = 0;
        }

        /// <summary>
        /// Reports false while a page is being read, so the list does not ask for another page
        /// during a load.
        /// </summary>
        public bool HasMoreItems => _hasMoreItems && !_isLoading;

        public void Reset()
        {
            // Bumping the generation first makes a load still waiting on the database discard its
            // page, and makes any Add calls it already queued skip.
            _generation++;
            _currentOffset = 0;
            _hasMoreItems = true;
            Clear();
        }

        public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count)
        {
            // The requested count is not used; each call loads one page of _pageSize items.
            return new TaskToAsyncOperation(LoadSegmentAsync());
        }

        private async Task<LoadMoreItemsResult> LoadSegmentAsync()
        {
            // A call made during a load returns zero items instead of reading the same offset
            // twice.
            if (_isLoading)
            {
                return new LoadMoreItemsResult { Count = 0 };
            }
            _isLoading = true;
            int loadedCount = 0;
            try
            {
                if (App.MainWindow != null)
                {
                    int take = _pageSize;

                    int generation = _generation;
                    var entities = await _databaseService.GetPeopleSegmentAsync(_currentOffset, take);
                    // If Reset ran while the query was awaited, the page belongs to the cleared
                    // list and is dropped, leaving the offset as Reset set it.
                    if (generation != _generation)
                    {
                        return new LoadMoreItemsResult { Count = 0 };
                    }

                    foreach (var entity in entities)
                    {
                        var model = PersonModel.FromEntity(entity);
                        // Adds run later on the main window's dispatcher queue, so loadedCount
                        // counts queued items, and the check inside the lambda drops an item if
                        // Reset runs before it is dequeued.
                        App.MainWindow.DispatcherQueue.TryEnqueue(() => { if (generation == _generation) Add(model); });
                        loadedCount++;
                    }

                    _currentOffset += loadedCount;

                    // A short page marks the end: with a page size of 50, pages of 50 and then 12
                    // give offsets 50 and 62, and no further loads follow.
                    if (loadedCount < take || loadedCount == 0)
                    {
                        _hasMoreItems = false;
                    }

                    return new LoadMoreItemsResult { Count = (uint)loadedCount };
                }
                else
                {
                    throw new InvalidOperationException("MainWindow is not available.");
                }
            }
            catch
            {
                // Any failure, including a missing main window, stops further loading until Reset
                // sets the flag again.
                _hasMoreItems = false;
                return new LoadMoreItemsResult { Count = 0 };
            }
            finally
            {
                // Cleared on every path so that HasMoreItems can report true again.
                _isLoading = false;
            }
        }

        private class TaskToAsyncOperation : IAsyncOperation<LoadMoreItemsResult>
        {
            private readonly Task<LoadMoreItemsResult> _task;

            public TaskToAsyncOperation(Task<LoadMoreItemsResult> task)
            {
                _task = task;
                // Watching starts at construction, so completion is noticed even before a handler
                // is assigned.
                WatchAsync();
            }

            public LoadMoreItemsResult GetResults()
            {
                // Blocks until the task ends and rethrows its exception if it failed.
                return _task.GetAwaiter().GetResult();
            }

            private AsyncOperationCompletedHandler<LoadMoreItemsResult> _completed;
            private int _completedInvoked;

            public AsyncOperationCompletedHandler<LoadMoreItemsResult> Completed
            {
                get => _completed;
                set
                {
                    _completed = value;
                    if (_task.IsCompleted)
                    {
                        InvokeCompleted();
                    }
                }
            }

            private void InvokeCompleted()
            {
                var handler = _completed;
                // The exchange lets only the first caller, WatchAsync or the Completed setter, run
                // the handler, even when both race.
                if (handler != null && Interlocked.Exchange(ref _completedInvoked, 1) == 0)
                {
                    handler(this, Status);
                }
            }

            public uint Id => 0;

            public AsyncStatus Status
            {
                get
                {
                    if (_task.IsCanceled)
                    {
                        return AsyncStatus.Canceled;
                    }

                    if (_task.IsFaulted)
                    {
                        return AsyncStatus.Error;
                    }

                    return _task.IsCompleted
                        ? AsyncStatus.Completed
                        : AsyncStatus.Started;
                }
            }

            /// <summary>
            /// Null unless the task faulted; in that case it is the task's AggregateException.
            /// </summary>
            public Exception ErrorCode => _task.Exception;

            public void Cancel()
            {
                // Ei operaatiota: taustatyö ei tue peruutusta tässä.
            }

            public void Close()
            {
                // Kuittaus riittää; ei ylimääräistä puhdistusta.
            }

            private async Task WatchAsync()
            {
                try
                {
                    await _task.ConfigureAwait(false);
                }
                finally
                {
                    // Runs in finally so the handler also sees faulted tasks. A handler assigned
                    // after completion is invoked by the Completed setter.
                    InvokeCompleted();
                }
            }
        }
    }
}
