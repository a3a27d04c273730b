/*
 * Backs the statistics page. Navigating to the page subscribes to IPC progress updates and starts
 * a load; navigating away unsubscribes and cancels it. A load streams partial patches from
 * DatabaseService.StreamLibraryStatsAsync, where each patch overwrites only the values it carries
 * and replaces whole breakdown lists. Progress updates that arrive outside a load mark the data
 * stale, and RefreshCommand reruns the load after cancelling any earlier one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreTo.Winui3.Contracts.ViewModels;
using SyreTo.Core.Ipc;
using SyreTo.Core.DataBase;
using SyreTo.Core.Models;

namespace SyreTo.Winui3.ViewModels;

public sealed class StatsViewModel : ObservableObject, INavigationAware
{
    #region Constructors

    public StatsViewModel(DatabaseService databaseService, IpcClient ipcClient)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _ipcClient = ipcClient ?? throw new ArgumentNullException(nameof(ipcClient));

        // Each Refresh run creates its own cancellation source and cancels the previous one.
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    #endregion

    #region Properties

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is derived from _errorMessage, so it is notified only when the message
            // actually changes.
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

    public bool IsDataStale
    {
        get => _isDataStale;
        private set => SetProperty(ref _isDataStale, value);
    }

    public int TotalImages
    {
        get => _totalImages;
        // ImagesPendingThumbnails depends on this value and on ImagesWithThumbnails, so both
        // setters notify it.
        private set { if (SetProperty(ref _totalImages, value)) OnPropertyChanged(nameof(ImagesPendingThumbnails)); }
    }

    public int ImagesWithFaces
    {
        get => _imagesWithFaces;
        private set => SetProperty(ref _imagesWithFaces, value);
    }

    public int ImagesWithFacialGrouping
    {
        get => _imagesWithFacialGrouping;
        private set => SetProperty(ref _imagesWithFacialGrouping, value);
    }

    public int ImagesWithWlpgInferredIdentity
    {
        get => _imagesWithWlpgInferredIdentity;
        private set => SetProperty(ref _imagesWithWlpgInferredIdentity, value);
    }

    public int ImagesWithGps
    {
        get => _imagesWithGps;
        private set => SetProperty(ref _imagesWithGps, value);
    }

    public int ImagesWithWlpgData
    {
        get => _imagesWithWlpgData;
        private set => SetProperty(ref _imagesWithWlpgData, value);
    }

    public int ImagesWithExifData
    {
        get => _imagesWithExifData;
        private set => SetProperty(ref _imagesWithExifData, value);
    }

    public int ImagesWithThumbnails
    {
        get => _imagesWithThumbnails;
        private set { if (SetProperty(ref _imagesWithThumbnails, value)) OnPropertyChanged(nameof(ImagesPendingThumbnails)); }
    }

    public int ImagesWithExifThumbnails
    {
        get => _imagesWithExifThumbnails;
        private set => SetProperty(ref _imagesWithExifThumbnails, value);
    }

    public int ImagesWithGeneratedThumbnails
    {
        get => _imagesWithGeneratedThumbnails;
        private set => SetProperty(ref _imagesWithGeneratedThumbnails, value);
    }

    /// <summary>
    /// Example: 1,000 total images with 950 thumbnails gives 50 pending.
    /// </summary>
    public int ImagesPendingThumbnails => _totalImages - _imagesWithThumbnails;

    public int ExactDuplicateCount
    {
        get => _exactDuplicateCount;
        private set => SetProperty(ref _exactDuplicateCount, value);
    }

    /// <summary>
    /// This value and FarDuplicateCount are constant zeros that no load updates.
    /// </summary>
    public int NearDuplicateCount => 0;
    public int FarDuplicateCount => 0;

    public int PanoramaCount
    {
        get => _panoramaCount;
        private set => SetProperty(ref _panoramaCount, value);
    }

    public int UltraPanoramaCount
    {
        get => _ultraPanoramaCount;
        private set => SetProperty(ref _ultraPanoramaCount, value);
    }

    public int VerticalPanoramaCount
    {
        get => _verticalPanoramaCount;
        private set => SetProperty(ref _verticalPanoramaCount, value);
    }

    public int TotalMetadataItems
    {
        get => _totalMetadataItems;
        private set => SetProperty(ref _totalMetadataItems, value);
    }

    public int ImagesWithMetadata
    {
        get => _imagesWithMetadata;
        private set => SetProperty(ref _imagesWithMetadata, value);
    }

    /// <summary>
    /// These collection instances never change; Populate swaps their contents so that bindings keep
    /// the same reference.
    /// </summary>
    public ObservableCollection<CountItem> ByFileExtension { get; } = new();
    public ObservableCollection<CountItem> ByCameraMake { get; } = new();
    public ObservableCollection<CountItem> ByCameraModel { get; } = new();
    public ObservableCollection<CountItem> BySourceFolder { get; } = new();
    public ObservableCollection<CountItem> ByYear { get; } = new();

    public string SnapshotTime
    {
        get => _snapshotTime;
        private set => SetProperty(ref _snapshotTime, value);
    }
    /// <summary>
    /// Stays empty until a load streams to completion without an exception.
    /// </summary>
    private string _snapshotTime = string.Empty;

    public ICommand RefreshCommand { get; }

    #endregion

    #region Navigation

    public void OnNavigatedTo(object parameter)
    {
        _ipcClient.ProgressUpdateReceived += OnProgressUpdateReceived;
        _ = LoadAsync();
    }

    public void OnNavigatedFrom()
    {
        _ipcClient.ProgressUpdateReceived -= OnProgressUpdateReceived;
        // Cancelling stops an in-flight stream, and LoadAsync swallows the resulting
        // OperationCanceledException.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private void OnProgressUpdateReceived(object? sender, ProgressSnapshotDto e)
    {
        // Indexer progress may change the counts — mark the data as stale
        // unless a load is already in flight.
        if (!_isLoading) IsDataStale = true;
    }

    #endregion

    #region Load

    private async Task LoadAsync()
    {
        // Cancelling the previous source stops an older stream, so two loads do not write the same
        // properties at once.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        IsLoading = true;
        IsDataStale = false;
        ErrorMessage = null;

        try
        {
            // ConfigureAwait(true) resumes on the captured context between patches, so property
            // and collection changes happen where LoadAsync was started.
            await foreach (var patch in _databaseService.StreamLibraryStatsAsync(ct).ConfigureAwait(true))
            {
                // A null field means unchanged; for example, a first patch with TotalImages 1000
                // and a later one with only ImagesWithThumbnails 950 leaves 50 pending.
                if (patch.TotalImages.HasValue) TotalImages = patch.TotalImages.Value;
                if (patch.ImagesWithFaces.HasValue) ImagesWithFaces = patch.ImagesWithFaces.Value;
                if (patch.ImagesWithFacialGrouping.HasValue) ImagesWithFacialGrouping = patch.ImagesWithFacialGrouping.Value;
                if (patch.ImagesWithWlpgInferredIdentity.HasValue) ImagesWithWlpgInferredIdentity = patch.ImagesWithWlpgInferredIdentity.Value;
                if (patch.ImagesWithGps.HasValue) ImagesWithGps = patch.ImagesWithGps.Value;
                if (patch.ImagesWithWlpgData.HasValue) ImagesWithWlpgData = patch.ImagesWithWlpgData.Value;
                if (patch.ImagesWithExifData.HasValue) ImagesWithExifData = patch.ImagesWithExifData.Value;
                if (patch.ImagesWithThumbnails.HasValue) ImagesWithThumbnails = patch.ImagesWithThumbnails.Value;
                if (patch.ImagesWithExifThumbnails.HasValue) ImagesWithExifThumbnails = patch.ImagesWithExifThumbnails.Value;
                if (patch.ImagesWithGeneratedThumbnails.HasValue) ImagesWithGeneratedThumbnails = patch.ImagesWithGeneratedThumbnails.Value;

                if (patch.ExactDuplicateCount.HasValue) ExactDuplicateCount = patch.ExactDuplicateCount.Value;
                if (patch.PanoramaCount.HasValue) PanoramaCount = patch.PanoramaCount.Value;
                if (patch.UltraPanoramaCount.HasValue) UltraPanoramaCount = patch.UltraPanoramaCount.Value;
                if (patch.VerticalPanoramaCount.HasValue) VerticalPanoramaCount = patch.VerticalPanoramaCount.Value;

                if (patch.TotalMetadataItems.HasValue) TotalMetadataItems = patch.TotalMetadataItems.Value;
                if (patch.ImagesWithMetadata.HasValue) ImagesWithMetadata = patch.ImagesWithMetadata.Value;

                // A non-null list replaces the whole collection rather than merging into it.
                if (patch.ByFileExtension is not null) Populate(ByFileExtension, patch.ByFileExtension);
                if (patch.ByCameraMake is not null) Populate(ByCameraMake, patch.ByCameraMake);
                if (patch.ByCameraModel is not null) Populate(ByCameraModel, patch.ByCameraModel);
                if (patch.BySourceFolder is not null) Populate(BySourceFolder, patch.BySourceFolder);
                if (patch.ByYear is not null) Populate(ByYear, patch.ByYear);
            }

            SnapshotTime = DateTime.Now.ToString("g");
        }
        catch (OperationCanceledException)
        {
            // navigating away — silent
        }
        catch (Exception ex)
        {
            // Values from patches applied before the failure stay visible next to the message.
            ErrorMessage = "Failed to load stats: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Clear raises a reset notification, followed by one Add notification per item.
    /// </summary>
    private static void Populate(ObservableCollection<CountItem> target, IReadOnlyList<CountItem> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    private readonly DatabaseService _databaseService;
    private readonly IpcClient _ipcClient;
    /// <summary>
    /// A new source is created for each load, and it is null after navigating away.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// OnProgressUpdateReceived reads this field to avoid flagging staleness during a load.
    /// </summary>
    private bool _isLoading;
    private bool _isDataStale;
    private string? _errorMessage;
    private int _totalImages;
    private int _imagesWithFaces;
    private int _imagesWithFacialGrouping;
    private int _imagesWithWlpgInferredIdentity;
    private int _imagesWithGps;
    private int _imagesWithWlpgData;
    private int _imagesWithExifData;
    private int _imagesWithThumbnails;
    private int _imagesWithExifThumbnails;
    private int _imagesWithGeneratedThumbnails;
    private int _exactDuplicateCount;
    private int _panoramaCount;
    private int _ultraPanoramaCount;
    private int _verticalPanoramaCount;
    private int _totalMetadataItems;
    private int _imagesWithMetadata;

    #endregion
}
