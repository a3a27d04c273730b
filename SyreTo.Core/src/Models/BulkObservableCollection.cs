using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SyreTo.Core.Models;

/// <summary>
/// Generic ObservableCollection with batch update support for improved performance.
/// Instead of raising PropertyChanged and CollectionChanged events for each item,
/// batches all notifications into a single event after processing completes.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
	/// <summary>
	/// Adds multiple items in a single batch with one consolidated notification.
	/// Significantly faster than calling Add() for each item individually.
	/// </summary>
	/// <param name="items">Items to add.</param>
	public void AddRange ( IEnumerable<T> items )
	{
		foreach (var item in items )
		{
			// Adding to the inner Items list raises no per-item events.
			this.Items.Add ( item );
		}

		// "Item[]" is the indexer name that bindings watch for content changes.
		OnPropertyChanged ( new PropertyChangedEventArgs ( nameof ( Count ) ) );
		OnPropertyChanged ( new PropertyChangedEventArgs ( "Item[]" ) );
		// One Reset makes listeners re-read the whole list. These events fire even when items is
		// empty.
		OnCollectionChanged ( new NotifyCollectionChangedEventArgs ( NotifyCollectionChangedAction.Reset ) );
	}
}
