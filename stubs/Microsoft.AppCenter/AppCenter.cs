// Stand-in for Microsoft.AppCenter (not served), a telemetry service (plain stand-in): sends and writes nothing.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Configured { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            Configured = true;
        }

        public static void SetUserId(string userId)
        {
        }
    }
}
