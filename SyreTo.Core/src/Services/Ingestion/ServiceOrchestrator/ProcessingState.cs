namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

public enum ProcessingState
{
    Stopped,
    Idle,
    Starting,
    Started,
    Running,
    // The worker names a running ingestion Active; clients name it Running.
    Active = Running,
    Paused,
    Stopping
}
