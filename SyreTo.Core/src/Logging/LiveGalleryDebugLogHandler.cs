/*
 * Builds the text of an interpolated debug message only when the logger reports debug logging
 * enabled. The compiler passes the logger to the constructor, and the shouldAppend result tells
 * the generated code whether to call the Append methods at all. When it is false, no Append method
 * runs and _inner stays default. ToStringAndClear then returns the built text, or an empty string.
 */
using System.Runtime.CompilerServices;

namespace SyreTo.Core.Logging;

/// <summary>
/// Interpolated string handler for debug logging — skips all string formatting when debug logging is disabled
/// </summary>
[InterpolatedStringHandler]
public ref struct LiveGalleryDebugLogHandler
{
    private DefaultInterpolatedStringHandler _inner;
    private readonly bool _isEnabled;

    public LiveGalleryDebugLogHandler(int literalLength, int formattedCount, ILiveGalleryLogger logger, out bool shouldAppend)
    {
        _isEnabled = logger.IsDebugEnabled;
        shouldAppend = _isEnabled;
        // When debug logging is off, _inner is never created, so no buffer is set up.
        if (_isEnabled)
        {
            _inner = new DefaultInterpolatedStringHandler(literalLength, formattedCount);
        }
    }

    public void AppendLiteral(string s)
    {
        _inner.AppendLiteral(s);
    }

    public void AppendFormatted<T>(T value)
    {
        _inner.AppendFormatted(value);
    }

    public void AppendFormatted<T>(T value, string? format)
    {
        _inner.AppendFormatted(value, format);
    }

    public void AppendFormatted<T>(T value, int alignment)
    {
        _inner.AppendFormatted(value, alignment);
    }

    public void AppendFormatted<T>(T value, int alignment, string? format)
    {
        _inner.AppendFormatted(value, alignment, format);
    }

    public void AppendFormatted(ReadOnlySpan<char> value)
    {
        _inner.AppendFormatted(value);
    }

    public void AppendFormatted(string? value)
    {
        _inner.AppendFormatted(value);
    }

    /// <summary>
    /// If debug logging is off, $"n={n}" yields an empty string and n is never formatted.
    /// </summary>
    internal string ToStringAndClear()
    {
        return _isEnabled ? _inner.ToStringAndClear() : string.Empty;
    }
}
