/*
 * Fills an observable image list page by page from DatabaseService.GetAllImagesByOffsetAsync
 * whenever the view asks for more through ISupportIncrementalLoading. The offset advances by the
 * number of rows actually added. A short page or any exception ends paging for the life of the
 * instance, and _isLoading turns away overlapping requests.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Models;
using Microsoft.UI.Xaml.Data;
using Windows.Foundation;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// Legacy incremental collection that wraps DatabaseService.GetAllImagesByOffsetAsync.
/// </summary>
[Obsolete("Use VirtualizingCollection<ImageSummaryDto> wired to ISearchService.SearchAsync instead. " +
          "SimpleImageIncrementalCollection will be removed once SimpleImageGridViewModel is migrated.")]
public class SimpleImageIncrementalCollection
    : System.Collections.ObjectModel.ObservableCollection<ImageModel>, ISupportIncrementalLoading
{
    #region Fields

    private readonly DatabaseService _databaseService;
    private readonly ILiveGallerySettings _settings;
    private readonly int _pageSize;
    /// <summary>
    /// Always equals the number of items added so far.
    /// </summary>
    private int _currentOffset;
    private bool _isLoading;
    private readonly string _searchText;
    /// <summary>
    /// Once this is false, nothing sets it back to true.
    /// </summary>
    private bool _hasMoreItems = true;

    #endregion

    #region Constructors

    public SimpleImageIncrementalCollection(
        DatabaseService databaseService,
        ILiveGallerySettings settings,
        int pageSize = 50,
        string searchText = "")
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // A zero or negative page size falls back to 50.
        _pageSize = pageSize > 0 ? pageSize : 50;
        _currentOffset = 0;
        _searchText = searchText ?? string.Empty;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Reports false while a load is running, so the view does not request another page mid-load.
    /// </summary>
    public bool HasMoreItems => _hasMoreItems && !_isLoading;

    #endregion

    #region Methods

    public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count)
    {
        return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(async cancellationToken =>
        {
            // An overlapping call returns zero items without querying the database.
            if (_isLoading)
            {
                return new LoadMoreItemsResult { Count = 0 };
            }

            _isLoading = true;

            try
            {
                // The requested count is ignored and every call fetches _pageSize rows; with a
                // page size of 20 and 45 images, the calls load 20, 20 and 5, and the 5 ends
                // paging.
                int take = _pageSize;

                var page = await _databaseService.GetAllImagesByOffsetAsync(
                    _currentOffset,
                    take,
                    _searchText,
                    cancellationToken);

                int loadedCount = 0;
                if (page != null && page.ImageModels != null)
                {
                    foreach (var item in page.ImageModels)
                    {
                        Add(item);
                        loadedCount++;
                    }
                }

                _currentOffset += loadedCount;

                // When the total is an exact multiple of the page size, such as 40 images with
                // pages of 20, a third call loads 0 and ends paging.
                if (loadedCount < take)
                {
                    _hasMoreItems = false;
                }

                return new LoadMoreItemsResult { Count = (uint)loadedCount };
            }
            catch
            {
                // Any exception stops all further paging.
                _hasMoreItems = false;
                return new LoadMoreItemsResult { Count = 0 };
            }
            finally
            {
                // Clearing the flag in finally lets the next call through, whatever the outcome.
                _isLoading = false;
            }
        });
    }

    #endregion
}
