/*
 * Event data carrying the UID text of the e-paper whose transmission is starting.
 */
namespace PrinoVan.Service.Nfc
{
    public class EPaperConnectedEventArgs
    {
        public string EPaperUid { get; }

        public EPaperConnectedEventArgs(string ePaperUid)
        {
            EPaperUid = ePaperUid;
        }
    }
}
