namespace SyreTo.Core.Ipc
{
    /// <summary>
    /// Second byte of every packet header. The installer core sends Command as 0x02.
    /// </summary>
    public enum PacketType : byte
    {
        Health = 1,
        Command = 2,
        ProgressUpdate = 3,
        ThumbnailBatch = 4,
        Error = 5,
        Ack = 6
    }

    /// <summary>
    /// Serialised as a number. The installer core sends Shutdown as 9.
    /// </summary>
    public enum CommandType
    {
        Start = 1,
        Stop = 2,
        Pause = 3,
        Resume = 4,
        SetPriority = 5,
        SetProcessingPriority = 6,
        Shutdown = 9
    }

    public enum WorkerStatus
    {
        Healthy,
        Busy,
        Unhealthy
    }
}
