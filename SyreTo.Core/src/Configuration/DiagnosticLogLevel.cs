namespace SyreTo.Core.Configuration;

/// <summary>
/// Runtime diagnostics verbosity, ordered (callers compare with >=). Off/None and Debug/Detailed
/// are the settings screen's and the services' names for the same levels.
/// </summary>
public enum DiagnosticLogLevel
{
    None = 0,
    Off = None,
    Error = 1,
    Info = 2,
    Detailed = 3,
    Debug = Detailed,
    Verbose = 4,
    Trace = 5,
}
