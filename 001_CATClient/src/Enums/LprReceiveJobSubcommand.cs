namespace PrinoVan.Enums
{
    /// <summary>
    /// Subcommands of the LPR command "Receive a printer job" with their codes (RFC 1179, 6.1 - 6.3).
    /// The first byte of a received line is read as this type, so it is a byte.
    /// </summary>
    public enum LprReceiveJobSubcommand : byte
    {
        AbortJob = 1,
        ReceiveControlFile = 2,
        ReceiveDataFile = 3
    }
}
