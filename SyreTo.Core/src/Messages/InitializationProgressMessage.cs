/*
 * Carries one immutable initialization progress update: message text, severity, and the current
 * step out of the total steps. A null message throws ArgumentNullException on construction.
 */
namespace SyreTo.Core.Messages;

/// <summary>
/// Message for initialization progress updates
/// </summary>
public sealed class InitializationProgressMessage(string message, InitializationSeverity severity, int currentStep, int totalSteps)
{
    public string Message { get; } = message ?? throw new ArgumentNullException(nameof(message));
    public InitializationSeverity Severity { get; } = severity;
    public int CurrentStep { get; } = currentStep;
    public int TotalSteps { get; } = totalSteps;
}
