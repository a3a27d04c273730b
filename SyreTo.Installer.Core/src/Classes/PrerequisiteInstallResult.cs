namespace SyreTo.Installer.Core.Classes;

/// <summary>
/// Outcome of one prerequisite install attempt (winget or an offline installer).
/// A result built with only a Message is a failure.
/// </summary>
public sealed class PrerequisiteInstallResult
{
    public bool IsSuccessful { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool RestartRequired { get; set; }
}
