namespace PrinoVan.Enums
{
    /// <summary>
    /// Daemon commands of LPR with their codes (RFC 1179, 5.1 - 5.5).
    /// The first byte of a received line is read as this type, so it is a byte.
    /// </summary>
    public enum LprCommand : byte
    {
        PrintWaitingJobs = 1,
        ReceivePrinterJob = 2,
        SendQueueStateShort = 3,
        SendQueueStateLong = 4,
        RemoveJobs = 5
    }
}
