using System.Diagnostics;
using CefSharp;

namespace PrinoVan.CefSharpHandlers
{
    /// <summary>
    /// Keeps the print window's browser in one window: a page the server opens as a popup is loaded in the same browser,
    /// so the window still sees the server's done / close answer
    /// </summary>
    public class LifeSpanHandler : ILifeSpanHandler
    {
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, bool userGesture, out IWebBrowser newBrowser)
        {
            Debug.WriteLine($"Popup \"{targetUrl}\" is opened in the same browser");
            newBrowser = null;
            // Loads the popup target in this browser. Returning true cancels the popup, so no new
            // browser is made and newBrowser stays null.
            chromiumWebBrowser.Load(targetUrl);
            return true;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // Let the browser close itself
            return false;
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            Debug.WriteLine($"Browser closing at {chromiumWebBrowser.Address}");
        }
    }
}
