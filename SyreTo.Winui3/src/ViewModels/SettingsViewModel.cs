/*
 * Backs the settings page and the first-run setup wizard. It copies values from the shared
 * LiveGallerySettings into bindable properties once, in the constructor, and from then on a single
 * PropertyChanged handler copies user edits back into that object, marks it dirty and, for some
 * properties, queues a save on the UI dispatcher. Media source folders live in the database and
 * are loaded, added and removed through LiveGalleryManager.DatabaseService. A change of ONNX
 * processing mode away from CPU goes through a benchmark check before it is applied, and a change
 * of face identity threshold can lead to a rebuild of automatic face identities. Work that follows
 * ConfigureAwait(false) or runs on the thread pool goes back to the UI thread through
 * RunOnUiThreadAsync or the dialog helper.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.Configuration;
using SyreTo.Core.Logging;
using SyreTo.Core.Services;
using SyreTo.Winui3.Contracts.Services;
using SyreTo.Winui3.Helpers;
using SyreTo.Winui3.Services;
using SyreTo.Winui3.Models;
using Windows.ApplicationModel;
using SyreTo.Core.Ipc;

namespace SyreTo.Winui3.ViewModels;

public partial class SettingsViewModel : ObservableRecipient
{
    private const string DetectionModelFileName = "det_500m.onnx";
    /// <summary>
    /// The threshold is kept as a fraction between 0.10 and 1.00 and as a whole percent between 10
    /// and 100, and the helper methods further down convert and clamp between the two forms so they
    /// stay in step.
    /// </summary>
    private const double FaceIdentityThresholdMinimum = 0.10;
    private const double FaceIdentityThresholdMaximum = 1.00;
    private const int FaceIdentityThresholdMinimumPercent = 10;
    private const int FaceIdentityThresholdMaximumPercent = 100;
    private const double DefaultFaceIdentityMatchingThresholdValue = 1.0;
    private const int DefaultFaceIdentityMatchingThresholdPercentValue = 100;
    /// <summary>
    /// When the database holds fewer faces than this, PromptForFaceIdentityRescoreAsync shows an
    /// informational dialog and does not offer a rebuild.
    /// </summary>
    private const int FaceIdentityRescoreRecommendedMinimumFaceCount = 250;
    private readonly IThemeSelectorService _themeSelectorService;
    private readonly LiveGallerySettings _settings;
    private readonly ILocalSettingsService _localSettingsService;
    private readonly IUiSettingsService _uiSettingsService;
    private readonly TitleBarService _titleBarService;
    private readonly ILiveGalleryLogger _logger;
    private readonly LiveGalleryManager _liveGalleryManager;
    /// <summary>
    /// Set for the length of InitializeAsync. While it is true the PropertyChanged handler returns
    /// at once and MarkDirty does nothing, so values loaded during setup are not treated as user
    /// edits.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// True when _settings holds changes that have not yet been handed to the settings service.
    /// PersistAsync returns at once while this is false and clears it after it runs.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Threshold value at the time of the last apply, or the loaded value.
    /// ApplyFaceIdentityThresholdAsync compares against it so that the rebuild prompt appears only
    /// when the value really moved.
    /// </summary>
    private double _lastAppliedFaceIdentityThreshold;
    /// <summary>
    /// Local settings key that CompleteSetupAsync sets to true when the wizard finishes.
    /// </summary>
    private const string FirstRunKey = "FirstRunCompleted_v1";

    private readonly string _osDescription;
    private readonly string _runtimeDescription;
    private readonly string _processArchitecture;

    // UX & system state
    [ObservableProperty]
    private ElementTheme _elementTheme;

    [ObservableProperty]
    private string _versionDescription;

    [ObservableProperty]
    private bool _showWizardTab = true;  // Always default to true until we've loaded from settings

    [ObservableProperty]
    private int _selectedTabIndex = 0;

    private bool _showWelcomeOnNextLaunch = false;

    private bool _isFacialRecognitionEnabled = false;

    public bool ShowWelcomeOnNextLaunch
    {
        get => _showWelcomeOnNextLaunch;
        set => SetProperty(ref _showWelcomeOnNextLaunch, value);
    }

    public bool IsFacialRecognitionEnabled
    {
        get => _isFacialRecognitionEnabled;
        set => SetProperty(ref _isFacialRecognitionEnabled, value);
    }

    [ObservableProperty]
    private double _faceIdentityMatchingThreshold = DefaultFaceIdentityMatchingThresholdValue;

    private int _faceIdentityMatchingThresholdPercent = DefaultFaceIdentityMatchingThresholdPercentValue;

    public int FaceIdentityMatchingThresholdPercent
    {
        get => _faceIdentityMatchingThresholdPercent;
        set => SetProperty(ref _faceIdentityMatchingThresholdPercent, value);
    }

    // Wizard step index (1 = GalleryRoot, 3 = FaceModels, 4 = Review)
    [ObservableProperty]
    private int _wizardStep = 0;

    // Wizard navigation properties
    [ObservableProperty]
    private bool _canGoNext = true;

    [ObservableProperty]
    private string _wizardNextButtonText = "Next";

    [ObservableProperty]
    private bool _showWizardBackButton = false;

    // Validation properties
    [ObservableProperty]
    private bool _isValidatingGalleryRoot = false;

    [ObservableProperty]
    private bool _isGalleryRootValid = false;

    [ObservableProperty]
    private string _galleryRootValidationMessage = "";

    [ObservableProperty]
    private bool _isValidatingFaceModels = false;

    [ObservableProperty]
    private bool _isFaceModelsPathValid = false;

    [ObservableProperty]
    private string _faceModelsValidationMessage = "";

    [ObservableProperty]
    private bool _useTransparencyEffects = true;

    [ObservableProperty]
    private bool _useAnimations = true;

    [ObservableProperty]
    private bool _useCompactScrollBar;

    [ObservableProperty]
    private bool _isMultiThreaded;

    [ObservableProperty]
    private bool _startProcessingImages;

    [ObservableProperty]
    private bool _purgeCache;

    [ObservableProperty]
    private bool _checkForUpdatesOnStartup;

    [ObservableProperty]
    private bool _processOnStartup;

    [ObservableProperty]
    private string? _directory_LiveGalleryRoot;

    [ObservableProperty]
    private bool _enableDebugLogging = false;

    [ObservableProperty]
    private bool _forceUserFacingExceptionHandler = false;

    [ObservableProperty]
    private DiagnosticLogLevel _diagnosticLogging = DiagnosticLogLevel.Off;

    [ObservableProperty]
    private bool _unitTestMode = false;

    [ObservableProperty]
    private string? _faceModelsPath;

    [ObservableProperty]
    private string? _searchPattern;

    [ObservableProperty]
    private bool _returnOnceAllServicesHaveCompleted = false;

    [ObservableProperty]
    private string? _newRootDirectory;

    [ObservableProperty]
    private string? _selectedRootDirectory;

    private bool _continueRunningAfterClose = false;

    /// <summary>
    /// The default index comes from a freshly constructed LiveGallerySettings, so it follows
    /// whatever default that type declares for BackgroundProcessingPriority.
    /// </summary>
    private int _backgroundProcessingPriorityIndex = GetDefaultBackgroundProcessingPriorityIndex();

    private bool _isOnnxBenchmarkRunning = false;
    private string _onnxBenchmarkReport = "Benchmark not run yet.";
    private SyreTo.Core.Models.OnnxProcessingMode _selectedOnnxProcessingMode =
        SyreTo.Core.Models.OnnxProcessingMode.Cpu;
    private SyreTo.Winui3.Models.OnnxProcessingModeOption? _selectedOnnxProcessingModeOption;
    private SyreTo.Winui3.Models.OnnxGpuDeviceOption? _selectedOnnxGpuDeviceOption;
    private bool _isOnnxProcessingModeSelectionEnabled;
    private bool _isOnnxGpuDeviceSelectionEnabled;
    private bool _isOnnxModeValidationInProgress;
    /// <summary>
    /// Raised while ApplyOnnxProcessingModeWithoutValidationAsync changes
    /// SelectedOnnxProcessingMode itself. The PropertyChanged handler then skips the validation
    /// step, so reverting to CPU does not start another benchmark.
    /// </summary>
    private bool _suppressOnnxProcessingModeChangeHandling;
    private SyreTo.Core.Models.OnnxProcessingMode _appliedOnnxProcessingMode =
        SyreTo.Core.Models.OnnxProcessingMode.Cpu;
    private string _onnxDetectedGpuName = string.Empty;
    private string _onnxProcessingModeSupportMessage = string.Empty;

    [ObservableProperty]
    private bool _faceRecognitionPreferGpu = false;

    public ICommand SwitchThemeCommand
    {
        get;
    }
    public ObservableCollection<SyreTo.Winui3.Models.OnnxProcessingModeOption> OnnxProcessingModeOptions { get; } =
        new();
    public ObservableCollection<SyreTo.Winui3.Models.OnnxGpuDeviceOption> OnnxGpuDeviceOptions { get; } =
        new();
    public ICommand WizardNextCommand
    {
        get;
    }
    public ICommand WizardBackCommand
    {
        get;
    }
    public ICommand BrowseGalleryRootCommand
    {
        get;
    }
    public ICommand BrowseFaceModelsCommand
    {
        get;
    }
    public IAsyncRelayCommand AddRootDirectoryCommand
    {
        get;
        private set;
    }
    public ICommand RemoveSelectedRootDirectoryCommand
    {
        get;
    }
    public ICommand SaveNowCommand
    {
        get;
    }
    public ICommand ReloadCommand
    {
        get;
    }
    public ICommand CopyDiagnosticsCommand
    {
        get;
    }
    public ICommand OpenLogsFolderCommand
    {
        get;
    }
    public IAsyncRelayCommand RunOnnxBenchmarkCommand
    {
        get;
    }
    public IAsyncRelayCommand ApplyFaceIdentityThresholdCommand
    {
        get;
    }
    public IAsyncRelayCommand ResetFaceIdentityThresholdCommand
    {
        get;
    }
    public string OsDescription { get => _osDescription; }
    public string RuntimeDescription { get => _runtimeDescription; }
    public string ProcessArchitecture { get => _processArchitecture; }
    public ObservableCollection<string> RootDirectories
    {
        get;
    } = new();
    /// <summary>
    /// A candidate is trimmed before the check, and comparison ignores case. For example, with
    /// "C:\Photos" already listed, the input "  c:\photos " returns false.
    /// </summary>
    public bool CanAddRootDirectory
    {
        get
        {
            if (string.IsNullOrWhiteSpace(NewRootDirectory))
                return false;
            var candidate = NewRootDirectory!.Trim();
            // enabled when candidate not already in the list (case-insensitive)
            return !RootDirectories.Any(r => string.Equals(r, candidate, StringComparison.OrdinalIgnoreCase));
        }
    }
    public bool HasSelectedRootDirectory => !string.IsNullOrEmpty(SelectedRootDirectory);
    public string? ThumbnailDirectory => _settings.Directory_Thumbnails;
    public string? CroppedFacesDirectory => _settings.Directory_CroppedFaces;
    public string? DataDirectory => _settings.Directory_Data;
    public List<ElementTheme> Themes { get; } = new()
    {
        ElementTheme.Default,
        ElementTheme.Light,
        ElementTheme.Dark
    };
    public List<DiagnosticLogLevel> DiagnosticLogLevels { get; } = new()
    {
        DiagnosticLogLevel.Off,
        DiagnosticLogLevel.Error,
        DiagnosticLogLevel.Info,
        DiagnosticLogLevel.Debug
    };

    /// <summary>
    /// Every property set in this constructor happens before the PropertyChanged handler is
    /// attached at the end, so none of these assignments reach _settings again or trigger a save.
    /// </summary>
    public SettingsViewModel(IThemeSelectorService themeSelectorService, LiveGallerySettings liveGallerySettings, ILocalSettingsService localSettingsService, IUiSettingsService uiSettingsService, TitleBarService titleBarService, ILiveGalleryLogger logger, LiveGalleryManager liveGalleryManager)
    {
        _themeSelectorService = themeSelectorService;
        _settings = liveGallerySettings;
        _localSettingsService = localSettingsService;
        _uiSettingsService = uiSettingsService;
        _titleBarService = titleBarService;
        _logger = logger;
        _liveGalleryManager = liveGalleryManager;
        
        ElementTheme = _themeSelectorService.Theme;
        VersionDescription = GetVersionDescription();
        IsMultiThreaded = _settings.IsMultiThreaded;
        StartProcessingImages = _settings.StartProcessingImages;
        PurgeCache = _settings.PurgeCache;
        Directory_LiveGalleryRoot = _settings.Directory_LiveGalleryRoot;
        EnableDebugLogging = _settings.EnableDebugLogging;
        DiagnosticLogging = _settings.DiagnosticLogging;
        ForceUserFacingExceptionHandler = _settings.ForceUserFacingExceptionHandler;
        UnitTestMode = _settings.UnitTestMode;
        FaceModelsPath = _settings.FaceModelsPath;
        SearchPattern = _settings.SearchPattern;
        ReturnOnceAllServicesHaveCompleted = _settings.ReturnOnceAllServicesHaveCompleted;
        CheckForUpdatesOnStartup = _settings.CheckForUpdatesOnStartup;
        ProcessOnStartup = _settings.ProcessOnStartup;
        // The two values are inverses. A settings object whose onboarding flag is false shows the
        // welcome again, and toggling this property later writes the inverse back.
        ShowWelcomeOnNextLaunch = !_settings.HasCompletedFirstRunOnboarding;
        IsFacialRecognitionEnabled = _settings.EnableFacialRecognition;
        // The stored threshold is rounded and clamped first. A stored 0.456 becomes 0.46 with
        // percent 46, and a stored 0.02 becomes 0.10 with percent 10.
        FaceIdentityMatchingThreshold = NormalizeFaceIdentityThreshold(_settings.FaceIdentityMatchingThreshold);
        FaceIdentityMatchingThresholdPercent = ThresholdToPercent(FaceIdentityMatchingThreshold);
        _lastAppliedFaceIdentityThreshold = FaceIdentityMatchingThreshold;
        ContinueRunningAfterClose = _settings.ContinueRunningAfterClose;
        // Only indices 0, 1 and 2 are accepted here and in the change handler. Any other stored
        // enum value falls back to the default index.
        var priorityIndex = (int)_settings.BackgroundProcessingPriority;
        if (priorityIndex < 0 || priorityIndex > 2)
            priorityIndex = GetDefaultBackgroundProcessingPriorityIndex();
        BackgroundProcessingPriorityIndex = priorityIndex;
        FaceRecognitionPreferGpu = _settings.FaceRecognitionPreferGpu;
        // The stored mode is overwritten with CPU on each construction, so the app always starts
        // in CPU mode, and GPU mode is reached only through the benchmark check in
        // ValidateOnnxProcessingModeChangeAsync.
        _settings.OnnxProcessingMode = SyreTo.Core.Models.OnnxProcessingMode.Cpu;
        SelectedOnnxProcessingMode = _settings.OnnxProcessingMode;
        _appliedOnnxProcessingMode = SelectedOnnxProcessingMode;
        // The pattern "is not false" yields true when Ui is null or the flag is true, so
        // transparency and animations default to on. The compact scroll bar uses "is true" and
        // defaults to off.
        UseTransparencyEffects = _settings.Ui?.UseTransparencyEffects is not false;
        UseAnimations = _settings.Ui?.UseAnimations is not false;
        UseCompactScrollBar = _settings.Ui?.UseCompactScrollBar is true;
        // Fills the processing mode and GPU device lists before the handler is attached, so the
        // selections made there are not treated as user changes.
        RefreshInferenceHardwareStatus();

        // Read environment properties
        _osDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        _runtimeDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        _processArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        
        // Initialize wizard step
        WizardStep = 0;
        
        // Initialize collections immediately to prevent binding errors
        RootDirectories = new ObservableCollection<string>();
        
        // The lambda is async but RelayCommand does not await it. Setting ElementTheme also
        // reaches the ElementTheme case of the change handler, which queues its own SetThemeAsync
        // on the dispatcher.
        SwitchThemeCommand = new RelayCommand<ElementTheme>(
            async (param) =>
            {
                if (ElementTheme != param)
                {
                    ElementTheme = param;
                    // Explicitly signal theme-related PropertyChanged for bindings that use x:Bind Mode=OneWay
                    OnPropertyChanged(nameof(ElementTheme));
                    await _themeSelectorService.SetThemeAsync(param);
                }
            });

        // The can-execute check is refreshed by the NewRootDirectory case of the change handler
        // and after each successful add.
        AddRootDirectoryCommand = new AsyncRelayCommand(
            AddRootDirectoryAsync,
            () => CanAddRootDirectory);

        RemoveSelectedRootDirectoryCommand = new RelayCommand(
            RemoveSelectedRootDirectory,
            () => !string.IsNullOrEmpty(SelectedRootDirectory));

        SaveNowCommand = new AsyncRelayCommand(SaveNowAsync);
        ReloadCommand = new AsyncRelayCommand(ReloadAsync);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
        OpenLogsFolderCommand = new RelayCommand(OpenLogsFolder);
        // Disabled while a benchmark is running. The IsOnnxBenchmarkRunning case of the change
        // handler calls NotifyCanExecuteChanged so the button state follows.
        RunOnnxBenchmarkCommand = new AsyncRelayCommand(
            RunOnnxBenchmarkAsync,
            () => !IsOnnxBenchmarkRunning);
        ApplyFaceIdentityThresholdCommand = new AsyncRelayCommand(ApplyFaceIdentityThresholdAsync);
        ResetFaceIdentityThresholdCommand = new AsyncRelayCommand(ResetFaceIdentityThresholdAsync);

        WizardNextCommand = new AsyncRelayCommand(NextWizardStepAsync);
        WizardBackCommand = new RelayCommand(PreviousWizardStep);
        BrowseGalleryRootCommand = new AsyncRelayCommand(BrowseGalleryRootAsync);
        BrowseFaceModelsCommand = new AsyncRelayCommand(BrowseFaceModelsAsync);

        // Attached last so that only changes made after construction go through persistence.
        this.PropertyChanged += SettingsViewModel_PropertyChanged;
    }

    /// <summary>
    /// Casts the enum to int, so the index depends on the order of values in ProcessingPriority.
    /// </summary>
    private static int GetDefaultBackgroundProcessingPriorityIndex()
    {
        return (int)new LiveGallerySettings().BackgroundProcessingPriority;
    }

    /// <summary>
    /// Central sync point from bindable properties back to _settings. Each case copies one value,
    /// and many set shouldMarkDirty. Some also queue PersistAsync on the dispatcher, so they are
    /// saved at once; others wait for Save now or for the next save that any other property
    /// triggers, since PersistAsync writes the whole _settings object.
    /// </summary>
    private void SettingsViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Don't persist during initialization - only persist user-initiated changes
        if (_isInitializing) return;
        if (e == null) return;

        // Ensure persistence runs on the UI thread because PersistAsync may update UI-bound state
        // and App.MainWindow is a UI object.
        #region User Preferences, Append to LiveGallerySettings
        bool shouldMarkDirty = false;
        // When no main window exists yet, no case runs, and so the changed value is not copied
        // into _settings at all.
        if (App.MainWindow is not null)
        {
            switch (e.PropertyName)
            {
                case nameof(IsMultiThreaded):
                    _settings.IsMultiThreaded = this.IsMultiThreaded;
                    shouldMarkDirty = true;
                    // The save is queued rather than awaited because this handler is synchronous,
                    // and the try/catch keeps a failed save from escaping as an unobserved
                    // exception on the dispatcher.
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist IsMultiThreaded", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                // Only marked dirty, not saved at once; the same holds for every case below that
                // has no TryEnqueue.
                case nameof(StartProcessingImages):
                    _settings.StartProcessingImages = this.StartProcessingImages;
                    shouldMarkDirty = true;
                    break;
                case nameof(PurgeCache):
                    _settings.PurgeCache = this.PurgeCache;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist PurgeCache", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                case nameof(CheckForUpdatesOnStartup):
                    _settings.CheckForUpdatesOnStartup = this.CheckForUpdatesOnStartup;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist CheckForUpdatesOnStartup", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                case nameof(ForceUserFacingExceptionHandler):
                    _settings.ForceUserFacingExceptionHandler = this.ForceUserFacingExceptionHandler;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist ForceUserFacingExceptionHandler", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                case nameof(ProcessOnStartup):
                    _settings.ProcessOnStartup = this.ProcessOnStartup;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist ProcessOnStartup", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                case nameof(ShowWelcomeOnNextLaunch):
                    _settings.HasCompletedFirstRunOnboarding = !ShowWelcomeOnNextLaunch;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist ShowWelcomeOnNextLaunch", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                case nameof(IsFacialRecognitionEnabled):
                    _settings.EnableFacialRecognition = IsFacialRecognitionEnabled;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist IsFacialRecognitionEnabled", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                // Setting a non-normalized value assigns the normalized one and breaks; that
                // assignment raises PropertyChanged again and the second pass does the sync. For
                // example, 0.456 becomes 0.46, then percent becomes 46 and _settings gets 0.46.
                case nameof(FaceIdentityMatchingThreshold):
                    var normalizedFaceThreshold = NormalizeFaceIdentityThreshold(FaceIdentityMatchingThreshold);
                    if (FaceIdentityMatchingThreshold != normalizedFaceThreshold)
                    {
                        FaceIdentityMatchingThreshold = normalizedFaceThreshold;
                        break;
                    }

                    // Writing the percent raises its own case. That case converts 46 back to 0.46,
                    // finds the threshold already equal and stops, so the two properties do not
                    // bounce back and forth.
                    var percentFromThreshold = ThresholdToPercent(FaceIdentityMatchingThreshold);
                    if (FaceIdentityMatchingThresholdPercent != percentFromThreshold)
                        FaceIdentityMatchingThresholdPercent = percentFromThreshold;

                    _settings.FaceIdentityMatchingThreshold = FaceIdentityMatchingThreshold;
                    shouldMarkDirty = true;
                    break;
                // Mirror of the threshold case. A percent of 5 is clamped to 10 and reassigned,
                // and on the next pass the threshold becomes 0.10. Neither case saves; saving
                // happens in ApplyFaceIdentityThresholdAsync.
                case nameof(FaceIdentityMatchingThresholdPercent):
                    var normalizedThresholdPercent = NormalizeFaceIdentityThresholdPercent(FaceIdentityMatchingThresholdPercent);
                    if (FaceIdentityMatchingThresholdPercent != normalizedThresholdPercent)
                    {
                        FaceIdentityMatchingThresholdPercent = normalizedThresholdPercent;
                        break;
                    }

                    var newThreshold = PercentToThreshold(FaceIdentityMatchingThresholdPercent);
                    if (FaceIdentityMatchingThreshold != newThreshold)
                        FaceIdentityMatchingThreshold = newThreshold;

                    _settings.FaceIdentityMatchingThreshold = FaceIdentityMatchingThreshold;
                    shouldMarkDirty = true;
                    break;
                case nameof(ContinueRunningAfterClose):
                    _settings.ContinueRunningAfterClose = ContinueRunningAfterClose;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist ContinueRunningAfterClose", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                // An out-of-range index is replaced by the default and the case breaks; the
                // replacement raises PropertyChanged again and is then handled as a valid value.
                case nameof(BackgroundProcessingPriorityIndex):
                    if (BackgroundProcessingPriorityIndex < 0 || BackgroundProcessingPriorityIndex > 2)
                    {
                        BackgroundProcessingPriorityIndex = GetDefaultBackgroundProcessingPriorityIndex();
                        break;
                    }
                    // Index 0, 1 or 2 is cast straight to ProcessingPriority, so the combo box
                    // order must match the enum order.
                    var selectedPriority = (SyreTo.Core.Models.ProcessingPriority)BackgroundProcessingPriorityIndex;
                    _settings.BackgroundProcessingPriority = selectedPriority;
                    shouldMarkDirty = true;
                    // The captured selectedPriority is used rather than reading the property
                    // again, so a later change cannot alter what this queued work sends. The
                    // worker is told first, then the settings are saved.
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try
                        {
                            await ApplyBackgroundProcessingPriorityAsync(selectedPriority);
                            await PersistAsync();
                        }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to apply and auto-persist BackgroundProcessingPriority", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;
                #endregion User Preferences, Append to LiveGallerySettings

                #region UI Preferences, Append to UiSettings
                // Only queues SetThemeAsync; theme is not stored in _settings and does not mark
                // the settings dirty.
                case nameof(ElementTheme):
                    if (_isInitializing)
                        break;

                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        await _themeSelectorService.SetThemeAsync(ElementTheme);
                    });
                    break;

                // Ui is not null-checked here, unlike in the constructor, so these cases depend on
                // _settings.Ui being set.
                case nameof(UseTransparencyEffects):
                    _settings.Ui.UseTransparencyEffects = UseTransparencyEffects;
                    shouldMarkDirty = true;
                    break;

                case nameof(UseAnimations):
                    _settings.Ui.UseAnimations = UseAnimations;
                    shouldMarkDirty = true;
                    break;
                #endregion UI Preferences, Append to UiSettings

                #region Diagnostic Logging, Append to LiveGallerySettings
                // A blank root is not copied into _settings, so the previous stored root stays,
                // yet the state is still marked dirty and validation still runs and reports the
                // empty value.
                case nameof(Directory_LiveGalleryRoot):
                    if (!string.IsNullOrWhiteSpace(Directory_LiveGalleryRoot))
                    {
                        _settings.Directory_LiveGalleryRoot = Directory_LiveGalleryRoot.Trim();
                        // Update path-related properties that depend on Directory_LiveGalleryRoot
                        OnPropertyChanged(nameof(ThumbnailDirectory));
                        OnPropertyChanged(nameof(CroppedFacesDirectory));
                        OnPropertyChanged(nameof(DataDirectory));
                    }
                    // The dependent path properties are raised only when a non-blank value is
                    // accepted. Validation is queued so that it runs after this handler returns.
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        await ValidateGalleryRootAsync(); // Revalidate when root changes
                    });
                    break;

                case nameof(EnableDebugLogging):
                    _settings.EnableDebugLogging = EnableDebugLogging;
                    shouldMarkDirty = true;
                    break;

                case nameof(DiagnosticLogging):
                    _settings.DiagnosticLogging = DiagnosticLogging;
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try { await PersistAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Failed to auto-persist DiagnosticLogging", nameof(SettingsViewModel_PropertyChanged)); }
                    });
                    break;

                case nameof(UnitTestMode):
                    _settings.UnitTestMode = UnitTestMode;
                    shouldMarkDirty = true;
                    break;
                #endregion Diagnostic Logging, Append to LiveGallerySettings

                #region Processing Settings, Append to LiveGallerySettings
                // Same pattern as the gallery root: blank input keeps the stored path, and
                // validation updates IsFaceModelsPathValid and the wizard Next button.
                case nameof(FaceModelsPath):
                    if (!string.IsNullOrWhiteSpace(FaceModelsPath))
                    {
                        _settings.FaceModelsPath = FaceModelsPath.Trim();
                    }
                    shouldMarkDirty = true;
                    App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                    {
                        await ValidateFaceModelsPathAsync(); // Revalidate when models path changes
                    });
                    break;

                case nameof(SearchPattern):
                    if (!string.IsNullOrWhiteSpace(SearchPattern))
                    {
                        _settings.SearchPattern = SearchPattern.Trim();
                    }
                    shouldMarkDirty = true;
                    break;

                case nameof(ReturnOnceAllServicesHaveCompleted):
                    _settings.ReturnOnceAllServicesHaveCompleted = ReturnOnceAllServicesHaveCompleted;
                    shouldMarkDirty = true;
                    break;
                case nameof(FaceRecognitionPreferGpu):
                    _settings.FaceRecognitionPreferGpu = FaceRecognitionPreferGpu;
                    shouldMarkDirty = true;
                    break;

                // The GPU device picker state is updated first, for every change, including
                // suppressed ones made by ApplyOnnxProcessingModeWithoutValidationAsync.
                case nameof(SelectedOnnxProcessingMode):
                    UpdateOnnxGpuSelectionEnabledState();
                    if (_suppressOnnxProcessingModeChangeHandling)
                    {
                        break;
                    }

                    if (_isInitializing)
                    {
                        _settings.OnnxProcessingMode = SelectedOnnxProcessingMode;
                        _appliedOnnxProcessingMode = SelectedOnnxProcessingMode;

                        shouldMarkDirty = true;
                        break;
                    }

                    // Reselecting the mode already applied needs no benchmark. Any other change
                    // goes to QueueOnnxProcessingModeValidation, which either applies it after a
                    // benchmark or reverts to CPU.
                    if (SelectedOnnxProcessingMode == _appliedOnnxProcessingMode)
                    {
                        break;
                    }

                    QueueOnnxProcessingModeValidation(SelectedOnnxProcessingMode);
                    break;
                case nameof(IsOnnxBenchmarkRunning):
                    RunOnnxBenchmarkCommand.NotifyCanExecuteChanged();
                    break;
                #endregion Processing Settings, Append to LiveGallerySettings
                case nameof(UseCompactScrollBar):
                    _settings.Ui.UseCompactScrollBar = UseCompactScrollBar;
                    shouldMarkDirty = true;
                    break;
                // CanAddRootDirectory is a computed property, so its change and the command's
                // can-execute state are raised by hand whenever the input text changes.
                case nameof(NewRootDirectory):
                    OnPropertyChanged(nameof(CanAddRootDirectory));
                    AddRootDirectoryCommand.NotifyCanExecuteChanged();
                    break;

                // Same for removal: the command and HasSelectedRootDirectory depend on the
                // selection.
                case nameof(SelectedRootDirectory):
                    ((RelayCommand)RemoveSelectedRootDirectoryCommand).NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(HasSelectedRootDirectory));
                    break;
                // Keeps the title bar and tab in step when the wizard tab is shown or hidden after
                // initialization. During InitializeAsync the handler returns early, so
                // InitializeAsync makes these same calls itself.
                case nameof(ShowWizardTab):
                    _logger.LogDebug($"{nameof(ShowWizardTab)} changed to: {ShowWizardTab}", nameof(SettingsViewModel_PropertyChanged));
                    // Update title bar visibility based on first-run mode
                    _titleBarService.SetSetupMode(ShowWizardTab);
                    // Update SelectedTabIndex to match ShowWizardTab state
                    SelectedTabIndex = ShowWizardTab ? 0 : 1;
                    _logger.LogDebug($"SelectedTabIndex set to: {SelectedTabIndex} based on {nameof(ShowWizardTab)}", nameof(SettingsViewModel_PropertyChanged));
                    break;
                case nameof(SelectedTabIndex):
                    _logger.LogDebug($"{nameof(SelectedTabIndex)} changed to: {SelectedTabIndex}", nameof(SettingsViewModel_PropertyChanged));
                    break;
                case nameof(WizardStep):
                    UpdateWizardNavigation();
                    break;
            }
        }

        // MarkDirty is itself ignored while _isInitializing is true, though the handler has
        // already returned at its top in that case.
        if (shouldMarkDirty)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Used by the Apply and Reset buttons. It normalizes the percent, derives the fraction, stores
    /// and saves it, and only when the saved value differs from the last applied one by more than
    /// 0.0001 does it offer a rebuild. Any exception is logged and not rethrown.
    /// </summary>
    private async Task ApplyFaceIdentityThresholdAsync()
    {
        try
        {
            // Each assignment here raises the change handler, which repeats the same
            // normalization; the values already agree, so those passes only copy into _settings
            // and mark dirty.
            var normalizedPercent = NormalizeFaceIdentityThresholdPercent(FaceIdentityMatchingThresholdPercent);
            if (FaceIdentityMatchingThresholdPercent != normalizedPercent)
                FaceIdentityMatchingThresholdPercent = normalizedPercent;

            var normalizedThreshold = PercentToThreshold(FaceIdentityMatchingThresholdPercent);
            if (FaceIdentityMatchingThreshold != normalizedThreshold)
                FaceIdentityMatchingThreshold = normalizedThreshold;

            // Set and marked dirty directly so the save below writes the value even if the handler
            // skipped it, such as when no main window exists.
            _settings.FaceIdentityMatchingThreshold = FaceIdentityMatchingThreshold;
            MarkDirty();
            await PersistAsync().ConfigureAwait(false);

            // Compared with a small tolerance because the value is a double. For example, 0.46
            // against a last applied 0.46 returns early, while 0.50 against 0.46 differs by 0.04
            // and goes on to the prompt.
            var thresholdEpsilon = 0.0001;
            if (Math.Abs(FaceIdentityMatchingThreshold - _lastAppliedFaceIdentityThreshold) <= thresholdEpsilon)
                return;

            // The last applied value is updated after the prompt returns, whatever the user chose
            // or whether the face count was too low, so pressing Apply again with the same value
            // does not prompt again.
            await PromptForFaceIdentityRescoreAsync().ConfigureAwait(false);
            _lastAppliedFaceIdentityThreshold = FaceIdentityMatchingThreshold;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply face identity threshold.", nameof(ApplyFaceIdentityThresholdAsync));
        }
    }

    /// <summary>
    /// Percent is set before the fraction; both reach their defaults of 100 and 1.0, and the apply
    /// step then saves and may offer a rebuild.
    /// </summary>
    private async Task ResetFaceIdentityThresholdAsync()
    {
        FaceIdentityMatchingThresholdPercent = DefaultFaceIdentityMatchingThresholdPercentValue;
        FaceIdentityMatchingThreshold = DefaultFaceIdentityMatchingThresholdValue;

        await ApplyFaceIdentityThresholdAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Rounds to two places with midpoint away from zero, then clamps. For example, 0.125 becomes
    /// 0.13, 0.04 becomes 0.10 and 1.7 becomes 1.00.
    /// </summary>
    private static double NormalizeFaceIdentityThreshold(double threshold)
    {
        var normalized = Math.Round(threshold, 2, MidpointRounding.AwayFromZero);
        if (normalized < FaceIdentityThresholdMinimum)
            return FaceIdentityThresholdMinimum;

        if (normalized > FaceIdentityThresholdMaximum)
            return FaceIdentityThresholdMaximum;

        return normalized;
    }

    /// <summary>
    /// Clamps only; for example 0 becomes 10, 150 becomes 100 and 55 stays 55.
    /// </summary>
    private static int NormalizeFaceIdentityThresholdPercent(int thresholdPercent)
    {
        if (thresholdPercent < FaceIdentityThresholdMinimumPercent)
            return FaceIdentityThresholdMinimumPercent;

        if (thresholdPercent > FaceIdentityThresholdMaximumPercent)
            return FaceIdentityThresholdMaximumPercent;

        return thresholdPercent;
    }

    /// <summary>
    /// Normalizes the fraction first, then scales and clamps. For example, 0.456 rounds to 0.46,
    /// times 100 gives 46.
    /// </summary>
    private static int ThresholdToPercent(double threshold)
    {
        return NormalizeFaceIdentityThresholdPercent((int)Math.Round(NormalizeFaceIdentityThreshold(threshold) * 100d, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// For example, 73 gives 0.73, and 3 is clamped to 10 and gives 0.10.
    /// </summary>
    private static double PercentToThreshold(int thresholdPercent)
    {
        return NormalizeFaceIdentityThreshold(NormalizeFaceIdentityThresholdPercent(thresholdPercent) / 100d);
    }

    /// <summary>
    /// Reads the face count, then shows either an information dialog when there are too few faces
    /// or a confirm dialog. On confirm it runs the rebuild with the current threshold and reports
    /// its summary counts. A failed rebuild is logged and shown in a dialog but not rethrown.
    /// </summary>
    private async Task PromptForFaceIdentityRescoreAsync()
    {
        var faceCount = await _liveGalleryManager.DatabaseService.GetTotalFaceCountAsync(CancellationToken.None).ConfigureAwait(false);
        // For example, with 120 faces against the minimum of 250, the user only sees the deferred
        // message and no rebuild runs.
        if (faceCount < FaceIdentityRescoreRecommendedMinimumFaceCount)
        {
            _logger.LogInformation(
                $"Skipping face identity rescore prompt because only {faceCount:N0} faces are available. Recommended minimum is {FaceIdentityRescoreRecommendedMinimumFaceCount:N0}.",
                nameof(PromptForFaceIdentityRescoreAsync));

            await ShowContentDialogAsync(
                "Rescore deferred",
                $"Face identity rescoring is most reliable after more faces are scanned. Current scanned faces: {faceCount:N0}. Recommended minimum: {FaceIdentityRescoreRecommendedMinimumFaceCount:N0}. You can rescore later after additional scanning completes.",
                "OK",
                "Close");
            return;
        }

        // The dialog returns None when no dispatcher exists or queueing fails, which is treated
        // the same as choosing Not now.
        var result = await ShowContentDialogAsync(
            "Rebuild face identities now?",
            "Face identity threshold changed. Rebuild will clear automatic face-to-person links and regenerate them using the new threshold. Manual user-specified identities will be preserved.",
            "Rebuild now",
            "Not now");

        if (result != ContentDialogResult.Primary)
            return;

        try
        {
            // The threshold passed is the property value at the time of the call, which
            // ApplyFaceIdentityThresholdAsync has already normalized.
            var summary = await _liveGalleryManager.DatabaseService
                .RebuildAutomaticFaceIdentitiesAsync(FaceIdentityMatchingThreshold, CancellationToken.None)
                .ConfigureAwait(false);

            await ShowContentDialogAsync(
                "Face identity rebuild complete",
                $"Reassigned {summary.ReassignedFacesCount:N0} automatic faces using threshold {FaceIdentityMatchingThreshold:F2}. Cleared {summary.ClearedAssignmentsCount:N0}, created {summary.NewPeopleCreated:N0} people, removed {summary.OrphanUnnamedPeopleDeleted:N0} orphan unnamed people. Manual user-specified identities were preserved.",
                "OK",
                "Close");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Face identity rebuild failed after threshold change.", nameof(PromptForFaceIdentityRescoreAsync));
            await ShowContentDialogAsync("Face identity rebuild failed", "The rebuild operation failed: " + ex.Message, "OK", "Close");
        }
    }

    /// <summary>
    /// Called from the change handler, which is synchronous, so the validation with its dialogs and
    /// benchmark runs later on the UI dispatcher.
    /// </summary>
    private void QueueOnnxProcessingModeValidation(SyreTo.Core.Models.OnnxProcessingMode requestedMode)
    {
        // When there is no window or the enqueue fails, no check can run, so the mode is reset to
        // CPU without a benchmark; the returned task is discarded and that method logs its own
        // errors.
        var dispatcherQueue = App.MainWindow?.DispatcherQueue;
        if (dispatcherQueue is null)
        {
            _logger.LogWarning(
                "Cannot validate ONNX processing mode change because UI dispatcher is unavailable. Keeping CPU mode.",
                nameof(QueueOnnxProcessingModeValidation));
            _ = ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
            return;
        }

        if (!dispatcherQueue.TryEnqueue(
                async () =>
                {
                    await ValidateOnnxProcessingModeChangeAsync(requestedMode);
                }))
        {
            _logger.LogWarning(
                "Failed to enqueue ONNX processing mode validation. Keeping CPU mode.",
                nameof(QueueOnnxProcessingModeValidation));
            _ = ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
        }
    }

    /// <summary>
    /// Decides whether a requested mode may be applied. CPU is applied at once. Any other mode
    /// needs the user to agree to a benchmark, at least one usable image, both model files, and a
    /// GPU pass that is faster than the CPU pass. Each failed condition reverts to CPU.
    /// </summary>
    private async Task ValidateOnnxProcessingModeChangeAsync(SyreTo.Core.Models.OnnxProcessingMode requestedMode)
    {
        // A request that arrives while another validation is running returns here without changing
        // anything.
        if (_isOnnxModeValidationInProgress)
        {
            return;
        }

        if (requestedMode == SyreTo.Core.Models.OnnxProcessingMode.Cpu)
        {
            await ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
            return;
        }

        // Set only after the CPU shortcut, so CPU requests are never blocked by this guard.
        _isOnnxModeValidationInProgress = true;

        try
        {
            // The user must choose Run benchmark; Cancel, closing the dialog, or a dialog that
            // could not be shown all keep CPU.
            var shouldRunBenchmark = await ShowContentDialogAsync(
                "Validate GPU performance",
                "Switching from CPU mode requires a brief ONNX benchmark. The benchmark compares CPU and GPU speed on a small image set before applying the change.",
                "Run benchmark",
                "Cancel");

            if (shouldRunBenchmark != ContentDialogResult.Primary)
            {
                await ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
                return;
            }

            // ConfigureAwait(false) means the code after this may run off the UI thread, which is
            // why later property changes go through RunOnUiThreadAsync.
            var benchmarkImages = await SelectBenchmarkImagesAsync().ConfigureAwait(false);
            if (benchmarkImages.Count == 0)
            {
                var profileDirs = RootDirectories.Count > 0
                    ? string.Join(Environment.NewLine, RootDirectories.Select(dir => "- " + dir))
                    : "(none configured)";

                await ShowContentDialogAsync(
                    "No benchmark images found",
                    $"GPU validation could not run because no valid images were found in scanned media directories. Add images to one of these directories and scan again:{Environment.NewLine}{Environment.NewLine}{profileDirs}",
                    "OK",
                    "Close");
                await ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
                return;
            }

            // Both file names are combined with the configured models folder; a null folder leaves
            // just the file name, which File.Exists resolves against the current directory.
            var detectionModelPath = Path.Combine(_settings.FaceModelsPath ?? string.Empty, DetectionModelFileName);
            var recognitionModelPath = Path.Combine(_settings.FaceModelsPath ?? string.Empty, "w600k_r50.onnx");

            if (!File.Exists(detectionModelPath) || !File.Exists(recognitionModelPath))
            {
                await ShowContentDialogAsync(
                    "ONNX models not found",
                    "GPU validation requires ONNX model files in the configured Face Models path. CPU mode will remain selected.",
                    "OK",
                    "Close");
                await ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
                return;
            }

            // Marks the benchmark as running so the manual benchmark command is disabled while
            // this validation uses the models.
            await RunOnUiThreadAsync(() =>
            {
                IsOnnxBenchmarkRunning = true;
            });

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The benchmark runs on the thread pool so the UI stays responsive; the GPU device
            // from settings is passed in, and there is no cancellation.
            var benchmarkOutput = await Task.Run(() =>
                SyreTo.Core.Services.MachineLearning.Infrastructure.OnnxBenchmarkRunner.Run(
                    benchmarkImages,
                    detectionModelPath,
                    recognitionModelPath,
                    _settings.OnnxGpuDeviceId,
                    _logger,
                    CancellationToken.None)).ConfigureAwait(false);

            stopwatch.Stop();

            await RunOnUiThreadAsync(() =>
            {
                OnnxBenchmarkReport = benchmarkOutput + Environment.NewLine + $"Wall-clock runtime: {stopwatch.Elapsed.TotalSeconds:F2}s";
            });

            // Both runtimes are parsed out of the text report. For example, "CPU only pass:"
            // followed by a line "runtime=900ms", and "GPU only pass:" followed by
            // "runtime=400ms", gives 400 less than 900, so the requested mode is applied.
            var cpuRuntimeFound =
                TryGetBenchmarkRuntimeMilliseconds(benchmarkOutput, "CPU only pass:", out var cpuRuntimeMilliseconds);
            var gpuRuntimeFound =
                TryGetBenchmarkRuntimeMilliseconds(benchmarkOutput, "GPU only pass:", out var gpuRuntimeMilliseconds);

            // A missing runtime in either pass, or a GPU time equal to or above the CPU time,
            // falls through to the insufficient dialog and CPU.
            if (cpuRuntimeFound && gpuRuntimeFound && gpuRuntimeMilliseconds < cpuRuntimeMilliseconds)
            {
                await ApplyOnnxProcessingModeWithoutValidationAsync(requestedMode);
                return;
            }

            await ShowContentDialogAsync(
                "GPU performance insufficient",
                "Benchmark results show GPU mode is not faster than CPU mode on this system. CPU mode will remain selected.",
                "OK",
                "Close");
            await ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate ONNX GPU performance. Keeping CPU mode.", nameof(ValidateOnnxProcessingModeChangeAsync));
            await ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode.Cpu);
        }
        finally
        {
            // Runs on every exit path, including the early returns above, so the running flag and
            // the re-entry guard are always cleared.
            await RunOnUiThreadAsync(() =>
            {
                IsOnnxBenchmarkRunning = false;
            });
            _isOnnxModeValidationInProgress = false;
        }
    }

    /// <summary>
    /// Applies a mode directly: it sets the selection and matching option, writes _settings,
    /// records the applied mode and queues a save. All of this runs on the UI thread with the
    /// suppress flag set, so the PropertyChanged handler does not start another validation for
    /// these changes.
    /// </summary>
    private async Task ApplyOnnxProcessingModeWithoutValidationAsync(SyreTo.Core.Models.OnnxProcessingMode mode)
    {
        try
        {
            await RunOnUiThreadAsync(() =>
            {
                _suppressOnnxProcessingModeChangeHandling = true;

                try
                {
                    if (SelectedOnnxProcessingMode != mode)
                    {
                        SelectedOnnxProcessingMode = mode;
                    }

                    // Selecting the option also runs its setter, which would set the mode again;
                    // that is a no-op here because the mode already matches.
                    var option = OnnxProcessingModeOptions.FirstOrDefault(option => option.Mode == mode);
                    if (option is not null && !ReferenceEquals(SelectedOnnxProcessingModeOption, option))
                    {
                        SelectedOnnxProcessingModeOption = option;
                    }

                    _settings.OnnxProcessingMode = mode;
                    _appliedOnnxProcessingMode = mode;
                    UpdateOnnxGpuSelectionEnabledState();

                    MarkDirty();

                    if (App.MainWindow is not null)
                    {
                        // The save is queued rather than awaited because this code runs inside a
                        // synchronous action passed to RunOnUiThreadAsync.
                        App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                        {
                            try
                            {
                                await PersistAsync();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to auto-persist SelectedOnnxProcessingMode", nameof(ApplyOnnxProcessingModeWithoutValidationAsync));
                            }
                        });
                    }
                }
                finally
                {
                    // Cleared in finally so a failure inside the block does not leave later mode
                    // changes ignored.
                    _suppressOnnxProcessingModeChangeHandling = false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply ONNX processing mode without validation.", nameof(ApplyOnnxProcessingModeWithoutValidationAsync));
        }
    }

    /// <summary>
    /// Shows a ContentDialog from any thread and hands back its result. The dialog is built and
    /// shown on the UI dispatcher, and a TaskCompletionSource carries the result back to the
    /// caller.
    /// </summary>
    private Task<ContentDialogResult> ShowContentDialogAsync(string title, string content, string primaryButtonText, string closeButtonText)
    {
        var completionSource = new TaskCompletionSource<ContentDialogResult>();
        var dispatcherQueue = App.MainWindow?.DispatcherQueue;
        if (dispatcherQueue is null)
        {
            // With no window there is nothing to show on, so callers get None, which none of them
            // treat as Primary.
            return Task.FromResult(ContentDialogResult.None);
        }

        // The lambda is async, so the enqueue returns before the dialog closes; the caller waits
        // on the completion source instead.
        if (!dispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    var dialog = new ContentDialog
                    {
                        Title = title,
                        Content = content,
                        PrimaryButtonText = primaryButtonText,
                        CloseButtonText = closeButtonText
                    };

                    // WinUI needs a XamlRoot on a ContentDialog before it can be shown, so it is
                    // taken from the main window content when that is a FrameworkElement.
                    if (App.MainWindow?.Content is FrameworkElement root)
                    {
                        dialog.XamlRoot = root.XamlRoot;
                    }

                    var result = await dialog.ShowAsync();
                    completionSource.SetResult(result);
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            }))
        {
            // If queueing fails, the task still completes, with None, so the caller does not hang.
            completionSource.SetResult(ContentDialogResult.None);
        }

        return completionSource.Task;
    }

    /// <summary>
    /// Finds the line "runtime=&lt;n&gt;ms" that follows a label in the benchmark text. Both
    /// whitespace and line breaks may sit between them, and matching ignores case. For example,
    /// label "GPU only pass:" with text "GPU only pass:\r\n  runtime=412ms" gives 412. Blank input,
    /// no match, or a number too large for a long gives false.
    /// </summary>
    private static bool TryGetBenchmarkRuntimeMilliseconds(string benchmarkOutput, string modeLabel, out long runtimeMilliseconds)
    {
        runtimeMilliseconds = 0;

        if (string.IsNullOrWhiteSpace(benchmarkOutput) || string.IsNullOrWhiteSpace(modeLabel))
        {
            return false;
        }

        // The label is escaped so characters in it are matched literally; at least one line break
        // must follow the label.
        var pattern = System.Text.RegularExpressions.Regex.Escape(modeLabel) + "\\s*[\\r\\n]+\\s*runtime=(\\d+)ms";
        var match = System.Text.RegularExpressions.Regex.Match(benchmarkOutput, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        return long.TryParse(match.Groups[1].Value, out runtimeMilliseconds);
    }

    public string OnnxBenchmarkReport
    {
        get => _onnxBenchmarkReport;
        set => SetProperty(ref _onnxBenchmarkReport, value);
    }

    /// <summary>
    /// The MVVM toolkit source generator supplies the body of these partial properties, including
    /// change notification.
    /// </summary>
    [ObservableProperty]
    public partial string? InferenceProviderDisplay { get; set; }

    [ObservableProperty]
    public partial bool IsGpuActiveForInference { get; set; }

    public bool IsOnnxBenchmarkRunning
    {
        get => _isOnnxBenchmarkRunning;
        set => SetProperty(ref _isOnnxBenchmarkRunning, value);
    }

    /// <summary>
    /// Changing this mode raises the change handler, which decides whether a benchmark check is
    /// needed.
    /// </summary>
    public SyreTo.Core.Models.OnnxProcessingMode SelectedOnnxProcessingMode
    {
        get => _selectedOnnxProcessingMode;
        set => SetProperty(ref _selectedOnnxProcessingMode, value);
    }

    public SyreTo.Winui3.Models.OnnxProcessingModeOption? SelectedOnnxProcessingModeOption
    {
        get => _selectedOnnxProcessingModeOption;
        set
        {
            // Choosing an option in the list pushes its mode into SelectedOnnxProcessingMode, and
            // that change starts validation through the change handler.
            if (SetProperty(ref _selectedOnnxProcessingModeOption, value) &&
                value is not null &&
                SelectedOnnxProcessingMode != value.Mode)
            {
                SelectedOnnxProcessingMode = value.Mode;
            }
        }
    }

    public bool IsOnnxProcessingModeSelectionEnabled
    {
        get => _isOnnxProcessingModeSelectionEnabled;
        set => SetProperty(ref _isOnnxProcessingModeSelectionEnabled, value);
    }

    public bool IsOnnxGpuDeviceSelectionEnabled
    {
        get => _isOnnxGpuDeviceSelectionEnabled;
        set => SetProperty(ref _isOnnxGpuDeviceSelectionEnabled, value);
    }

    public SyreTo.Winui3.Models.OnnxGpuDeviceOption? SelectedOnnxGpuDeviceOption
    {
        get => _selectedOnnxGpuDeviceOption;
        set
        {
            // A new device id is written to _settings and marked dirty but not saved at once. A
            // null value leaves the stored id unchanged.
            if (SetProperty(ref _selectedOnnxGpuDeviceOption, value) &&
                value is not null &&
                _settings.OnnxGpuDeviceId != value.DeviceId)
            {
                _settings.OnnxGpuDeviceId = value.DeviceId;
                MarkDirty();
            }
        }
    }

    public string OnnxDetectedGpuName
    {
        get => _onnxDetectedGpuName;
        set => SetProperty(ref _onnxDetectedGpuName, value);
    }

    public string OnnxProcessingModeSupportMessage
    {
        get => _onnxProcessingModeSupportMessage;
        set => SetProperty(ref _onnxProcessingModeSupportMessage, value);
    }

    public bool ContinueRunningAfterClose
    {
        get => _continueRunningAfterClose;
        set => SetProperty(ref _continueRunningAfterClose, value);
    }

    /// <summary>
    /// Must stay within 0 to 2; the change handler replaces any other value with the default.
    /// </summary>
    public int BackgroundProcessingPriorityIndex
    {
        get => _backgroundProcessingPriorityIndex;
        set => SetProperty(ref _backgroundProcessingPriorityIndex, value);
    }

        /// <summary>
        /// Loads theme and media folders, shows or hides the wizard, and in setup mode fills
        /// defaults and runs both validations. The whole body runs with _isInitializing set, so the
        /// change handler ignores these assignments, and the flag is cleared in finally even when
        /// loading throws. Exceptions are not caught here and reach the caller.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                _isInitializing = true;
                var startTime = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogDebug($"SettingsViewModel.InitializeAsync() START - App.IsSetupMode: {App.IsSetupMode}", nameof(InitializeAsync));

                // Load theme from settings service (SystemConfigEntity)
                var settingsTheme = _themeSelectorService.Theme;
                _logger.LogDebug($"SettingsViewModel.InitializeAsync() - Theme from service: {settingsTheme}, Current ElementTheme property: {ElementTheme}", nameof(InitializeAsync));
                // Set and raised explicitly because the change handler is muted here; in the
                // constructor the same value was set before the handler existed.
                ElementTheme = settingsTheme;
                OnPropertyChanged(nameof(ElementTheme));
                _logger.LogDebug($"SettingsViewModel.InitializeAsync() - ElementTheme property updated to: {ElementTheme}", nameof(InitializeAsync));

            // Set wizard visibility first
            ShowWizardTab = App.IsSetupMode;
            _logger.LogDebug($"SettingsViewModel.InitializeAsync() - ShowWizardTab set to: {ShowWizardTab} [{startTime.ElapsedMilliseconds}ms]", nameof(InitializeAsync));
            
            // Skip LocalSettings persisted settings loading because settings.json is the source of truth.
            // The SettingsViewModel already initializes properties from _settings in the constructor.
            if (!ShowWizardTab)
            {
                _logger.LogDebug("SettingsViewModel.InitializeAsync() - Skipping LocalSettings persisted settings; settings.json is the source of truth.", nameof(InitializeAsync));
            }
            
            // Throws InvalidOperationException when the manager or its database service is
            // missing; that propagates out of this method after the flag is reset.
            await LoadRootDirectoriesFromDatabaseAsync();
            _logger.LogDebug($"SettingsViewModel.InitializeAsync() - Root directories loaded from database: {RootDirectories.Count} [{startTime.ElapsedMilliseconds}ms]", nameof(InitializeAsync));
            
            // Set the selected tab based on first-run mode
            SelectedTabIndex = ShowWizardTab ? 0 : 1;
            _logger.LogDebug($"SettingsViewModel.InitializeAsync() - SelectedTabIndex set to: {SelectedTabIndex} [{startTime.ElapsedMilliseconds}ms]", nameof(InitializeAsync));

            // Set title bar to simplified mode for first-run
            if (ShowWizardTab)
            {
                // The title bar and tab are set here directly because the ShowWizardTab case of
                // the change handler does not run during initialization.
                _titleBarService.SetSetupMode(true);

                // Initialize wizard with defaults
                InitializeWizardDefaults();
                _logger.LogDebug($"SettingsViewModel.InitializeAsync() - Wizard defaults initialized [{startTime.ElapsedMilliseconds}ms]", nameof(InitializeAsync));

                // Validate initial settings
                await ValidateGalleryRootAsync();
                _logger.LogDebug($"SettingsViewModel.InitializeAsync() - Gallery root validated [{startTime.ElapsedMilliseconds}ms]", nameof(InitializeAsync));

                await ValidateFaceModelsPathAsync();
                _logger.LogDebug($"SettingsViewModel.InitializeAsync() - Face models validated [{startTime.ElapsedMilliseconds}ms]", nameof(InitializeAsync));
            }
            else
            {
                // Not in first-run mode, ensure normal title bar
                _titleBarService.SetSetupMode(false);
            }
            
            startTime.Stop();
            _logger.LogInformation($"SettingsViewModel.InitializeAsync() COMPLETE in {startTime.ElapsedMilliseconds}ms - Final ElementTheme: {ElementTheme}", nameof(InitializeAsync));
            } finally {
                // Unset guard flag so that subsequent user-initiated changes can persist
                _isInitializing = false;
            }
        }

    /// <summary>
    /// Replaces the in-memory folder list with the database list. The database is the source for
    /// this list; _settings does not hold it.
    /// </summary>
    private async Task LoadRootDirectoriesFromDatabaseAsync()
    {
        // Defensive validation: catch null dependencies immediately with actionable diagnostics
        if (_liveGalleryManager is null)
        {
            throw new InvalidOperationException(
                "LiveGalleryManager is null - SettingsViewModel cannot load media folders. " +
                "This indicates a dependency injection or initialization order issue.");
        }

        if (_liveGalleryManager.DatabaseService is null)
        {
            throw new InvalidOperationException(
                "LiveGalleryManager.DatabaseService is null - SettingsViewModel cannot load media folders. " +
                "Ensure LiveGalleryManager is fully initialized before SettingsViewModel.InitializeAsync() is called.");
        }

        // Both null checks above run before this call, so a missing dependency gives a descriptive
        // exception instead of a NullReferenceException.
        var dbDirectories = await _liveGalleryManager.DatabaseService.GetMediaSourceDirectoryPathsAsync(CancellationToken.None);

        _logger.LogInformation($"[SettingsViewModel] Loaded {dbDirectories.Count} source folder(s) from database.", nameof(LoadRootDirectoriesFromDatabaseAsync));

        // Clear and then Add raise one collection change per item, so bound lists redraw as items
        // arrive; the extra property notification covers bindings to the property itself.
        RootDirectories.Clear();
        foreach (var directory in dbDirectories)
        {
            RootDirectories.Add(directory);
        }

        OnPropertyChanged(nameof(RootDirectories));
    }

    /// <summary>
    /// Public entry point for other code to reload the folder list after the database changed.
    /// </summary>
    public async Task RefreshRootDirectoriesAsync()
    {
        _logger.LogDebug("RefreshRootDirectoriesAsync - START", nameof(RefreshRootDirectoriesAsync));
        await LoadRootDirectoriesFromDatabaseAsync();
        _logger.LogDebug("RefreshRootDirectoriesAsync - COMPLETE", nameof(RefreshRootDirectoriesAsync));
    }

    /// <summary>
    /// Brings the database in line with RootDirectories by adding missing paths and removing extra
    /// ones. Errors are logged and not rethrown, so Save now finishes even if the database call
    /// fails.
    /// </summary>
    private async Task SaveRootDirectoriesToDatabaseAsync()
    {
        try
        {
            var existingDirectories = await _liveGalleryManager.DatabaseService.GetMediaSourceDirectoryPathsAsync(CancellationToken.None);

            // Guard against wiping the database when this method is called before LoadRootDirectoriesFromDatabaseAsync
            // has populated RootDirectories (e.g. first-run wizard completing before the settings page is initialized).
            // If the in-memory collection is empty but the database already has directories, skip to avoid data loss.
            if (RootDirectories.Count == 0 && existingDirectories.Count > 0)
            {
                _logger.LogWarning($"[SettingsViewModel] SaveRootDirectoriesToDatabaseAsync skipped: RootDirectories is empty but DB has entries — likely called before load completed.", nameof(SaveRootDirectoriesToDatabaseAsync));
                return;
            }

            // Both differences ignore case. For example, a list {C:\A, D:\B} against a database
            // {c:\a, E:\X} adds D:\B and removes E:\X, and C:\A is left alone.
            var toAdd = RootDirectories.Except(existingDirectories, StringComparer.OrdinalIgnoreCase).ToList();
            var toRemove = existingDirectories.Except(RootDirectories, StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var item in toAdd)
            {
                await _liveGalleryManager.DatabaseService.AddMediaSourceDirectoryAsync(item, CancellationToken.None);
                _logger.LogDebug($"Added directory to database: {item}", nameof(SaveRootDirectoriesToDatabaseAsync));
            }

            foreach (var item in toRemove)
            {
                await _liveGalleryManager.DatabaseService.RemoveMediaSourceDirectoryAsync(item, CancellationToken.None);
                _logger.LogDebug($"Removed directory from database: {item}", nameof(SaveRootDirectoriesToDatabaseAsync));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save root directories to database", nameof(SaveRootDirectoriesToDatabaseAsync));
        }
    }

    /// <summary>
    /// Fills empty wizard fields with defaults. It runs during InitializeAsync, where the change
    /// handler is muted and MarkDirty does nothing, so each default is also copied into _settings
    /// by hand and _dirty is set directly.
    /// </summary>
    private void InitializeWizardDefaults()
    {
        // Set default gallery root if empty. WinUI FolderPicker allows access to
        // Known Folders like Pictures, so do not require File.Exists checks here.
        if (string.IsNullOrWhiteSpace(Directory_LiveGalleryRoot))
        {
            // The default root is a LiveGallery folder under the user's Pictures folder; it is
            // only a path here, and ValidateGalleryRootAsync creates it if needed.
            var myPictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            Directory_LiveGalleryRoot = Path.Combine(myPictures, "LiveGallery");
            _settings.Directory_LiveGalleryRoot = Directory_LiveGalleryRoot;
            _dirty = true;
        }

        // Set default media folders if none are configured
        if (RootDirectories.Count == 0)
        {
            // Add common default source folders if they exist
            var defaultFolders = new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Pictures"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive", "Photos"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox", "Photos")
            };

            // Folders are tried in order, and a folder is kept only if it exists and contains at
            // least one .jpg file at its top level. The loop stops after three folders are in the
            // list.
            foreach (var folder in defaultFolders)
            {
                try
                {
                    // Each check is wrapped in try/catch because listing files can throw for
                    // folders without access.
                    if (Directory.Exists(folder) && Directory.GetFiles(folder, "*.jpg").Length > 0)
                    {
                        RootDirectories.Add(folder);
                        if (RootDirectories.Count >= 3) break; // Don't add too many defaults
                    }
                }
                catch
                {
                    // Ignore inaccessible directories
                }
            }
        }

        // Set default search pattern
        if (string.IsNullOrWhiteSpace(SearchPattern))
        {
            // A default of all files; the pattern is stored in _settings for the scan to use.
            SearchPattern = "*.*";
            _settings.SearchPattern = SearchPattern;
            _dirty = true;
        }

        // Set default face models path
        if (string.IsNullOrWhiteSpace(FaceModelsPath))
        {
            // The default models path sits under the machine-wide application data folder.
            FaceModelsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LiveGallery", "Models");
            _settings.FaceModelsPath = FaceModelsPath;
            _dirty = true;
        }
    }

    /// <summary>
    /// Updates the Back button, Next label and Next enabled state for the current step. Step 0 has
    /// no Back button and step 4 shows the complete label. Steps 1 and 3 require their validation;
    /// every other step can always go on.
    /// </summary>
    private void UpdateWizardNavigation()
    {
        ShowWizardBackButton = WizardStep > 0;
        
        const int ReviewStep = 4;

        WizardNextButtonText = WizardStep == ReviewStep ? "Complete Setup" : "Next";
        
        // Enable Next button based on validation determining valid states
        switch (WizardStep)
        {
            case 1: // Gallery root
                CanGoNext = IsGalleryRootValid;
                break;
            case 3: // Face models
                // Step 3 can go on when the models folder exists or when no path is set at all,
                // which means face recognition is simply off.
                CanGoNext = IsFaceModelsPathValid || string.IsNullOrEmpty(FaceModelsPath);
                break;
            default:
                CanGoNext = true;
                break;
        }
    }

    /// <summary>
    /// Checks the gallery root by resolving it, creating it when missing, and writing and deleting
    /// a test file in it. It has no await, so it runs to the end on the calling thread. The finally
    /// block refreshes the wizard buttons on every path, including the early return from the
    /// creation failure.
    /// </summary>
    private async Task ValidateGalleryRootAsync()
    {
        if (string.IsNullOrWhiteSpace(Directory_LiveGalleryRoot))
        {
            IsGalleryRootValid = false;
            GalleryRootValidationMessage = "Gallery root directory is required";
            UpdateWizardNavigation();
            return;
        }

        IsValidatingGalleryRoot = true;
        
        try
        {
            // GetFullPath can throw for malformed paths; that is caught by the outer handler and
            // shown as an error message.
            var fullPath = Path.GetFullPath(Directory_LiveGalleryRoot);
            
            // Check if directory exists or can be created
            if (!Directory.Exists(fullPath))
            {
                try
                {
                    // Validation creates the folder as a side effect, so a valid result also means
                    // the folder now exists.
                    Directory.CreateDirectory(fullPath);
                }
                catch (Exception ex)
                {
                    IsGalleryRootValid = false;
                    GalleryRootValidationMessage = $"Error creating directory: {ex.Message}";
                    return;
                }
            }
            
            // Test write access
            var testFile = Path.Combine(fullPath, "test_write.tmp");
            // A file named test_write.tmp is written and deleted to prove write access; a failure
            // to delete also reports no write access.
            try
            {
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                IsGalleryRootValid = true;
                GalleryRootValidationMessage = "Valid directory with write access";
            }
            catch (Exception ex)
            {
                IsGalleryRootValid = false;
                GalleryRootValidationMessage = $"Error: No write access - {ex.Message}";
            }
        }
        catch (Exception ex)
        {
            IsGalleryRootValid = false;
            GalleryRootValidationMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsValidatingGalleryRoot = false;
            UpdateWizardNavigation();
        }
    }

    /// <summary>
    /// Validates only that the folder exists, not that model files are inside it. A blank path is
    /// reported as valid because it turns face recognition off; a missing folder is reported
    /// invalid with the same meaning in its message.
    /// </summary>
    private async Task ValidateFaceModelsPathAsync()
    {
        if (string.IsNullOrWhiteSpace(FaceModelsPath))
        {
            IsFaceModelsPathValid = true;
            FaceModelsValidationMessage = "Face recognition will be disabled";
            UpdateWizardNavigation();
            return;
        }

        IsValidatingFaceModels = true;
        
        try
        {
            // Check if models directory exists
            if (Directory.Exists(FaceModelsPath))
            {
                IsFaceModelsPathValid = true;
                FaceModelsValidationMessage = "Models directory found";
            }
            else
            {
                IsFaceModelsPathValid = false;
                FaceModelsValidationMessage = "Models directory not found - face recognition will be disabled";
            }
        }
        catch (Exception ex)
        {
            IsFaceModelsPathValid = false;
            FaceModelsValidationMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsValidatingFaceModels = false;
            UpdateWizardNavigation();
        }
    }

    /// <summary>
    /// Steps advance one at a time; at the review step the same button finishes setup. Each step
    /// change raises the WizardStep case of the handler, which refreshes the buttons.
    /// </summary>
    private async Task NextWizardStepAsync()
    {
        const int ReviewStep = 4;

        if (WizardStep == ReviewStep)
        {
            await CompleteSetupAsync();
        }
        else
        {
            WizardStep++;
        }
    }

    /// <summary>
    /// Does nothing at step 0, so the step never goes below zero.
    /// </summary>
    private void PreviousWizardStep()
    {
        if (WizardStep > 0)
        {
            WizardStep--;
        }
    }

    /// <summary>
    /// Finishes the first-run wizard: saves settings, records the first-run key, calls
    /// App.FinaliseSetup, then hides the wizard and switches to the settings tab. Errors are
    /// logged, and in that case the wizard stays visible.
    /// </summary>
    private async Task CompleteSetupAsync()
    {
        try
        {
            _logger.LogInformation("CompleteSetupAsync started", nameof(CompleteSetupAsync));
            
            // Set flag to prevent re-triggering wizard on next launch
            // Note: We do NOT save RootDirectories to database here - that happens during AppInitializationService.InitializeAsync
            // after the database is created. Saving here would fail because the database table doesn't exist yet.
            await PersistAsync();

            // PersistAsync writes only when App.IsSetupMode is false and clears _dirty either way,
            // so whether the calls around this line reach disk depends on that flag at the moment
            // each one runs.
            await _localSettingsService.SaveSettingAsync(FirstRunKey, true);

            await PersistAsync();

            // ShowWizardTab is changed only after this returns, so the page stays in wizard mode
            // if finalising throws.
            await App.FinaliseSetup();

            // Switch to Settings tab
            ShowWizardTab = false;
            SelectedTabIndex = 1;
            
            // Update title bar to full mode
            _titleBarService.SetSetupMode(false);
            
            _logger.LogInformation($"CompleteSetupAsync finished - {nameof(ShowWizardTab)}: {ShowWizardTab}, {nameof(SelectedTabIndex)}: {SelectedTabIndex}", nameof(CompleteSetupAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error completing setup", nameof(CompleteSetupAsync));
        }
    }

    // Wizard step visibility properties
    public Visibility IsWizardStepVisible(int step) => WizardStep == step ? Visibility.Visible : Visibility.Collapsed;

    // Step opacity for visual indicators
    public double GetStepOpacity(int stepIndex) => WizardStep >= stepIndex ? 1.0 : 0.3;

    // Summary text for review step
    public string GetRootDirectoriesText() => RootDirectories.Count == 0 ? "None selected" : 
        RootDirectories.Count == 1 ? RootDirectories[0] : $"{RootDirectories.Count} directories selected";

    public string GetYesNoText(bool value) => value ? "Enabled" : "Disabled";

    public string GetFaceRecognitionText() => string.IsNullOrWhiteSpace(FaceModelsPath) ? "Disabled" : "Enabled";
    
    /// <summary>
    /// Desktop WinUI pickers must be given the owner window handle before they are shown, which the
    /// two interop calls do. A cancelled picker returns null and leaves the root unchanged; a
    /// chosen path goes through the change handler and gets validated.
    /// </summary>
    private async Task BrowseGalleryRootAsync()
    {
        try
        {
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary
            };
            folderPicker.FileTypeFilter.Add("*");
            
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);
            
            var folder = await folderPicker.PickSingleFolderAsync();
            
            if (folder != null)
            {
                Directory_LiveGalleryRoot = folder.Path;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error browsing for gallery root directory", nameof(BrowseGalleryRootAsync));
        }
    }

    /// <summary>
    /// Same picker pattern as the gallery root, starting at the computer folder; a chosen path is
    /// validated by the FaceModelsPath case of the handler.
    /// </summary>
    private async Task BrowseFaceModelsAsync()
    {
        try
        {
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder
            };
            folderPicker.FileTypeFilter.Add("*");

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);

            var folder = await folderPicker.PickSingleFolderAsync();

            if (folder != null)
            {
                FaceModelsPath = folder.Path;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error browsing for face models directory", nameof(BrowseFaceModelsAsync));
        }
    }

    /// <summary>
    /// Rebuilds the processing mode and GPU device lists from the hardware status and chooses valid
    /// selections. A probe runs only when there is no cached status and the detection model file
    /// exists, and its result is cached in _settings. CPU is always offered; GPU mode and devices
    /// are offered only when DirectML is available and its probe succeeded.
    /// </summary>
    public void RefreshInferenceHardwareStatus()
    {
        var status = _settings.InferenceHardwareStatus;
        if (status is null)
        {
            var detectionModelPath = Path.Combine(_settings.FaceModelsPath ?? string.Empty, DetectionModelFileName);
            // The probe asks for GPU mode with device 0 using the detection model only.
            if (!string.IsNullOrWhiteSpace(_settings.FaceModelsPath) && File.Exists(detectionModelPath))
            {
                // Probe for GPU support using the detection model.
                status = SyreTo.Core.Models.InferenceHardwareProbe.Probe(
                    SyreTo.Core.Models.OnnxProcessingMode.Gpu,
                    detectionModelPath,
                    0);
                _settings.InferenceHardwareStatus = status;
            }
        }

        // Both lists are cleared and rebuilt on every call, so the selections below are chosen
        // again from the new items.
        OnnxProcessingModeOptions.Clear();
        OnnxGpuDeviceOptions.Clear();

        // Always include CPU mode.
        OnnxProcessingModeOptions.Add(new SyreTo.Winui3.Models.OnnxProcessingModeOption(
            SyreTo.Core.Models.OnnxProcessingMode.Cpu,
            "CPU"));

        if (status is null)
        {
            // Probe hasn't run yet; CPU mode is used until GPU support can be verified.
            InferenceProviderDisplay = "Not yet determined — starts on first scan";
            IsGpuActiveForInference = false;
            OnnxDetectedGpuName = "GPU not yet detected";
            OnnxProcessingModeSupportMessage =
                "GPU support cannot be verified until ONNX models are available.";
            IsOnnxProcessingModeSelectionEnabled = false;
            IsOnnxGpuDeviceSelectionEnabled = false;
            // With no status the selection is forced to CPU and the device selection is cleared;
            // the device setter ignores null, so the stored device id is kept.
            SelectedOnnxProcessingMode = SyreTo.Core.Models.OnnxProcessingMode.Cpu;
            SelectedOnnxGpuDeviceOption = null;
        }
        else
        {
            InferenceProviderDisplay = status.DisplaySummary;
            // DmlExecutionProvider is the ONNX Runtime provider name for DirectML, so this is true
            // only when inference is running on the GPU.
            IsGpuActiveForInference = status.ActiveProvider == "DmlExecutionProvider";

            // Both the provider being present and the probe succeeding are required; a provider
            // that failed its probe still counts as no GPU.
            var hasSuccessfulDirectMlProbe = status.DirectMlProviderAvailable && status.DirectMlProbeSucceeded;

            if (status.GpuDeviceNames is not null && status.GpuDeviceNames.Count > 0)
            {
                OnnxDetectedGpuName = string.Join(", ", status.GpuDeviceNames);
            }
            else
            {
                OnnxDetectedGpuName = "No compatible GPU detected";
            }

            if (hasSuccessfulDirectMlProbe)
            {
                // DirectML is available, so GPU mode is offered.
                OnnxProcessingModeOptions.Add(new SyreTo.Winui3.Models.OnnxProcessingModeOption(
                    SyreTo.Core.Models.OnnxProcessingMode.Gpu,
                    "GPU"));
                IsOnnxProcessingModeSelectionEnabled = true;
                OnnxProcessingModeSupportMessage =
                    "Compatible GPU detected. You can select CPU or GPU mode.";

                // Populate detected GPU devices for the device picker.
                foreach (var gpu in status.GpuDevices)
                {
                    // Each device is labelled with its id and name, for example "GPU 1: " followed
                    // by the device name, so devices with the same name can be told apart.
                    var displayLabel = $"GPU {gpu.DeviceId}: {gpu.Name}";
                    OnnxGpuDeviceOptions.Add(new SyreTo.Winui3.Models.OnnxGpuDeviceOption(gpu.DeviceId, displayLabel));
                }
            }
            else
            {
                IsOnnxProcessingModeSelectionEnabled = false;
                OnnxProcessingModeSupportMessage =
                    "ONNX DirectML test did not find a compatible GPU. CPU mode is enforced.";

                // The device list was already empty at this point; without DirectML the mode is
                // forced back to CPU.
                SelectedOnnxProcessingMode = SyreTo.Core.Models.OnnxProcessingMode.Cpu;
                OnnxGpuDeviceOptions.Clear();
            }

            // Guards against a selected mode that is not among the options, such as GPU left
            // selected after GPU became unavailable.
            if (!OnnxProcessingModeOptions.Any(option => option.Mode == SelectedOnnxProcessingMode))
            {
                SelectedOnnxProcessingMode = SyreTo.Core.Models.OnnxProcessingMode.Cpu;
            }
        }

        // Falls back to the first option, which is always CPU, when the selected mode has no
        // matching option.
        var selectedModeOption = OnnxProcessingModeOptions.FirstOrDefault(option => option.Mode == SelectedOnnxProcessingMode);
        if (selectedModeOption is null)
        {
            selectedModeOption = OnnxProcessingModeOptions.FirstOrDefault();
        }

        SelectedOnnxProcessingModeOption = selectedModeOption;

        // When CPU is selected, the CPU option is selected again explicitly so the list shows it.
        if (SelectedOnnxProcessingMode == SyreTo.Core.Models.OnnxProcessingMode.Cpu &&
            OnnxProcessingModeOptions.Count > 0)
        {
            SelectedOnnxProcessingMode = SyreTo.Core.Models.OnnxProcessingMode.Cpu;
            SelectedOnnxProcessingModeOption =
                OnnxProcessingModeOptions.FirstOrDefault(option => option.Mode == SyreTo.Core.Models.OnnxProcessingMode.Cpu) ??
                OnnxProcessingModeOptions.FirstOrDefault();
        }

        // Keeps the stored device when it is still detected; otherwise picks the first detected
        // device and writes its id into _settings.
        var selectedGpuDeviceOption = OnnxGpuDeviceOptions.FirstOrDefault(option => option.DeviceId == _settings.OnnxGpuDeviceId);
        if (selectedGpuDeviceOption is null)
        {
            selectedGpuDeviceOption = OnnxGpuDeviceOptions.FirstOrDefault();
            if (selectedGpuDeviceOption is not null)
            {
                _settings.OnnxGpuDeviceId = selectedGpuDeviceOption.DeviceId;
            }
        }

        SelectedOnnxGpuDeviceOption = selectedGpuDeviceOption;
        UpdateOnnxGpuSelectionEnabledState();
    }

    /// <summary>
    /// The device picker is enabled only when mode selection is enabled, GPU mode is selected, and
    /// at least one device is listed.
    /// </summary>
    private void UpdateOnnxGpuSelectionEnabledState()
    {
        var isGpuModeSelected = SelectedOnnxProcessingMode == SyreTo.Core.Models.OnnxProcessingMode.Gpu;
        var hasGpuDevices = OnnxGpuDeviceOptions.Count > 0;
        IsOnnxGpuDeviceSelectionEnabled = IsOnnxProcessingModeSelectionEnabled && isGpuModeSelected && hasGpuDevices;
    }

    /// <summary>
    /// Sends the new priority to the worker process over IPC. When the client is not connected,
    /// nothing is sent and the caller still saves the setting. Failures are logged, not rethrown.
    /// </summary>
    private async Task ApplyBackgroundProcessingPriorityAsync(SyreTo.Core.Models.ProcessingPriority priority)
    {
        try
        {
            var ipcClient = App.GetService<IpcClient>();
            if (!ipcClient.IsConnected)
            {
                return;
            }

            // The payload is the enum name, for example the result of priority.ToString(), and not
            // its number.
            var command = new CommandDto
            {
                Type = CommandType.SetProcessingPriority,
                Payload = priority.ToString()
            };
            await ipcClient.SendCommandAsync(command, default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply background processing priority to worker.", nameof(ApplyBackgroundProcessingPriorityAsync));
        }
    }

    /// <summary>
    /// Saves the settings first and then syncs the folder list with the database; only this path
    /// writes the whole folder list back.
    /// </summary>
    private async Task SaveNowAsync()
    {
        await PersistAsync();
        await SaveRootDirectoriesToDatabaseAsync();
    }

    /// <summary>
    /// Runs InitializeAsync, which reloads theme, wizard state and folders, then loads the folders
    /// once more and raises change for the three paths derived from the root.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Re-initialize from disk - will reload defaults and persisted values
        await InitializeAsync();
        await LoadRootDirectoriesFromDatabaseAsync();
        
        // Update path-related properties
        OnPropertyChanged(nameof(ThumbnailDirectory));
        OnPropertyChanged(nameof(CroppedFacesDirectory));
        OnPropertyChanged(nameof(DataDirectory));
    }

    /// <summary>
    /// Adds a trimmed, not yet listed folder. When the folder exists it is added to the database
    /// and then to the list; when it does not, the user is asked whether to create it first. Blank
    /// or duplicate input, compared case-insensitively, returns without action.
    /// </summary>
    private async Task AddRootDirectoryAsync()
    {
        if (string.IsNullOrWhiteSpace(NewRootDirectory))
        {
            return;
        }

        var candidate = NewRootDirectory.Trim();
        if (RootDirectories.Any(r => string.Equals(r, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        try
        {
            // Validate the directory exists, offer to create if not
            if (!System.IO.Directory.Exists(candidate))
            {
                var tcs = new TaskCompletionSource<ContentDialogResult>();
                // The dialog result comes back through the completion source. If queueing fails the
                // result is None, and if ShowAsync throws the exception is passed to this await.
                if (!App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        var dlg = new ContentDialog
                        {
                            Title = "Directory not found",
                            Content = $"The directory '{candidate}' does not exist. Would you like to create it?",
                            PrimaryButtonText = "Create",
                            CloseButtonText = "Cancel"
                        };
                        var res = await dlg.ShowAsync();
                        tcs.TrySetResult(res);
                    }
                    catch (Exception dialogEx)
                    {
                        tcs.TrySetException(dialogEx);
                    }
                }))
                {
                    tcs.TrySetResult(ContentDialogResult.None);
                }

                // The await rethrows an exception from the dialog, which the outer catch logs.
                var result = await tcs.Task;
                if (result == ContentDialogResult.Primary)
                {
                    try
                    {
                        // The folder is created first, then added to the database, and only then
                        // to the list, so a failure at any step leaves the list unchanged and
                        // shows an error dialog.
                        System.IO.Directory.CreateDirectory(candidate);
                        // Persist to database immediately
                        await _liveGalleryManager.DatabaseService.AddMediaSourceDirectoryAsync(candidate, CancellationToken.None);
                        RootDirectories.Add(candidate);
                        NewRootDirectory = string.Empty;
                        OnPropertyChanged(nameof(CanAddRootDirectory));
                        AddRootDirectoryCommand.NotifyCanExecuteChanged();
                        MarkDirty();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to create directory", nameof(AddRootDirectoryAsync));
                        // Show error to the user on the UI thread
                        try
                        {
                            App.MainWindow.DispatcherQueue.TryEnqueue(async () =>
                            {
                                var failDlg = new ContentDialog
                                {
                                    Title = "Error",
                                    Content = $"Failed to create directory: {ex.Message}",
                                    CloseButtonText = "OK"
                                };
                                await failDlg.ShowAsync();
                            });
                        }
                        catch { }
                    }
                }
                return;
            }

            // Directory exists — add to database immediately
            await _liveGalleryManager.DatabaseService.AddMediaSourceDirectoryAsync(candidate, CancellationToken.None);
            // The list changes only after the database call succeeds; clearing the input then
            // disables the add command again.
            RootDirectories.Add(candidate);
            NewRootDirectory = string.Empty;
            OnPropertyChanged(nameof(CanAddRootDirectory));
            AddRootDirectoryCommand.NotifyCanExecuteChanged();
            MarkDirty();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AddRootDirectoryAsync failed", nameof(AddRootDirectoryAsync));
        }
    }

    /// <summary>
    /// async void, so an exception from the database call is caught and logged here. The list
    /// is changed only after the database removal succeeds.
    /// </summary>
    private async void RemoveSelectedRootDirectory()
    {
        // Only a selection that is still in the list is removed. Clearing the selection afterwards
        // raises the SelectedRootDirectory case, which disables the remove command.
        if (string.IsNullOrEmpty(SelectedRootDirectory) || !RootDirectories.Contains(SelectedRootDirectory))
            return;

        var dirToRemove = SelectedRootDirectory;

        try
        {
            // Remove from database immediately
            await _liveGalleryManager.DatabaseService.RemoveMediaSourceDirectoryAsync(dirToRemove, CancellationToken.None);
            RootDirectories.Remove(dirToRemove);
            SelectedRootDirectory = string.Empty;
            MarkDirty();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove root directory", nameof(RemoveSelectedRootDirectory));
        }
    }

    /// <summary>
    /// Ignored during initialization, so loading values never counts as an unsaved change.
    /// </summary>
    private void MarkDirty()
    {
        if (_isInitializing)
            return;

        _dirty = true;
    }

    /// <summary>
    /// Writes the whole _settings object through LiveGallerySettingsService when there are unsaved
    /// changes. In setup mode nothing is written, but the dirty flag is still cleared.
    /// </summary>
    private async Task PersistAsync()
    {
        if (!_dirty)
            return;

        // Settings are not written while the app is in setup mode.
        if (!App.IsSetupMode)
        {
            var settingsService = App.GetService<LiveGallerySettingsService>();
            await settingsService.SaveSettingsAsync(_settings);
        }
        _dirty = false;
    }

    /// <summary>
    /// Builds the title line "AppDisplayName - major.minor.build.revision". A packaged app reads
    /// the version from its package, otherwise from the running assembly.
    /// </summary>
    private static string GetVersionDescription()
    {
        Version version;

        // The package API is used only when running as MSIX, since Package.Current is not
        // available to unpackaged apps.
        if (RuntimeHelper.IsMSIX)
        {
            var packageVersion = Package.Current.Id.Version;
            version = new(packageVersion.Major, packageVersion.Minor, packageVersion.Build, packageVersion.Revision);
        }
        else
        {
            version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
        }

        return $"{"AppDisplayName".GetLocalized()} - {version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
    }

    /// <summary>
    /// Builds the text report and places it on the clipboard as plain text.
    /// </summary>
    private void CopyDiagnostics()
    {
        var diag = BuildDiagnosticsString();
        var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dp.SetText(diag);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
    }

    /// <summary>
    /// Creates the logs folder if needed and opens it through the shell. Errors such as a missing
    /// path are logged and not shown.
    /// </summary>
    private void OpenLogsFolder()
    {
        try
        {
            var logDir = _settings.Directory_Logs;
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            // UseShellExecute with a folder path opens it in the shell's default handler, normally
            // File Explorer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = logDir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening logs folder", nameof(OpenLogsFolder));
        }
    }

    /// <summary>
    /// One line per value joined with "\n"; the folder list is comma-separated, or "(none)" when
    /// empty.
    /// </summary>
    private string BuildDiagnosticsString()
    {
        var dirs = (RootDirectories != null && RootDirectories.Count > 0) ? string.Join(", ", RootDirectories) : "(none)";
        return $"SyreTo Diagnostics\nVersion: {VersionDescription}\nOS: {OsDescription}\nRuntime: {RuntimeDescription}\nArchitecture: {ProcessArchitecture}\nGallery Root: {Directory_LiveGalleryRoot}\nRoot Directories: {dirs}\nMulti-threaded: {IsMultiThreaded}\nDebug Logging: {EnableDebugLogging}\nUnit Test Mode: {UnitTestMode}\nSearch Pattern: {SearchPattern}";
    }

    /// <summary>
    /// Manual benchmark behind the settings button. It only writes a report and never changes the
    /// processing mode. The running flag is set and cleared on the UI thread, and messages for
    /// missing images, missing models or failure go into the report.
    /// </summary>
    private async Task RunOnnxBenchmarkAsync()
    {
        if (IsOnnxBenchmarkRunning)
        {
            return;
        }

        // The flag change reaches the change handler, which disables this command until the
        // finally block clears it.
        await RunOnUiThreadAsync(() =>
        {
            IsOnnxBenchmarkRunning = true;
        });

        try
        {
            // Uses the same image selection as GPU validation, so both runs measure the same up to
            // three images.
            var benchmarkImages = await SelectBenchmarkImagesAsync().ConfigureAwait(false);
            if (benchmarkImages.Count == 0)
            {
                await RunOnUiThreadAsync(() =>
                {
                    OnnxBenchmarkReport = "No suitable valid images were found in configured source directories. Add or process images first.";
                });
                return;
            }

            var detectionModelPath = Path.Combine(_settings.FaceModelsPath ?? string.Empty, DetectionModelFileName);
            var recognitionModelPath = Path.Combine(_settings.FaceModelsPath ?? string.Empty, "w600k_r50.onnx");

            if (!File.Exists(detectionModelPath) || !File.Exists(recognitionModelPath))
            {
                await RunOnUiThreadAsync(() =>
                {
                    OnnxBenchmarkReport = "ONNX benchmark cannot run because required models were not found. Check Face Models path in settings.";
                });
                return;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Runs off the UI thread with the GPU device from settings; the wall-clock time
            // measured around it is added to the report.
            var benchmarkOutput = await Task.Run(() =>
                SyreTo.Core.Services.MachineLearning.Infrastructure.OnnxBenchmarkRunner.Run(
                    benchmarkImages,
                    detectionModelPath,
                    recognitionModelPath,
                    _settings.OnnxGpuDeviceId,
                    _logger,
                    CancellationToken.None)).ConfigureAwait(false);

            stopwatch.Stop();

            await RunOnUiThreadAsync(() =>
            {
                OnnxBenchmarkReport = benchmarkOutput + Environment.NewLine + $"Wall-clock runtime: {stopwatch.Elapsed.TotalSeconds:F2}s";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ONNX benchmark failed.", nameof(RunOnnxBenchmarkAsync));
            await RunOnUiThreadAsync(() =>
            {
                OnnxBenchmarkReport = "ONNX benchmark failed: " + ex.Message;
            });
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                IsOnnxBenchmarkRunning = false;
            });
        }
    }

    /// <summary>
    /// Runs an action on the UI thread and returns a task that completes after it. The action runs
    /// inline when there is no window or when already on the UI thread. Otherwise it is queued, and
    /// an exception from it, or a failed enqueue, faults the task.
    /// </summary>
    private Task RunOnUiThreadAsync(Action action)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // Without a dispatcher, running on the current thread is the only option.
        var dispatcherQueue = App.MainWindow?.DispatcherQueue;
        if (dispatcherQueue is null)
        {
            action();
            return Task.CompletedTask;
        }

        // Running inline here avoids queueing work behind the caller on the same thread.
        if (dispatcherQueue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        // The completion source lets callers await work that finishes later on the dispatcher.
        var completionSource = new TaskCompletionSource<object?>();
        if (!dispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    action();
                    completionSource.SetResult(null);
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            }))
        {
            var enqueueException = new InvalidOperationException("Failed to enqueue work on the UI thread.");
            completionSource.SetException(enqueueException);
        }

        return completionSource.Task;
    }

    /// <summary>
    /// Picks up to three image paths for the benchmark from the database. Images with at least 800
    /// by 600 pixels and a size between 150 KiB and 20 MiB are preferred. When fewer than three
    /// such images exist, it returns the first three existing files instead, whatever their size.
    /// </summary>
    private async Task<List<string>> SelectBenchmarkImagesAsync()
    {
        // Only images marked valid and online are asked for, with size 400 and descending false
        // passed to the query.
        var candidates = await _liveGalleryManager.DatabaseService.GetImagesByPredicateAsync(
            i => i.IsValidImage == true && i.AvailabilityState == SyreTo.Core.Models.MediaAvailabilityState.Online,
            CancellationToken.None,
            size: 400,
            descending: false).ConfigureAwait(false);

        var primaryImages = new List<string>(capacity: 3);
        var fallbackImages = new List<string>(capacity: 3);

        foreach (var image in candidates)
        {
            // Database entries whose file is gone or whose path is blank are skipped, so every
            // returned path existed at the time of the check.
            if (string.IsNullOrWhiteSpace(image.FullPath) || !File.Exists(image.FullPath))
            {
                continue;
            }

            // Every existing file goes into the fallback list, whether or not it also meets the
            // preferred criteria.
            fallbackImages.Add(image.FullPath);

            // For example, a 1024 by 768 image of 2 MiB meets both tests, while a 640 by 480 image
            // or a 100 KiB file goes only into the fallback list.
            var meetsPrimaryCriteria = image.Width >= 800 && image.Height >= 600;
            var meetsFileSizeCriteria = image.FileSizeBytes >= 150L * 1024L && image.FileSizeBytes <= 20L * 1024L * 1024L;

            if (meetsPrimaryCriteria && meetsFileSizeCriteria)
            {
                primaryImages.Add(image.FullPath);
                if (primaryImages.Count >= 3)
                {
                    break;
                }
            }
        }

        // Three preferred images end the loop early and are returned as they are.
        if (primaryImages.Count >= 3)
        {
            return primaryImages.Take(3).ToList();
        }

        // With fewer than three preferred images, the fallback list is used, deduplicated ignoring
        // case and cut to three; preferred images found earlier keep their place in that list
        // order.
        var distinctFallback = fallbackImages
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();

        return distinctFallback;
    }
}
