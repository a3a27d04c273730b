/*
 * Holds the observable state that a UI binds to for the ingestion orchestrator: per-service stat
 * rows, file-system and database image totals, the processing state and batch notes. Each scalar
 * property raises PropertyChanged only when the assigned value differs, so assigning an equal
 * value causes no refresh. The two collections are created once and their properties are get-only,
 * so bindings keep the same instances for the object's lifetime. The state starts as Stopped.
 */
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyreTo.Core.ViewModels;

public class ServiceOrchestratorViewModel : INotifyPropertyChanged
{
    public ObservableCollection<ServiceStatsModel> ServiceStats { get; }

    int totalImageCount_FileSystem;
    /// <summary>
    /// Used as the denominator of ServiceStatsModel.PercentageComplete, but this setter notifies
    /// only this property, so each row needs NotifyTotalChanged to refresh its percentage.
    /// </summary>
    public int TotalImageCount_FileSystem
    {
        get => totalImageCount_FileSystem;
        set
        {
            if (totalImageCount_FileSystem != value)
            {
                totalImageCount_FileSystem = value;
                OnPropertyChanged(nameof(TotalImageCount_FileSystem));
            }
        }
    }

    int totalImageCount_DB;
    public int TotalImageCount_DB
    {
        get => totalImageCount_DB;
        set
        {
            if (totalImageCount_DB != value)
            {
                totalImageCount_DB = value;
                OnPropertyChanged(nameof(TotalImageCount_DB));
            }
        }
    }

    ProcessingState processingState;
    public ProcessingState ProcessingState
    {
        get => processingState;
        set
        {
            if (processingState != value)
            {
                processingState = value;
                OnPropertyChanged(nameof(ProcessingState));
            }
        }
    }

    public ObservableCollection<string> BatchProcessingNotes { get; }

    public ServiceOrchestratorViewModel()
    {
        ServiceStats = new ObservableCollection<ServiceStatsModel>();
        BatchProcessingNotes = new ObservableCollection<string>();
        ProcessingState = ProcessingState.Stopped;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Every setter here raises through this method with nameof, so renaming a property keeps its
    /// event name in step.
    /// </summary>
    void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
