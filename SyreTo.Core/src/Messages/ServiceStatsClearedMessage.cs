using SyreTo.Core.Models;

namespace SyreTo.Core.Messages
{
    /// <summary>
    /// Broadcast message signaling that service statistics have been cleared.
    /// </summary>
    public sealed record ServiceStatsClearedMessage();
}
