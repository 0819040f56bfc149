/*
 * Tracks one command-line command as a span. Its operation is the command text and its product
 * agent is always "clientCommandLine", and the caller reports the outcome later through the three
 * setters.
 */
using Unity.Licensing.Analytics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class ClientCliCommandSpan : ClientSpanBase
    {
        public const string EventTypeName = "licensing.client.cliCommand.v1";
        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("duration")
                .With("eventId")
                .With("exitCode")
                .With("isSuccess")
                .With("operation")
                .With("parentId")
                .With("productAgent")
                .With("reason")
                .With("ts");

        public ClientCliCommandSpan(string command) : base(EventTypeName)
        {
            Operation = command;

            // The span starts out failed: isSuccess is false until SetIsSuccess(true) is called.
            // exitCode starts as the Success enum member rather than an int, and reason starts
            // empty.
            AddData("isSuccess", false);
            AddData("exitCode", ExitCode.Success);
            AddData("reason", string.Empty);

            ProductAgent = "clientCommandLine";
        }

        public void SetIsSuccess(bool isSuccess) => AddData("isSuccess", isSuccess);
        public void SetReason(string reason) => AddData("reason", reason);
        public void SetExitCode(int exitCode) => AddData("exitCode", exitCode);
    }
}
