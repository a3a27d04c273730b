using Microsoft.Extensions.Logging;

namespace SyreTo.Core.Logging;

/// <summary>Small logging helpers shared by Core's services.</summary>
public static class LogEx
{
    /// <summary>
    /// Logs a short message with its full detail on the next line, so the whole text can be copied
    /// from the log as one entry.
    /// </summary>
    public static void CopyableMessage(string message, string detail, LogLevel level)
    {
        string text = string.IsNullOrEmpty(detail) || detail == message ? message : $"{message}{Environment.NewLine}{detail}";
        LiveGalleryLogger.Instance?.Log(level, text, nameof(LogEx));
    }
}
