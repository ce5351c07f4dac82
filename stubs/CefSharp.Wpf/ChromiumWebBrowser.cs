// Stand-in for CefSharp.Wpf (not served): a browser engine is not rebuilt; this control lets the code run.
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
    }
}
