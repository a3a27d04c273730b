/*
 * Holds the shell's navigation state (back button, selected menu item), a setup-mode flag, and
 * three formatted count chips fed by telemetry. The constructor subscribes to
 * NavigationService.Navigated, the telemetry StatsChanged event and App.SetupModeChanged. Database
 * stats changes are throttled to at most one chip refresh per three seconds, and bursts are merged
 * into one deferred refresh. Every refresh triggered by an event is queued onto the dispatcher, so
 * the chip properties change on the UI thread. NavigationViewService is assigned after
 * construction and must be set before navigation can select a menu item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Winui3.Contracts.Services;
using SyreTo.Core.Interfaces;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SyreTo.Core.Services.Telemetry;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace SyreTo.Winui3.ViewModels;

public partial class ShellViewModel : ObservableRecipient
{
    /// <summary>
    /// Recomputed from NavigationService.CanGoBack after every navigation.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBackEnabled { get; set; }

    [ObservableProperty]
    public partial object? Selected { get; set; }

    /// <summary>
    /// The true default is replaced in the constructor by the current App.IsSetupMode value.
    /// </summary>
    [ObservableProperty]
    public partial bool IsNotInSetupMode { get; set; } = true;

    /// <summary>
    /// This property has no backing field, so its change notification is raised by hand in
    /// OnSetupModeChanged and OnIsNotInSetupModeChanged.
    /// </summary>
    public bool IsInSetupMode => !IsNotInSetupMode;

    /// <summary>
    /// The private setters below raise PropertyChanged only when the text differs, so repeated
    /// stats with the same totals cause no rebinding.
    /// </summary>
    public string NavPhotosCount
    {
        get => _navPhotosCount;
        private set { if (_navPhotosCount != value) { _navPhotosCount = value; OnPropertyChanged(); } }
    }

    public string NavTagsCount
    {
        get => _navTagsCount;
        private set { if (_navTagsCount != value) { _navTagsCount = value; OnPropertyChanged(); } }
    }

    public string NavPeopleCount
    {
        get => _navPeopleCount;
        private set { if (_navPeopleCount != value) { _navPeopleCount = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Set to true by the first ApplyCountsFromTelemetry and never reset; it raises no
    /// PropertyChanged.
    /// </summary>
    public bool NavCountsInitialized { get; private set; }

    /// <summary>
    /// The chips show "0" until telemetry counts are applied.
    /// </summary>
    private string _navPhotosCount = "0";
    private string _navTagsCount = "0";
    private string _navPeopleCount = "0";

    public ShellViewModel(
        INavigationService navigationService,
        ITelemetryService telemetryService,
        IDispatcher dispatcher)
    {
        NavigationService = navigationService;
        NavigationService.Navigated += OnNavigated;

        _telemetryService = telemetryService;
        // The dispatcher is required because throttled updates are queued on it; telemetry is
        // optional, and without it the chips stay at "0".
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        if (_telemetryService != null)
        {
            _telemetryService.StatsChanged += OnTelemetryStatsChanged;
            // The first apply runs synchronously, so the chips hold real totals before any
            // StatsChanged event arrives.
            ApplyCountsFromTelemetry();
        }

        IsNotInSetupMode = !App.IsSetupMode;
        App.SetupModeChanged += OnSetupModeChanged;
    }

    private readonly ITelemetryService? _telemetryService;
    private readonly IDispatcher _dispatcher;

    // Minimum interval between count-chip updates driven by Database stats changes.
    private static readonly TimeSpan CountUpdateThrottle = TimeSpan.FromSeconds(3);
    // StatsChanged may be raised off the UI thread, so both fields are
    // accessed through Interlocked.
    private long _lastUpdateTicks;
    /// <summary>
    /// 0 means no deferred update is scheduled and 1 means one is pending; CompareExchange flips
    /// it.
    /// </summary>
    private int _pendingUpdate;

    private void OnTelemetryStatsChanged(object? sender, StatsChangedEventArgs e)
    {
        // Only the Database bucket maps to the chips; other categories are ignored.
        if (e.Category != StatsCategory.Database) return;

        // Example: the last update was at t=0 and an event arrives at t=1s, so sinceLast is 1s and
        // an update is deferred by 2s. Events at 1.5s and 2s see _pendingUpdate=1 and are dropped,
        // and the update at 3s reads the latest totals. _lastUpdateTicks starts at 0, so the first
        // event always passes.
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastUpdateTicks);
        TimeSpan sinceLast = TimeSpan.FromTicks(now - last);

        if (sinceLast >= CountUpdateThrottle)
        {
            // The timestamp is stored before enqueueing so that a concurrent event sees the window
            // as already closed.
            Interlocked.Exchange(ref _lastUpdateTicks, now);
            _dispatcher.TryEnqueue(ApplyCountsFromTelemetry);
            return;
        }

        // Last update was too recent — coalesce burst updates into a single
        // deferred update once the throttle window expires. CompareExchange
        // makes sure only one deferred update is scheduled at a time.
        if (Interlocked.CompareExchange(ref _pendingUpdate, 1, 0) == 0)
        {
            Task.Delay(CountUpdateThrottle - sinceLast)
                .ContinueWith(_ =>
                {
                    // The timestamp is stamped and the pending flag cleared before enqueueing,
                    // which opens a fresh window; dropped events are still reflected because
                    // ApplyCountsFromTelemetry reads the current stats when it runs.
                    Interlocked.Exchange(ref _lastUpdateTicks, DateTime.UtcNow.Ticks);
                    Interlocked.Exchange(ref _pendingUpdate, 0);
                    _dispatcher.TryEnqueue(ApplyCountsFromTelemetry);
                }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Callers off the UI thread reach this method through _dispatcher; it reads all three totals
    /// from DatabaseStats on each call.
    /// </summary>
    internal void ApplyCountsFromTelemetry()
    {
        if (_telemetryService is null) return;
        NavPhotosCount = FormatNavCount(_telemetryService.DatabaseStats.TotalMediaItems);
        NavTagsCount = FormatNavCount(_telemetryService.DatabaseStats.TotalTags);
        NavPeopleCount = FormatNavCount(_telemetryService.DatabaseStats.TotalPeople);
        NavCountsInitialized = true;
    }

    /// <summary>
    /// "N0" with the current culture adds group separators and drops decimals; for example, 12345
    /// becomes "12,345" under en-US.
    /// </summary>
    internal static string FormatNavCount(int count)
    {
        return count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void OnSetupModeChanged(object? sender, bool isInSetupMode)
    {
        IsNotInSetupMode = !isInSetupMode;
        OnPropertyChanged(nameof(IsInSetupMode));
    }

    private void OnNavigated(object sender, NavigationEventArgs e)
    {
        IsBackEnabled = NavigationService.CanGoBack;

        // When NavigationViewService is null, or no menu item matches, this falls through to the
        // settings check; any other unmatched page keeps the previous selection.
        if (NavigationViewService?.GetSelectedItem(e.SourcePageType) is { } selectedItem)
        {
            Selected = selectedItem;
        }
        else if (e.SourcePageType == typeof(Views.SettingsPage))
        {
            Selected = null;
        }
    }

    /// <summary>
    /// This generated hook runs whenever IsNotInSetupMode changes, including the assignment in the
    /// constructor, so the derived IsInSetupMode stays in sync.
    /// </summary>
    partial void OnIsNotInSetupModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsInSetupMode));
    }
    public INavigationService NavigationService { get; }

    public INavigationViewService NavigationViewService { get; set; }
}
