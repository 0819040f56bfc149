/*
 * A span for the client process run as a whole; apart from duration, eventId and ts it carries
 * only an exit code, set through SetExitCode.
 */
using Unity.Licensing.Analytics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class ClientProcessSpan : ClientSpanBase
    {
        public const string EventTypeName = "licensing.client.clientRunning.v1";
        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("duration")
                .With("eventId")
                .With("exitCode")
                .With("ts");

        public ClientProcessSpan() : base(EventTypeName)
        {
        }

        public void SetExitCode(int exitCode) => AddData("exitCode", exitCode);
    }
}
