namespace PrinoVan.Enums
{
    /// <summary>
    /// Protocol a TCP printer configuration receives its print jobs with.
    /// </summary>
    public enum TcpPrinterProtocol
    {
        Lpr,
        Raw
    }
}
