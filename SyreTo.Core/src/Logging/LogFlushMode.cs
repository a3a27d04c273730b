/*
 * Chooses when buffered log output is written to disk.
 */
namespace SyreTo.Core.Logging;

public enum LogFlushMode
{
    Immediate,
    Batched,
    ImmediateShutdown,
    ImmediateWhenLoggingErrorsThenShutdownFlush
}
