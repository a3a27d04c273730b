using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// Minimal view model that provides a sample image grid using SimpleImageIncrementalCollection.
/// </summary>
public sealed class SimpleImageGridViewModel : ObservableObject
{
    public SimpleImageIncrementalCollection Images { get; }

    public SimpleImageGridViewModel(
        DatabaseService databaseService,
        ILiveGallerySettings settings)
    {
        if (databaseService == null)
        {
            throw new ArgumentNullException(nameof(databaseService));
        }

        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // Page size 20 is what each load fetches; the count passed to LoadMoreItemsAsync does not
        // change it.
        Images = new SimpleImageIncrementalCollection(databaseService, settings, pageSize: 20, searchText: string.Empty);
    }

    /// <summary>
    /// Loads the first page only when nothing has been loaded and more is available, so calling it
    /// again after data arrives does nothing.
    /// </summary>
    public async System.Threading.Tasks.Task EnsureInitialLoadAsync()
    {
        // If collection is empty, kick off one page load
        if (Images.Count == 0 && Images.HasMoreItems)
        {
            // The 50 is passed along but ignored by the collection, which always fetches its own
            // page size of 20.
            await Images.LoadMoreItemsAsync(50);
        }
    }
}
