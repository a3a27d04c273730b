namespace SyreTo.Core.Messages;

/// <summary>Severity of an initialization progress message (mapped to the UI's info-bar severities).</summary>
public enum InitializationSeverity
{
    Informational = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}
