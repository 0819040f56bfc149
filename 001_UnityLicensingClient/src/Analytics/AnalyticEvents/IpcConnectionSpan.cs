/*
 * A span for one IPC client connection, created with the connection count, session id and server
 * type. UpdateIpcContext adds the product agent, external correlation id and protocol version once
 * the caller has them.
 */
using Unity.Licensing.Analytics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class IpcConnectionSpan : ClientSpanBase
    {
        public const string EventTypeName = "licensing.client.ipcConnection.v2";
        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("connectionCount")
                .With("duration")
                .With("eventId")
                .With("externalCorrelationId")
                .With("ipcServerType")
                .With("parentId")
                .With("productAgent")
                .With("protocolVersion")
                .With("sessionId")
                .With("ts");
        
        public IpcConnectionSpan(
            int connectionCount,
            string sessionId,
            string ipcServerType) : base(EventTypeName)
        {
            AddData("connectionCount", connectionCount);
            AddData("sessionId", sessionId);
            AddData("ipcServerType", ipcServerType);
        }

        public void UpdateIpcContext(string protocolVersion, string userAgent, string externalCorrelationId)
        {
            // The user agent is written twice: once through the base ProductAgent property and
            // once directly as productAgent data.
            ProductAgent = userAgent;
            ExternalCorrelationId = externalCorrelationId;
            AddData("productAgent", userAgent);
            AddData("protocolVersion", protocolVersion);
        }
    }
}
