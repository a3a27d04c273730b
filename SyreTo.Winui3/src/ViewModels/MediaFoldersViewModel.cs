/*
 * Maintains the list of media source folders, which is stored through the gallery manager's
 * database service, and shows a live scan summary for one folder at a time. InitializeAsync loads
 * the stored paths and scans the first one that exists on disk. AddRootDirectoryAsync checks the
 * typed path, offers to create it if missing, stores it, adds it to the list and starts a scan.
 * StartScan cancels any earlier scan and runs RunScanAsync on the thread pool, which posts each
 * summary back through the captured UI dispatcher. The generated change hooks then raise
 * notifications for the computed display properties.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Winui3.Helpers;

namespace SyreTo.Winui3.ViewModels;

public partial class MediaFoldersViewModel : ObservableRecipient
{
    private readonly ILiveGalleryLogger _logger;
    private readonly LiveGalleryManager _liveGalleryManager;
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Source for the single active scan; StartScan cancels and replaces it, so a newer scan always
    /// supersedes an older one.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    [ObservableProperty]
    public partial string NewRootDirectory { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SelectedRootDirectory { get; set; } = string.Empty;

    [ObservableProperty]
    public partial SourceFolderSummary? CurrentScanSummary { get; set; }

    [ObservableProperty]
    public partial bool IsScanning { get; set; }

    /// <summary>
    /// Stays true after a scan finishes, because a completed summary keeps the card visible once
    /// IsScanning is false.
    /// </summary>
    public bool IsScanCardVisible => IsScanning || CurrentScanSummary?.IsComplete == true;

    public string ScanStatusText
    {
        get
        {
            if (CurrentScanSummary is null)
                return "Preparing scan...";

            // For example "D:\Photos\2020" becomes "D:\"; the full path is used only when
            // GetPathRoot returns null.
            var rootShort = Path.GetPathRoot(CurrentScanSummary.SourcePath) ?? CurrentScanSummary.SourcePath;
            return $"Scanning {rootShort}  —  {CurrentScanSummary.DiscoverableImageFiles:N0} images found  ({CurrentScanSummary.PercentageComplete:F0}%)";
        }
    }

    public double ScanProgressValue => CurrentScanSummary?.PercentageComplete ?? 0d;

    public string DriveTypeHintText
    {
        get
        {
            var driveType = CurrentScanSummary?.DriveType;
            // A null summary or any drive type other than these three gives an empty hint.
            return driveType switch
            {
                DriveType.Fixed => "Local drive — scan typically completes in seconds",
                DriveType.Network => "Network drive — scan may take several minutes",
                DriveType.Removable => "Removable drive — scan may take 10–30 seconds",
                _ => string.Empty
            };
        }
    }

    public string ScanSummaryText
    {
        get
        {
            if (CurrentScanSummary?.IsComplete != true) return string.Empty;

            var s = CurrentScanSummary;
            // Picks the extension with the highest count; on an empty map FirstOrDefault gives a
            // null key and zero count, so typeStr stays empty.
            var topType = s.ImagesByExtension.OrderByDescending(kvp => kvp.Value).FirstOrDefault();
            // Guards against dividing by zero; e.g. 900 of 1,200 images as .jpg gives 75, shown as
            // ".jpg 75%".
            var pct = s.DiscoverableImageFiles > 0 && topType.Value > 0
                ? (double)topType.Value / s.DiscoverableImageFiles * 100
                : 0;
            var typeStr = string.IsNullOrEmpty(topType.Key) ? string.Empty : $" · {topType.Key} {pct:F0}%";
            return $"{s.DiscoverableImageFiles:N0} images discoverable · {s.HiddenOrSystemImageFiles:N0} hidden{typeStr}";
        }
    }

    public bool CanAddRootDirectory
    {
        get
        {
            if (string.IsNullOrWhiteSpace(NewRootDirectory))
                return false;

            var candidate = NewRootDirectory.Trim();
            // Same trimmed, case-insensitive duplicate test that AddRootDirectoryAsync applies.
            return !RootDirectories.Any(r => string.Equals(r, candidate, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool HasSelectedRootDirectory => !string.IsNullOrEmpty(SelectedRootDirectory);

    public bool CanNavigateToProcessingStatus
    {
        get
        {
            // Checks the file system on every read, so the result changes if a folder is deleted
            // or created outside the app.
            foreach (var dir in RootDirectories)
            {
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    return true;
            }

            return false;
        }
    }
    public ObservableCollection<string> RootDirectories { get; }

    public IAsyncRelayCommand AddRootDirectoryCommand { get; private set; }

    private async Task<bool> PromptCreateDirectoryAsync(string path)
    {
        // Lets the caller await a dialog that must be shown on the UI thread; the result is set
        // once the user closes it.
        var tcs = new TaskCompletionSource<ContentDialogResult>();
        App.MainWindow?.DispatcherQueue?.TryEnqueue(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = "Directory not found",
                Content = $"The directory '{path}' does not exist. Would you like to create it?",
                PrimaryButtonText = "Create",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow?.Content?.XamlRoot,
                Width = 400,
                MaxHeight = 300
            };
            tcs.SetResult(await dialog.ShowAsync());
        });
        // Only the "Create" button counts as consent.
        return await tcs.Task == ContentDialogResult.Primary;
    }

    private async Task ShowErrorAsync(Exception ex)
    {
        // The dialog is queued and not awaited, so this returns before the user dismisses it.
        _logger.LogError(ex, "Failed to create directory");
        App.MainWindow?.DispatcherQueue?.TryEnqueue(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = "Error",
                Content = $"Failed to create directory: {ex.Message}",
                CloseButtonText = "OK",
                XamlRoot = App.MainWindow!.Content.XamlRoot,
            };
            await dialog.ShowAsync();
        });
    }
    public ICommand RemoveSelectedRootDirectoryCommand { get; }

    public MediaFoldersViewModel(ILiveGalleryLogger logger, LiveGalleryManager liveGalleryManager)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _liveGalleryManager = liveGalleryManager ?? throw new ArgumentNullException(nameof(liveGalleryManager));
        // Captured here because RunScanAsync runs off the UI thread and must post bound property
        // changes through this queue.
        _dispatcher = DispatcherQueue.GetForCurrentThread() ?? throw new InvalidOperationException("MediaFoldersViewModel must be created on the UI thread");

        RootDirectories = new ObservableCollection<string>();

        AddRootDirectoryCommand = new AsyncRelayCommand(AddRootDirectoryAsync, () => CanAddRootDirectory);
        RemoveSelectedRootDirectoryCommand = new RelayCommand(RemoveSelectedRootDirectory, () => HasSelectedRootDirectory);

        // Computed properties and command states have no change events of their own, so edits to
        // the two input properties are forwarded here.
        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(NewRootDirectory))
            {
                OnPropertyChanged(nameof(CanAddRootDirectory));
                AddRootDirectoryCommand.NotifyCanExecuteChanged();
            }
            else if (e.PropertyName == nameof(SelectedRootDirectory))
            {
                ((RelayCommand)RemoveSelectedRootDirectoryCommand).NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(HasSelectedRootDirectory));
            }
        };
    }

    public async Task InitializeAsync()
    {
        await LoadRootDirectoriesFromDatabaseAsync();

        // Snapshot of the list; only the first folder that exists is scanned, and missing ones are
        // skipped.
        foreach (var dir in RootDirectories.ToList())
        {
            if (!Directory.Exists(dir))
                continue;

            StartScan(dir);
            break;
        }

    }

    private async Task LoadRootDirectoriesFromDatabaseAsync()
    {
        // Throws rather than leaving the list empty when no database service is available.
        if (_liveGalleryManager?.DatabaseService is null)
        {
            throw new InvalidOperationException("LiveGalleryManager or DatabaseService is null");
        }

        var dirs = await _liveGalleryManager.DatabaseService.GetMediaSourceDirectoryPathsAsync(CancellationToken.None);

        _logger.LogInformation($"[MediaFoldersViewModel] Loaded {dirs.Count} source folder(s) from database.");

        // Refills the same collection instance so that UI bindings to it stay attached.
        RootDirectories.Clear();
        foreach (var dir in dirs)
        {
            RootDirectories.Add(dir);
        }
        OnPropertyChanged(nameof(RootDirectories));
        OnPropertyChanged(nameof(CanNavigateToProcessingStatus));
        OnPropertyChanged(nameof(CanAddRootDirectory));
        AddRootDirectoryCommand.NotifyCanExecuteChanged();
    }

    public async Task RefreshRootDirectoriesAsync()
    {
        _logger.LogDebug("RefreshRootDirectoriesAsync - START");
        await LoadRootDirectoriesFromDatabaseAsync();
        _logger.LogDebug("RefreshRootDirectoriesAsync - COMPLETE");
    }

    private async Task AddRootDirectoryAsync()
    {
        if (string.IsNullOrWhiteSpace(NewRootDirectory))
            return;

        var candidate = NewRootDirectory.Trim();
        // A duplicate entry is ignored without any message.
        if (RootDirectories.Any(r => string.Equals(r, candidate, StringComparison.OrdinalIgnoreCase)))
            return;

        try
        {
            // For a missing folder the user is asked first; after consent the folder is created on
            // disk before it is stored in the database.
            if (!Directory.Exists(candidate))
            {
                if (!await PromptCreateDirectoryAsync(candidate).ConfigureAwait(true))
                    return;
                try
                {
                    Directory.CreateDirectory(candidate);
                    // The path is stored before it is added to the list, so the list only gains
                    // entries the database accepted.
                    await _liveGalleryManager.DatabaseService.AddMediaSourceDirectoryAsync(candidate, CancellationToken.None).ConfigureAwait(true);
                    RootDirectories.Add(candidate);
                    NewRootDirectory = string.Empty;
                    OnPropertyChanged(nameof(CanAddRootDirectory));
                    AddRootDirectoryCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(CanNavigateToProcessingStatus));
                    // Scanning the new folder cancels any scan already running.
                    StartScan(candidate);
                }
                catch (Exception ex)
                {
                    // Failures while creating or storing are logged and shown to the user in a
                    // dialog.
                    await ShowErrorAsync(ex);
                }
            }
            else
            {
                // Exceptions on this path reach the outer catch and are only logged, with no
                // dialog.
                await _liveGalleryManager.DatabaseService.AddMediaSourceDirectoryAsync(candidate, CancellationToken.None).ConfigureAwait(true);
                RootDirectories.Add(candidate);
                NewRootDirectory = string.Empty;
                OnPropertyChanged(nameof(CanAddRootDirectory));
                AddRootDirectoryCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanNavigateToProcessingStatus));
                StartScan(candidate);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AddRootDirectoryAsync failed");
        }
    }

    private void StartScan(string path)
    {
        // The old token stays cancelled after Dispose, so the superseded scan can still see it and
        // stop.
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        // Passing ct means the task does not start if it was cancelled first; the task is
        // discarded, so RunScanAsync handles its own errors.
        _ = Task.Run(() => RunScanAsync(path, ct), ct);
    }

    private async Task RunScanAsync(string path, CancellationToken ct)
    {
        // Clearing the summary makes the status read "Preparing scan..." until the first result
        // arrives.
        _dispatcher.TryEnqueue(() =>
        {
            IsScanning = true;
            CurrentScanSummary = null;
        });

        try
        {
            // Read the licensed format selections
            var license = await ((ILicenseService)new LicenseService()).GetLicenseAsync().ConfigureAwait(false);
            // Only extensions allowed by the license's supported formats are counted in the scan.
            var enabledExtensions = FileSystemService.GetSupportedImageFormatsHashset(license.SupportedFormats);

            // Each yielded summary replaces the previous one on the UI thread; the loop also stops
            // when cancellation is seen between items.
            await foreach (var summary in FileSystemService.StreamSourceFolderSummaryAsync(path, enabledExtensions, _logger, ct))
            {
                if (ct.IsCancellationRequested) break;
                // Copied into a local for the queued lambda, which runs later on the UI thread.
                var captured = summary;
                _dispatcher.TryEnqueue(() => CurrentScanSummary = captured);
            }
        }
        catch (OperationCanceledException) { }
        catch (DirectoryNotFoundException ex)
        {
            // A folder removed after it was listed ends the scan with a warning instead of an
            // error.
            _logger.LogWarning($"[MediaFoldersViewModel] Scan skipped — directory not found: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[MediaFoldersViewModel] Folder scan failed");
        }
        finally
        {
            // A cancelled scan leaves IsScanning alone because the scan that replaced it has
            // already set it to true; clearing it here would hide the card mid-scan.
            if (!ct.IsCancellationRequested)
            {
                _dispatcher.TryEnqueue(() => IsScanning = false);
            }
        }
    }

    /// <summary>
    /// async void because it backs a RelayCommand; an exception thrown by the database call is
    /// logged here. The list entry is removed only after the database removal succeeds.
    /// </summary>
    private async void RemoveSelectedRootDirectory()
    {
        if (string.IsNullOrEmpty(SelectedRootDirectory)) return;

        // This check is case-sensitive, unlike the duplicate test used when adding.
        if (!RootDirectories.Contains(SelectedRootDirectory)) return;

        // Copied because SelectedRootDirectory may change while the database call is awaited.
        var directoryToRemove = SelectedRootDirectory;

        try
        {
            await _liveGalleryManager.DatabaseService.RemoveMediaSourceDirectoryAsync(directoryToRemove, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RemoveSelectedRootDirectory failed");
            return;
        }
        RootDirectories.Remove(directoryToRemove);

        // Clearing the selection disables the remove command through the PropertyChanged handler
        // set up in the constructor.
        SelectedRootDirectory = string.Empty;
        OnPropertyChanged(nameof(CanNavigateToProcessingStatus));
    }

    /// <summary>
    /// Runs on each summary change, always on the UI thread here, so that every text and progress
    /// value derived from the summary refreshes.
    /// </summary>
    partial void OnCurrentScanSummaryChanged(SourceFolderSummary? value)
    {
        OnPropertyChanged(nameof(IsScanCardVisible));
        OnPropertyChanged(nameof(ScanStatusText));
        OnPropertyChanged(nameof(ScanProgressValue));
        OnPropertyChanged(nameof(DriveTypeHintText));
        OnPropertyChanged(nameof(ScanSummaryText));
    }

    /// <summary>
    /// Card visibility and status text also depend on IsScanning, so they are refreshed when it
    /// flips.
    /// </summary>
    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsScanCardVisible));
        OnPropertyChanged(nameof(ScanStatusText));
    }
}
