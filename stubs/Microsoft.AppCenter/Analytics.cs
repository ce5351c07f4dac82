// Stand-in for Microsoft.AppCenter.Analytics (not served), a telemetry service (plain stand-in): sends and writes nothing.
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
        }
    }
}
