/*
 * A span for one IPC request. The request name is set once known, and the response code and status
 * are added when the response arrives. A multi-status response also adds its list of per-item
 * sub-statuses. The nested multiStatusResponse schema uses the same names as the JSON properties
 * of SubStatusEvent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Unity.Licensing.Analytics;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class IpcRequestSpan : ClientSpanBase
    {
        public const string EventTypeName = "licensing.client.ipcRequest.v1";
        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("duration")
                .With("eventId")
                .With("externalCorrelationId")
                .With("operation")
                .With("parentId")
                .With("productAgent")
                .With("requestName")
                .With("responseCode")
                .With("responseStatus")
                .With("ts")
                .WithNested(
                    "multiStatusResponse",
                    new AnalyticSchema()
                        .With("id")
                        .With("statusCode")
                        .With("message"));
        
        public IpcRequestSpan() : base(EventTypeName)
        {
            // Placeholder, so a span whose request was never named still carries a requestName.
            AddData("requestName", "UnknownRequest");
        }

        public void SetRequestName(string requestName)
        {
            // The request name also serves as the span's operation.
            Operation = requestName;
            AddData("requestName", requestName);
        }

        public void SetResponse(Response response)
        {
            AddData("responseCode", response.ResponseCode);
            AddData("responseStatus", response.ResponseStatus);

            // Only a response that implements IMultiStatusResponse adds multiStatusResponse; for
            // any other response the key is absent.
            if (response is IMultiStatusResponse multiStatusResponse)
                SetMultiStatusResponse(multiStatusResponse.GetSubStatuses());
        }

        private void SetMultiStatusResponse(IEnumerable<SubStatus> subStatuses)
        {
            // Select is lazy, so AddData receives a query, and each SubStatus is converted only
            // when that query is enumerated.
            var statusEvents = subStatuses.Select(SubStatusEvent.FromSubStatus);
            AddData("multiStatusResponse", statusEvents);
        }

        public class SubStatusEvent
        {
            [JsonPropertyName("id")] public string Id { get; set; }
            [JsonPropertyName("statusCode")] public int StatusCode { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; }

            /// <summary>
            /// Copies the three fields one to one; the JsonPropertyName values above set their
            /// serialized names.
            /// </summary>
            public static SubStatusEvent FromSubStatus(SubStatus status)
            {
                return new SubStatusEvent
                {
                    Id = status.Id,
                    StatusCode = status.StatusCode,
                    Message = status.Message
                };
            }
        }
    }
}
