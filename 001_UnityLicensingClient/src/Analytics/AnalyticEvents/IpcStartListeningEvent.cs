/*
 * Reports that an IPC server began listening. It records the milliseconds since process start, the
 * server type, and whether the channel is primary or secondary.
 */
using System;
using System.Diagnostics;
using Unity.Licensing.Analytics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class IpcStartListeningEvent : ClientEventBase
    {
        public const string EventTypeName = "licensing.client.ipcStartListening.v1";

        private const string k_KeyTimeSinceProcessStart = "timeSinceProcessStart";
        private const string k_KeyIpcServerType = "ipcServerType";
        private const string k_KeyChannelType = "channelType";

        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("channelType")
                .With("eventId")
                .With("ipcServerType")
                .With("parentId")
                .With("timeSinceProcessStart")
                .With("ts");

        public IpcStartListeningEvent(string ipcServerType, bool isPrimary = true) : base(EventTypeName)
        {
            // Same computation as in ClientStartEvent: current UTC time minus the process start
            // time in UTC, rounded to whole milliseconds.
            var timeToStart = DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime();
            AddData(k_KeyTimeSinceProcessStart, Convert.ToInt64(timeToStart.TotalMilliseconds));
            AddData(k_KeyIpcServerType, ipcServerType);
            // isPrimary defaults to true, so a caller that omits it reports "primary".
            AddData(k_KeyChannelType, isPrimary ? "primary" : "secondary");
        }

    }
}
