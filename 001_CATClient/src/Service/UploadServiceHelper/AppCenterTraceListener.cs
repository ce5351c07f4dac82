/*
 * Forwards trace and debug messages to App Center Analytics as "Log" events.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;

namespace PrinoVan.Service.UploadServiceHelper
{
    class AppCenterTraceListener : TraceListener
    {
        public AppCenterTraceListener()
            : base()
        {
        }

        public override void Write(string message)
        {
            SendString(message);
        }

        public override void WriteLine(string message)
        {
            SendString(message);
        }

        /// <summary>
        /// Messages are sent only once App Center is configured. Any message containing
        /// "FirstChanceException" or "[AppCenter]" is dropped, and only the first 125 characters go
        /// into the Message property.
        /// </summary>
        private void SendString(string message)
        {
            if (AppCenter.Configured
                && !message.Contains("FirstChanceException")
                && !message.Contains("[AppCenter]")
                )
            {
                Analytics.TrackEvent(
                    "Log",
                    new System.Collections.Generic.Dictionary<string, string> {
                        {
                            "Message",
                            string.Join("", message.Take(125))
                        },
                    }
                );
            }
        }
    }
}
