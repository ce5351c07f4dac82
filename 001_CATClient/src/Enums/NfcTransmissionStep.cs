namespace PrinoVan.Enums
{
    /// <summary>
    /// Step of an NFC e-paper transmission done by <see cref="Service.Nfc.NfcTransmitter"/>, shown when the transmission fails
    /// </summary>
    public enum NfcTransmissionStep
    {
        None,
        Preparing,
        SendingImage,
        Finishing,
    }
}
