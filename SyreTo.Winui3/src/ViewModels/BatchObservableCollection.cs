/*
 * Wraps ObservableCollection so that a batch of adds, removes or a full replacement raises one
 * Reset notification instead of one event per item. SuspendNotifications sets a flag that
 * OnCollectionChanged checks. While the flag is set, each change event is swallowed and only
 * recorded. Disposing the returned handle clears the flag and raises a single Reset if anything
 * was recorded. AddRange, RemoveRange and Reset each wrap their loop in that handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace SyreTo.Winui3.ViewModels
{
    public class BatchObservableCollection<T> : ObservableCollection<T>
    {
        private bool _suppressNotifications = false;
        /// <summary>
        /// Set by OnCollectionChanged while suppressed; disposal raises a Reset only when this is
        /// true, so a batch that changes nothing raises no event.
        /// </summary>
        private bool _changesDuringSuppress = false;

        // Use this when you want to suppress notifications around a batch of changes.
        public IDisposable SuspendNotifications()
        {
            _suppressNotifications = true;
            _changesDuringSuppress = false;
            return new DisposableAction(() =>
            {
                _suppressNotifications = false;
                // Fire a single reset so the UI re-reads the collection once.
                if (_changesDuringSuppress)
                {
                    // A Reset tells listeners to re-read the whole collection, because the
                    // swallowed per-item events are not replayed.
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    _changesDuringSuppress = false;
                }
            });
        }

        // Batch add
        public void AddRange(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            using (SuspendNotifications())
            {
                // Each base.Add raises a change that OnCollectionChanged swallows, so adding three
                // items gives three swallowed events and one Reset.
                foreach (var it in items)
                    base.Add(it);
            }
            // on dispose we emit a Reset once (if something changed)
        }

        // Batch remove
        public void RemoveRange(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            using (SuspendNotifications())
            {
                // Remove skips items that are not in the collection and raises no event for them,
                // so if none match, no Reset follows.
                foreach (var it in items)
                    base.Remove(it);
            }
        }

        // Reset with new items (replaces content)
        public void Reset(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            using (SuspendNotifications())
            {
                Clear();
                foreach (var it in items)
                    base.Add(it);
            }
        }

        // We override base OnCollectionChanged behaviour:
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_suppressNotifications)
            {
                _changesDuringSuppress = true;
                return;
            }

            base.OnCollectionChanged(e);
        }

        private class DisposableAction : IDisposable
        {
            private readonly Action _action;
            private bool _disposed = false;
            public DisposableAction(Action action) { _action = action ?? throw new ArgumentNullException(nameof(action)); }
            public void Dispose()
            {
                if (!_disposed)
                {
                    _action();
                    _disposed = true;
                }
            }
        }
    }
}
