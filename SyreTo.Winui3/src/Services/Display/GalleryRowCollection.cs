using System.Collections.ObjectModel;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;
using SyreTo.Core.Services.Search;

namespace SyreTo.Winui3.Services.Display;

/// <summary>
/// Observable row collection for the gallery ItemsRepeater.
/// </summary>
public sealed class GalleryRowCollection : ObservableCollection<IGalleryRow>
{
    public bool HasMore      => _nextOffset < _totalRowCount;
    public bool IsLoadingMore { get; private set; }

    /// <summary>Total row count reported by the most recent page fetch.</summary>
    public int TotalRowCount => _totalRowCount == int.MaxValue ? 0 : _totalRowCount;

    private int _nextOffset    = 0;
    /// <summary>
    /// int.MaxValue means the total is unknown. HasMore is then true before the first fetch, and
    /// TotalRowCount reports 0.
    /// </summary>
    private int _totalRowCount = int.MaxValue;

    internal void Reset()
    {
        _nextOffset    = 0;
        _totalRowCount = int.MaxValue;
        Clear();
    }

    /// <summary>Load the next page of image rows.</summary>
    internal async Task LoadMoreAsync(ISearchService searchService, SearchFilter filter, string thumbnailDir, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(searchService);
        // A call during a load or after the end does nothing.
        if (IsLoadingMore || !HasMore) return;
        IsLoadingMore = true;

        try
        {
            // With ConfigureAwait(true), the rest, including the change notification, resumes on
            // the calling thread.
            FlatGalleryPageResult page = await searchService
                .GetFlatGalleryStreamAsync(filter, thumbnailDir, offset: _nextOffset, limit: 200, cancellationToken)
                .ConfigureAwait(true);

            _totalRowCount = page.TotalRowCount;
            // Advancing by the rows actually returned means a short page skips nothing.
            _nextOffset   += page.Rows.Count;

            LiveGalleryLogger.Instance?.LogInformation(
                $"[Gallery] Loading images {_nextOffset - page.Rows.Count + 1}–{_nextOffset} of {_totalRowCount}");

            // The total is still updated for an empty page.
            if (page.Rows.Count == 0) return;

            // Raise a single Reset instead of N individual Add notifications to avoid
            // triggering GC-heavy per-item binding updates during large loads.
            foreach (IGalleryRow row in page.Rows)
                Items.Add(row);
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
        finally
        {
            IsLoadingMore = false;
        }
    }
}
