/*
 * Names the four groups that telemetry statistics fall into.
 */
namespace SyreTo.Core.Services.Telemetry;

public enum StatsCategory
{
    Database,
    Processing,
    Performance,
    Application
}
