namespace PrinoVan.Enums
{
    /// <summary>
    /// The mode the program runs in; each logs into its own folder (see <see cref="Utils.LogFileManager"/>).
    /// </summary>
    public enum LogType
    {
        UI,
        TaskScheduler,
        TcpPrinter,
        SpoolListener,
        Other
    }
}
