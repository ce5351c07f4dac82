// Stand-in for CefSharp (not served): there is no browser engine to start; Initialize only notes the settings.
using System.Collections.Generic;
using System.Diagnostics;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }

        public bool WindowlessRenderingEnabled { get; set; }

        public List<string> CefCommandLineArgs { get; } = new List<string>();
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static void Initialize(CefSettings settings)
        {
            IsInitialized = true;
            Debug.WriteLine($"Cef stand-in initialized (no browser engine). Cache: {settings.CachePath}, args: {string.Join(" ", settings.CefCommandLineArgs)}");
        }
    }
}
