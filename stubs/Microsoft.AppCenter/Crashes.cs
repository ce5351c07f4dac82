// Stand-in for Microsoft.AppCenter.Crashes (not served): errors are written to Debug, nothing is sent.
using System;
using System.Diagnostics;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
            Debug.WriteLine($"[AppCenter] Error: {exception}");
        }
    }
}
