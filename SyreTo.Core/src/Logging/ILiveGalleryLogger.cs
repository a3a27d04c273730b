/*
 * Declares the logging calls that Core's services make: a general Log that takes a level and an
 * optional component, per-level overloads whose calling member and source file the compiler fills
 * in, and component-named overloads for information, warnings and errors.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace SyreTo.Core.Logging;

/// <summary>
/// The logging surface that Core's services use; implemented by <see cref="LiveGalleryLogger"/>.
/// </summary>
public interface ILiveGalleryLogger
{
    bool IsDebugEnabled { get; }

    void Log(LogLevel level, string message, string? component = null, Exception? exception = null);

    /// <summary>
    /// InterpolatedStringHandlerArgument("") passes this logger to the handler's constructor, so
    /// the handler can consult the logger before the interpolated parts are formatted.
    /// </summary>
    void LogTrace([InterpolatedStringHandlerArgument("")] LiveGalleryDebugLogHandler handler,
        [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogDebug([InterpolatedStringHandlerArgument("")] LiveGalleryDebugLogHandler handler,
        [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);

    void LogTrace(string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogDebug(string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogInformation(string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogWarning(string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogError(string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogError(Exception exception, string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogCritical(string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);
    void LogCritical(Exception exception, string message, [CallerMemberName] string? caller = null, [CallerFilePath] string? sourceFilePath = null);

    /// <summary>
    /// A call with two strings binds here and not to the caller-info overloads, because C# prefers
    /// the overload that needs no default arguments. The second string then counts as the
    /// component.
    /// </summary>
    void LogInformation(string message, string component);
    void LogWarning(string message, string component);
    void LogError(string message, string component);
}
