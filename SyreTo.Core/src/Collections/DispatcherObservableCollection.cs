using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SyreTo.Core.Collections;

/// <summary>
/// An ObservableCollection that can notify on UI dispatcher thread for WinUI XAML data binding.
/// This allows background threads to modify collections while ensuring UI updates happen on the UI thread.
/// </summary>
public sealed class DispatcherObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Null until configured; until then notifications are raised on the calling thread.
    /// </summary>
    private Action<Action>? _dispatcher;

    /// <summary>
    /// Initializes a new instance of DispatcherObservableCollection.
    /// </summary>
    public DispatcherObservableCollection() : base()
    {
    }

    /// <summary>
    /// Configures the dispatcher action to use for UI thread notifications.
    /// This should be called after the DispatcherQueue is created in App.xaml.cs.
    /// </summary>
    /// <param name="dispatcher">An action that dispatches work to the UI thread (e.g., dispatcherQueue.TryEnqueue(action))</param>
    public void ConfigureDispatcher(Action<Action> dispatcher)
    {
        // Can be replaced at any time; later notifications use the new dispatcher.
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Override CollectionChanged to marshal the notification to the UI thread.
    /// </summary>
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // The event args are captured and raised later on the UI thread, so handlers may run after
        // further changes have already been made to the collection.
        if (_dispatcher != null)
        {
            _dispatcher(() => base.OnCollectionChanged(e));
        }
        else
        {
            base.OnCollectionChanged(e);
        }
    }

    /// <summary>
    /// Override PropertyChanged to marshal the notification to the UI thread.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Count and indexer notifications are marshalled the same way so bindings stay consistent
        // with collection events.
        if (_dispatcher != null)
        {
            _dispatcher(() => base.OnPropertyChanged(e));
        }
        else
        {
            base.OnPropertyChanged(e);
        }
    }
}
