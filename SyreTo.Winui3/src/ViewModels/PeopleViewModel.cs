/*
 * Backs a people list view. It holds a paged collection loaded from the database, tracks the
 * user's selection, and watches IPC progress updates to notice people created while a job runs.
 * The constructor builds the collection, hooks selection changes and IPC, then fetches the total
 * count in the background. While progress reports a running job, a throttled poll compares the
 * database total with _lastKnownPeopleCount and adds the difference to NewPeopleAvailableCount
 * instead of reloading the list. ReloadPeopleCommand resets the collection, clears that counter,
 * refreshes the total and loads the first page again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Ipc;
using SyreTo.Core.Models;

namespace SyreTo.Winui3.ViewModels;

public sealed partial class PeopleViewModel : ObservableObject
{
    private readonly DatabaseService _databaseService;
    private readonly IpcClient? _ipcClient;
    private readonly IDispatcher? _dispatcher;

    private int _lastKnownPeopleCount;
    /// <summary>
    /// Atomic flag used with Interlocked: 1 while a poll runs and 0 otherwise, so overlapping
    /// progress updates start at most one poll.
    /// </summary>
    private int _isPeopleCountPollInFlight;
    private bool _isIpcSubscribed;

    private int newPeopleAvailableCount;

    public PeopleIncrementalCollection PeopleCollection { get; }
    
    public IAsyncRelayCommand ReloadPeopleCommand { get; }

    [ObservableProperty]
    public partial bool HasSelectedPeople { get; set; }

    [ObservableProperty]
    public partial string SelectedPeopleCountText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool CanMergeSelectedPeople { get; set; }
    
    [ObservableProperty]
    public partial int TotalPeopleCount { get; set; }

    public int NewPeopleAvailableCount
    {
        get => newPeopleAvailableCount;
        set
        {
            // HasNewPeopleAvailable and NewPeopleAvailableMessage have no backing fields, so their
            // change notifications are raised here, and only when the count actually changes.
            if (SetProperty(ref newPeopleAvailableCount, value))
            {
                OnPropertyChanged(nameof(HasNewPeopleAvailable));
                OnPropertyChanged(nameof(NewPeopleAvailableMessage));
            }
        }
    }

    public bool HasNewPeopleAvailable => NewPeopleAvailableCount > 0;

    public string NewPeopleAvailableMessage
    {
        get
        {
            return NewPeopleAvailableCount == 1
                ? "1 new person is ready."
                : $"{NewPeopleAvailableCount:N0} new people are ready.";
        }
    }

    /// <summary>
    /// Computed, so every path that changes TotalPeopleCount raises this property's change itself.
    /// </summary>
    public string PeopleHeaderText => $"People ({TotalPeopleCount})";

    private DateTime _lastPeopleCountPollUtc = DateTime.MinValue;

    public ObservableCollection<PersonModel> SelectedPeople { get; } = [];

    public PeopleViewModel(
        DatabaseService databaseService,
        IpcClient? ipcClient = null,
        IDispatcher? dispatcher = null)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _ipcClient = ipcClient;
        _dispatcher = dispatcher;

        PeopleCollection = new PeopleIncrementalCollection(_databaseService, pageSize: 50);
        ReloadPeopleCommand = new AsyncRelayCommand(ReloadPeopleAsync);

        SelectedPeople.CollectionChanged += SelectedPeople_CollectionChanged;

        SubscribeEvents();

        LoadTotalPeopleCount();
    }

    /// <summary>
    /// Started without awaiting from the constructor; any failure falls back to a zero count, so
    /// the header still reads "People (0)".
    /// </summary>
    private async void LoadTotalPeopleCount()
    {
        try
        {
            TotalPeopleCount = await _databaseService.GetTotalPeopleCountAsync();
            _lastKnownPeopleCount = TotalPeopleCount;
            OnPropertyChanged(nameof(PeopleHeaderText));
        }
        catch
        {
            TotalPeopleCount = 0;
            _lastKnownPeopleCount = 0;
            OnPropertyChanged(nameof(PeopleHeaderText));
        }
    }

    private void IpcClient_ProgressUpdateReceived(object? sender, ProgressSnapshotDto e)
    {
        if (e == null || !e.IsRunning)
            return;

        var now = DateTime.UtcNow;

        // Starts at most one poll per two seconds; the first update passes because the timestamp
        // starts at DateTime.MinValue.
        if ((now - _lastPeopleCountPollUtc).TotalSeconds < 2)
            return;

        // Takes the flag only if it was 0; otherwise a poll is already running and this update is
        // dropped.
        if (Interlocked.CompareExchange(ref _isPeopleCountPollInFlight, 1, 0) != 0)
            return;

        _lastPeopleCountPollUtc = now;

        // The task is discarded; the poll's finally block is what releases the flag.
        _ = PollPeopleCountFromIpcAsync();
    }

    private async Task PollPeopleCountFromIpcAsync()
    {
        try
        {
            var latestPeopleCount = await _databaseService.GetTotalPeopleCountAsync();
            // For example, a last known count of 120 and a latest count of 125 give 5 new people;
            // no change or a drop returns without touching the UI.
            var createdCount = latestPeopleCount - _lastKnownPeopleCount;

            if (createdCount <= 0)
                return;

            // Counts accumulate across polls, so polls that find 5 and then 3 show 8 until a
            // reload clears the counter. It runs through the dispatcher when one was supplied,
            // because it changes bound properties.
            void UpdateUi()
            {
                _lastKnownPeopleCount = latestPeopleCount;
                TotalPeopleCount = latestPeopleCount;

                NewPeopleAvailableCount += createdCount;

                OnPropertyChanged(nameof(PeopleHeaderText));
            }

            if (_dispatcher != null)
                _dispatcher.TryEnqueue(UpdateUi);
            else
                UpdateUi();
        }
        finally
        {
            // Released in finally so that a failed count query does not block later polls.
            Interlocked.Exchange(ref _isPeopleCountPollInFlight, 0);
        }
    }

    private async Task ReloadPeopleAsync()
    {
        // Resetting first lets EnsureInitialLoadAsync see an empty collection and fetch the first
        // page again.
        PeopleCollection.Reset();
        NewPeopleAvailableCount = 0;

        var latestPeopleCount = await _databaseService.GetTotalPeopleCountAsync();
        _lastKnownPeopleCount = latestPeopleCount;
        TotalPeopleCount = latestPeopleCount;

        OnPropertyChanged(nameof(PeopleHeaderText));

        await EnsureInitialLoadAsync();
    }

    public void UnsubscribeEvents()
    {
        // The flag keeps subscribing and unsubscribing repeatable without attaching the handler
        // twice.
        if (_ipcClient != null && _isIpcSubscribed)
        {
            _ipcClient.ProgressUpdateReceived -= IpcClient_ProgressUpdateReceived;
            _isIpcSubscribed = false;
        }
    }

    public void SubscribeEvents()
    {
        if (_ipcClient != null && !_isIpcSubscribed)
        {
            _ipcClient.ProgressUpdateReceived += IpcClient_ProgressUpdateReceived;
            _isIpcSubscribed = true;
        }
    }

    private void SelectedPeople_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateSelectionState();
    }

    private void UpdateSelectionState()
    {
        var selectedCount = SelectedPeople.Count;

        HasSelectedPeople = selectedCount > 0;
        CanMergeSelectedPeople = selectedCount >= 2;
        // For example, 3 selected gives HasSelectedPeople true, CanMergeSelectedPeople true and "3
        // people selected".
        SelectedPeopleCountText = selectedCount switch
        {
            0 => string.Empty,
            1 => "1 person selected",
            _ => $"{selectedCount} people selected"
        };
    }

    /// <summary>
    /// Replaces the selection wholesale, skipping items that are not PersonModel; null leaves it
    /// empty. Each Clear and Add raises CollectionChanged, so the selection state is recomputed
    /// after every item.
    /// </summary>
    public void UpdateSelectedPeople(IList<object>? selectedItems)
    {
        SelectedPeople.Clear();

        if (selectedItems == null)
            return;

        foreach (var person in selectedItems.OfType<PersonModel>())
            SelectedPeople.Add(person);
    }

    public void ClearSelection()
    {
        SelectedPeople.Clear();
    }

    public async Task EnsureInitialLoadAsync()
    {
        // Loads only when the collection is empty and has more items, so later calls are no-ops;
        // 50 matches the collection's page size.
        if (PeopleCollection.Count == 0 && PeopleCollection.HasMoreItems)
            await PeopleCollection.LoadMoreItemsAsync(50);
    }
}
