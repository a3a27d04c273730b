/*
 * Builds a logger configuration from loaded settings. The log directory and debug flag come from
 * those settings, while the session timestamp comes from LiveGalleryManager.
 */
#region Using Directives

using SyreTo.Core.Configuration;
using SyreTo.Core.Services;

#endregion

namespace SyreTo.Core.Logging;

public static class LoggerAndSettingsFactory
{
    public static LiveGalleryLoggerConfiguration Get_LiveGalleryLoggerConfiguration(LiveGallerySettings liveGallerySettings)
    {
        return new LiveGalleryLoggerConfiguration
        {
            LogDirectory = liveGallerySettings.Directory_Logs,
            SessionTimestamp = LiveGalleryManager.SessionTimestamp,
            EnableDebugLogging = liveGallerySettings.EnableDebugLogging
        };
    }
}
