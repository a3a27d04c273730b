/*
 * Decides whether row-fetch SQL should be logged, by comparing the diagnostic level with Verbose,
 * and formats the timing message for a row fetch.
 */
using SyreTo.Core.Configuration;

namespace SyreTo.Core.Services.Search;

public static class SearchDiagnosticsPolicy
{
    public static bool ShouldLogRowFetchSql(Configuration.DiagnosticLogLevel diagnosticLogLevel)
    {
        // Any level whose underlying enum value is at or above Verbose also qualifies.
        return diagnosticLogLevel >= DiagnosticLogLevel.Verbose;
    }

    public static string BuildRowFetchTimingMessage(
        string operationName,
        int rowCount,
        long elapsedMilliseconds,
        int? offset = null,
        int? take = null)
    {
        // Paging details appear only when both offset and take are given; with just one of them,
        // the shorter message is returned and that value is dropped.
        if (offset.HasValue && take.HasValue)
            return $"[SearchService] SQL timing {operationName}: offset={offset.Value}, take={take.Value}, rows={rowCount}, elapsedMs={elapsedMilliseconds}";

        return $"[SearchService] SQL timing {operationName}: rows={rowCount}, elapsedMs={elapsedMilliseconds}";
    }
}
