// Stand-in for Microsoft.AppCenter.Crashes (not served), a telemetry service (plain stand-in): sends and writes nothing.
using System;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
        }
    }
}
