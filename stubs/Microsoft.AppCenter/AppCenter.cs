// Stand-in for Microsoft.AppCenter (not served): a telemetry service; this writes to Debug and sends nothing.
// Every line carries "[AppCenter]", which CATClient's AppCenterTraceListener skips, so its own lines don't loop back.
using System;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Configured { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            Configured = true;
            Debug.WriteLine($"[AppCenter] Started (stand-in, nothing is sent) with {string.Join(", ", services.Select(s => s.Name))}");
        }

        public static void SetUserId(string userId)
        {
            Debug.WriteLine($"[AppCenter] User id: {userId}");
        }
    }
}
