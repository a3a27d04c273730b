namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

public enum ProcessingState
{
    Stopped,
    Idle,
    Starting,
    Started,
    Running,
    Active,
    Paused,
    Stopping
}
