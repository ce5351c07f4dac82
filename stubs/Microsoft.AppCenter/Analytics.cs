// Stand-in for Microsoft.AppCenter.Analytics (not served): events are written to Debug, nothing is sent.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var values = properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            Debug.WriteLine($"[AppCenter] Event {name}: {values}");
        }
    }
}
