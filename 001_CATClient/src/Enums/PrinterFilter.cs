namespace PrinoVan.Enums
{
    /// <summary>
    /// Which of the installed printers to list: CAT printers are the PDF printers CAT Client installs for its printer settings.
    /// </summary>
    public enum PrinterFilter
    {
        AllPrinters,
        OnlyCatPrinters,
        OnlyNonCatPrinters
    }
}
