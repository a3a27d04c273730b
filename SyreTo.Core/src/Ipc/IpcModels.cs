/*
 * Data carriers serialized as JSON packet payloads: a command with an optional string payload, and
 * a worker health report.
 */
using System;

namespace SyreTo.Core.Ipc
{
    public class CommandDto
    {
        public CommandType Type { get; set; }
        public string? Payload { get; set; }
    }

    public class HealthDto
    {
        public WorkerStatus Status { get; set; }
        public string Version { get; set; } = string.Empty;
        public TimeSpan Uptime { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
