/*
 * Wraps a private Dictionary behind a reader-writer lock and raises collection and property change
 * notifications for each mutation that changes its contents. Each mutating member takes the write
 * lock, changes the inner dictionary, releases the lock, and only then raises events, so handlers
 * never run while the lock is held. Reads take the read lock, and Keys, Values and enumeration
 * copy the entries into new lists so callers iterate without holding it. Notifications go through
 * the dispatcher from ConfigureDispatcher if one is set, else are posted to the
 * SynchronizationContext captured in the constructor, else run on the mutating thread.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace SyreTo.Core.Collections;

/// <summary>
/// Thread-safe observable dictionary compatible with WPF binding and safe for concurrent access.
/// Guarantees thread-safe enumeration by returning a snapshot list under read lock.
/// Notifications are raised via the configured dispatcher if set, otherwise posted to the
/// synchronization context captured at construction, otherwise invoked directly on the calling thread.
/// </summary>
/// <typeparam name="TKey">Key type.</typeparam>
/// <typeparam name="TValue">Value type.</typeparam>
public sealed class ObservableDictionary<TKey, TValue>
     : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
     where TKey : notnull
{
     private readonly Dictionary<TKey, TValue> _inner;
     /// <summary>
     /// NoRecursion is workable because events are raised after the lock is released, so a handler
     /// run directly on the mutating thread can call back into this dictionary without re-entering
     /// a held lock.
     /// </summary>
     private readonly ReaderWriterLockSlim _lock;
     /// <summary>
     /// Captured from the constructing thread, so a dictionary created on a UI thread posts its
     /// events back to that thread even when a worker thread mutates it.
     /// </summary>
     private readonly SynchronizationContext? _syncContext;

     // Optional dispatcher invocation action. If set, raise events via this dispatcher.
     private Action<Action>? _dispatcher;

     public ObservableDictionary(IEqualityComparer<TKey> comparer)
     {
          // A null comparer falls back to the default comparer rather than being passed through.
          _inner = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
          _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
          _syncContext = SynchronizationContext.Current;
     }

     #region INotifyCollectionChanged
     public event NotifyCollectionChangedEventHandler? CollectionChanged;
     #endregion

     #region INotifyPropertyChanged
     public event PropertyChangedEventHandler? PropertyChanged;
     #endregion

     // Configure dispatcher invocation (Action<Action> invoker)
     public void ConfigureDispatcher(Action<Action> dispatcher)
     {
          // Replaces any earlier dispatcher and, once set, takes precedence over the captured
          // context for every later event.
          _dispatcher = dispatcher;
     }

     public int Count
     {
          get
          {
               _lock.EnterReadLock();

               try { return _inner.Count; }

               finally { _lock.ExitReadLock(); }
          }
     }

     public bool IsReadOnly => false;

     public ICollection<TKey> Keys
     {
          get
          {
               _lock.EnterReadLock();
               // Returns a new list copied under the lock, so edits to it do not reach the
               // dictionary and later dictionary changes do not show in it.
               try { return [.. _inner.Keys]; }
               finally { _lock.ExitReadLock(); }
          }
     }

     // Values
     public ICollection<TValue> Values
     {
          get
          {
               _lock.EnterReadLock();
               try { return [.. _inner.Values]; }
               finally { _lock.ExitReadLock(); }
          }
     }

     public TValue this[TKey key]
     {
          get
          {
               _lock.EnterReadLock();
               try
               {
                    // A missing key throws from the inner dictionary, and the finally block still
                    // releases the read lock.
                    return _inner[key];
               }
               finally
               {
                    _lock.ExitReadLock();
               }
          }
          set
          {
               _lock.EnterWriteLock();
               TValue old = default!;
               bool existed;
               try
               {
                    // Looking up the old value before overwriting decides the event kind: setting
                    // key "a" from 3 to 5 raises Replace with old 3 and new 5, while a new key
                    // raises Add.
                    existed = _inner.TryGetValue(key, out old!);
                    _inner[key] = value;
               }
               finally
               {
                    _lock.ExitWriteLock();
               }
               if (existed) RaiseReplace(key, old, value);
               else RaiseAdd(key, value);
          }
     }

     /// <summary>
     /// Atomically increments an int value stored under <paramref name="key"/>.
     /// Only valid when TValue == int.
     /// </summary>
     public void Increment(TKey key)
     {
          // Validate generic constraint at runtime
          if (typeof(TValue) != typeof(int)) throw new InvalidOperationException("Increment only valid for TValue=int");

          int newVal;
          int oldVal = 0;
          bool existed;
          _lock.EnterWriteLock();
          try
          {
               if (_inner.TryGetValue(key, out TValue? cur))
               {
                    existed = true;
                    oldVal = (cur is int i) ? i : 0;
                    newVal = oldVal + 1;
                    // The cast through object boxes the int so it can be stored as TValue, which
                    // the compiler cannot convert from int directly.
                    _inner[key] = (TValue)(object)newVal;
               }
               else
               {
                    existed = false;
                    newVal = 1;
                    _inner[key] = (TValue)(object)newVal;
               }
          }
          finally { _lock.ExitWriteLock(); }

          // A key holding 4 becomes 5 and raises Replace with old 4 and new 5; a missing key is
          // stored as 1 and raises Add.
          if (existed)
               RaiseReplace(key, (TValue)(object)oldVal, (TValue)(object)newVal);
          else
               RaiseAdd(key, (TValue)(object)newVal);
     }

     public void Add(TKey key, TValue value)
     {
          _lock.EnterWriteLock();
          // A duplicate key throws from the inner Add, which skips RaiseAdd, so no event is raised
          // for a failed insert.
          try { _inner.Add(key, value); }
          finally { _lock.ExitWriteLock(); }
          RaiseAdd(key, value);
     }

     public bool ContainsKey(TKey key)
     {
          _lock.EnterReadLock();
          try { return _inner.ContainsKey(key); }
          finally { _lock.ExitReadLock(); }
     }

     public bool Remove(TKey key)
     {
          TValue old = default!;
          bool removed;
          _lock.EnterWriteLock();
          // The old value is read before removal so the Remove event can report the entry that was
          // taken out.
          try { if (_inner.TryGetValue(key, out old!)) { removed = _inner.Remove(key); } else { removed = false; } }
          finally { _lock.ExitWriteLock(); }
          if (removed) RaiseRemove(key, old);
          return removed;
     }

     public bool TryGetValue(TKey key, out TValue value)
     {
          _lock.EnterReadLock();
          try { return _inner.TryGetValue(key, out value!); }
          finally { _lock.ExitReadLock(); }
     }

     public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

     public void Clear()
     {
          _lock.EnterWriteLock();
          // The return inside try still runs the finally block, so clearing an empty dictionary
          // releases the lock and raises no Reset.
          try { if (_inner.Count == 0) return; _inner.Clear(); }
          finally { _lock.ExitWriteLock(); }
          RaiseReset();
     }

     public bool Contains(KeyValuePair<TKey, TValue> item)
     {
          _lock.EnterReadLock();
          // The collection form matches only when both the key and the value are equal, not just
          // the key.
          try { return ((ICollection<KeyValuePair<TKey, TValue>>)_inner).Contains(item); }
          finally { _lock.ExitReadLock(); }
     }

     public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
     {
          _lock.EnterReadLock();
          try { ((ICollection<KeyValuePair<TKey, TValue>>)_inner).CopyTo(array, arrayIndex); }
          finally { _lock.ExitReadLock(); }
     }

     public bool Remove(KeyValuePair<TKey, TValue> item)
     {
          bool removed;
          _lock.EnterWriteLock();
          // Removes the entry only if the stored value also equals item.Value, so a matching key
          // with a different value returns false and raises nothing.
          try { removed = ((ICollection<KeyValuePair<TKey, TValue>>)_inner).Remove(item); }
          finally { _lock.ExitWriteLock(); }
          if (removed) RaiseRemove(item.Key, item.Value);
          return removed;
     }

     public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
     {
          _lock.EnterReadLock();
          List<KeyValuePair<TKey, TValue>> snapshot;
          // Because this is an iterator, the lock and copy happen on the first MoveNext, not when
          // GetEnumerator is called; later changes do not affect the copy.
          try { snapshot = [.. _inner]; }
          finally { _lock.ExitReadLock(); }
          // return an enumerator over the snapshot (no external locks held)

          for (int i = 0; i < snapshot.Count; i++)
               yield return snapshot[i];
     }

     IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

     private void RaiseAdd(TKey key, TValue value)
     {
          RaisePropertyChanges();
          // The changed item is a single key/value pair with no index, since the inner dictionary
          // keeps no positions.
          var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value));
          RaiseCollectionChanged(args);
     }

     private void RaiseReplace(TKey key, TValue oldValue, TValue newValue)
     {
          RaisePropertyChanges();
          // The new pair is passed before the old pair, matching the Replace constructor's order.
          var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, new KeyValuePair<TKey, TValue>(key, newValue), new KeyValuePair<TKey, TValue>(key, oldValue));
          RaiseCollectionChanged(args);
     }

     private void RaiseRemove(TKey key, TValue oldValue)
     {
          RaisePropertyChanges();
          var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, oldValue));
          RaiseCollectionChanged(args);
     }

     private void RaiseReset()
     {
          RaisePropertyChanges();
          // Reset carries no items; listeners must re-read the whole collection.
          var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
          RaiseCollectionChanged(args);
     }

     private void RaisePropertyChanges()
     {
          RaisePropertyChanged(nameof(Count));
          RaisePropertyChanged(nameof(Keys));
          RaisePropertyChanged(nameof(Values));
          // "Item[]" is the property name WPF binding listens on for indexer changes.
          RaisePropertyChanged("Item[]");
     }

     private void RaisePropertyChanged(string propertyName)
     {
          // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it between
          // the check and the call.
          var handler = PropertyChanged;
          if (handler == null) return;
          if (_dispatcher != null)
          {
               _dispatcher(() => handler(this, new PropertyChangedEventArgs(propertyName)));
               return;
          }

          if (_syncContext != null)
          {
               // Post is asynchronous, so a handler may run after later mutations and read newer
               // state than the change it was raised for.
               _syncContext.Post(_ => handler(this, new PropertyChangedEventArgs(propertyName)), null);
               return;
          }

          // Fallback: invoke directly (may run on worker thread)
          handler(this, new PropertyChangedEventArgs(propertyName));
     }

     private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args)
     {
          // Same routing order as property notifications; the args object is built once and shared
          // by every handler call.
          var handler = CollectionChanged;
          if (handler == null) return;
          if (_dispatcher != null)
          {
               _dispatcher(() => handler(this, args));
               return;
          }

          if (_syncContext != null)
          {
               _syncContext.Post(_ => handler(this, args), null);
               return;
          }

          handler(this, args);
     }
}
