using SyreTo.Core.Services.Ingestion;

namespace SyreTo.Core.Messages;

/// <summary>
/// Message for processing state changes
/// </summary>
public sealed class ProcessingStateChangedMessage(ServiceOrchestrator.ProcessingState newState, ServiceOrchestrator.ProcessingState previousState)
{
    /// <summary>
    /// The state values are stored as passed, with no check that the new state differs from the
    /// previous one.
    /// </summary>
    public ServiceOrchestrator.ProcessingState NewState { get; } = newState;
    public ServiceOrchestrator.ProcessingState PreviousState { get; } = previousState;
}
