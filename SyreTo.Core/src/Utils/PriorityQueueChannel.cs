/*
 * Exposes one lock-guarded priority queue through the standard channel reader and writer API, so
 * items come out smallest priority value first whatever order they were written in. Writers
 * enqueue under the shared lock and wake every pending read wait. Readers either dequeue at once
 * or park a completion source in the waiter list. Completing the writer marks the channel closed,
 * keeps an optional error, and releases all parked waits with false. After that, writes are
 * refused while items already queued can still be read.
 */
using SyreTo.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SyreTo.Core.Utils
{
    public class PriorityQueueChannel<T> : Channel<T> where T : class
    {
        /// <summary>
        /// Min-ordered by the long priority: with values 5 and 1 queued, TryRead returns the item
        /// with 1 first. Items with equal values have no guaranteed order.
        /// </summary>
        private readonly PriorityQueue<T, long> _queue = new();
        private readonly Lock                       _lock  = new();
        /// <summary>
        /// Pending WaitToReadAsync sources. All of them are resolved and cleared together on each
        /// write, so a single item wakes every waiting reader, and only the first TryRead gets it.
        /// </summary>
        private readonly List<TaskCompletionSource<bool>> _waiters = new();
        private bool _completed;
        /// <summary>
        /// Set only by TryComplete. A non-null value makes WaitToReadAsync throw it once the queue
        /// is empty.
        /// </summary>
        private Exception _completionError;

        public PriorityQueueChannel()
        {
            Reader = new PriorityQueueChannelReader(this);
            Writer = new PriorityQueueChannelWriter(this);
        }

        public int Count
        {
            get
            {
                using (_lock.EnterScope()) return _queue.Count;
            }
        }

        /// <summary>
        /// Called only while _lock is held. Because the sources use asynchronous continuations,
        /// resolving them here does not run reader code inside the lock.
        /// </summary>
        private void NotifyWaiters(bool result)
        {
            foreach (var waiter in _waiters)
            {
                waiter.TrySetResult(result);
            }

            _waiters.Clear();
        }

        private class PriorityQueueChannelReader : ChannelReader<T>
        {
            private readonly PriorityQueueChannel<T> _channel;

            public PriorityQueueChannelReader(PriorityQueueChannel<T> channel)
            {
                _channel = channel;
            }

            public override bool TryRead(out T item)
            {
                item = null;
                using (_channel._lock.EnterScope())
                {
                    // Completion is not checked here, so items left when the writer completes are
                    // still handed out.
                    if (_channel._queue.TryDequeue(out item, out _))
                    {
                        return true;
                    }

                    return false;
                }
            }

            public override ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default)
            {
                using (_channel._lock.EnterScope())
                {
                    if (_channel._queue.Count > 0)
                    {
                        return new ValueTask<bool>(true);
                    }

                    // Reached only with an empty queue, so a completed channel reports that no
                    // more data will come, or rethrows the stored error.
                    if (_channel._completed)
                    {
                        if (_channel._completionError != null)
                            throw _channel._completionError;
                        return new ValueTask<bool>(false);
                    }

                    // The source is created and added under the same lock that writes and
                    // completion take. A racing write is therefore either already counted above or
                    // will resolve this source.
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _channel._waiters.Add(tcs);

                    // Pre-cache the common non-cancellable path to avoid closure alloc
                    if (!cancellationToken.CanBeCanceled)
                    {
                        return new ValueTask<bool>(tcs.Task);
                    }

                    // Cancellation cancels the source in place, but it stays in _waiters. A later
                    // write or completion then finds it already finished, and TrySetResult on it
                    // has no effect.
                    var registration = cancellationToken.UnsafeRegister(
                        static (state, ct) => ((TaskCompletionSource<bool>)state!).TrySetCanceled(ct), tcs);

                    return new ValueTask<bool>(tcs.Task.ContinueWith(
                        static (t, state) =>
                        {
                            ((CancellationTokenRegistration)state!).Dispose();
                            // A cancelled wait throws, so callers can tell cancellation from
                            // completion.
                            return t.GetAwaiter().GetResult();
                        },
                        registration,
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default));
                }
            }

            public override bool CanCount => true;

            public override int Count => _channel.Count;

            public override Task Completion => Task.CompletedTask;
        }

        private class PriorityQueueChannelWriter : ChannelWriter<T>
        {
            private readonly PriorityQueueChannel<T> _channel;

            public PriorityQueueChannelWriter(PriorityQueueChannel<T> channel)
            {
                _channel = channel;
            }

            public override bool TryWrite(T item)
            {
                using (_channel._lock.EnterScope())
                {
                    // After completion every write is refused, so nothing new reaches readers.
                    if (_channel._completed)
                    {
                        return false;
                    }

                    var priority = GetPriority(item);
                    _channel._queue.Enqueue(item, priority);
                    _channel.NotifyWaiters(true);
                    return true;
                }
            }

            /// <summary>
            /// Never waits because the queue is unbounded. Writing is possible exactly until
            /// completion.
            /// </summary>
            public override ValueTask<bool> WaitToWriteAsync(CancellationToken cancellationToken = default)
            {
                using (_channel._lock.EnterScope())
                {
                    if (_channel._completed)
                    {
                        return new ValueTask<bool>(false);
                    }

                    return new ValueTask<bool>(true);
                }
            }

            public override bool TryComplete(Exception error = null)
            {
                using (_channel._lock.EnterScope())
                {
                    // Only the first completion takes effect. Later calls return false and leave
                    // the first stored error in place.
                    if (_channel._completed)
                    {
                        return false;
                    }

                    _channel._completed       = true;
                    _channel._completionError = error;
                    _channel.NotifyWaiters(false);
                    return true;
                }
            }

            /// <summary>
            /// Items implementing IPhotoProcessingRequest use their own Priority. Any other item
            /// gets the current UTC tick count, which rises over time, so such items come out
            /// roughly in write order among themselves.
            /// </summary>
            private long GetPriority(T item)
            {
                if (item is IPhotoProcessingRequest request)
                {
                    return request.Priority; // Expect IPhotoProcessingRequest for prioritised items
                }
                return DateTime.UtcNow.Ticks; // Fallback for others
            }
        }
    }
}
