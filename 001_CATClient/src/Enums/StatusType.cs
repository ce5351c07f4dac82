namespace PrinoVan.Enums
{
    /// <summary>
    /// Kind of a status reported by <see cref="Service.Nfc.NfcProgress"/> during an NFC e-paper transmission
    /// </summary>
    public enum StatusType
    {
        Neutral,
        Failure,
        Completed,
    }
}
