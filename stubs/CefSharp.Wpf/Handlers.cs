// Stand-in for CefSharp (not served): the browser, frame and life-span handler interfaces the project's handler implements.
namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }

        void Load(string url);
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    public interface ILifeSpanHandler
    {
        /// <summary>Called before a popup opens; return true to cancel the popup (newBrowser stays null then).</summary>
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, bool userGesture, out IWebBrowser newBrowser);

        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);

        /// <summary>Return false to let the browser close.</summary>
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);

        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }
}
