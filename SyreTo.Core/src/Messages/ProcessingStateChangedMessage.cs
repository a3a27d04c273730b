/*
 * Carries an immutable processing-state transition: the new state and the state it replaced.
 */
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

namespace SyreTo.Core.Messages;

/// <summary>
/// Message for processing state changes
/// </summary>
public sealed class ProcessingStateChangedMessage(ProcessingState newState, ProcessingState previousState)
{
    public ProcessingState NewState { get; } = newState;
    public ProcessingState PreviousState { get; } = previousState;
}
