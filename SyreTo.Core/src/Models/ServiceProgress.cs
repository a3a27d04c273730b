namespace SyreTo.Core.Models;

/// <summary>
/// Progress of one pipeline stage, as published in a progress snapshot.
/// </summary>
public class ServiceProgress
{
    public string ServiceName { get; set; } = string.Empty;
    public int InboundQueueDepth { get; set; }
    public int OutboundQueueDepth { get; set; }
    public int ProcessedThisSession { get; set; }
    public int ProcessedPreviously { get; set; }
    public double ItemsPerSecond { get; set; }
}
