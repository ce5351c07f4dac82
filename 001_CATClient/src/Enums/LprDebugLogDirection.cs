namespace PrinoVan.Enums
{
    /// <summary>
    /// Direction of the bytes written to an LPR connection's debug log.
    /// </summary>
    public enum LprDebugLogDirection
    {
        FromIncoming,
        ToIncoming,
        FromOutgoing,
        ToOutgoing
    }
}
