namespace SyreTo.Installer.Pages;

/// <summary>
/// Configures which installer shell buttons are visible and their labels.
/// </summary>
/// <param name="ShowBack">Whether the Back shell button is visible.</param>
/// <param name="ShowNext">Whether the Next/primary shell button is visible.</param>
/// <param name="ShowCancel">Whether the Cancel shell button is visible.</param>
/// <param name="NextText">Label on the primary action button.</param>
/// <param name="IsWaitingForInstall">Marks a page that is doing install work; the page enables
/// Next itself when the work is done.</param>
public record PageButtonConfig(
    bool ShowBack,
    bool ShowNext,
    bool ShowCancel = true,
    string NextText = "Next",
    bool IsWaitingForInstall = false);
