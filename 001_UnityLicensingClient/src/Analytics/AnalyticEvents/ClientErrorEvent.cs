/*
 * Builds an error analytics event from an error type, a message and optional extra data. The extra
 * data is flattened into one JSON string, so nested values fit the single additionalData entry of
 * the schema.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using Unity.Licensing.Analytics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class ClientErrorEvent : ClientEventBase
    {
        public const string EventTypeName = "licensing.client.error.v1";

        public ClientErrorEvent(
            string errorType,
            string errorMessage,
            IDictionary<string, object> additionalData = null) : base(EventTypeName)
        {
            AddData("errorType", errorType);
            AddData("errorMessage", errorMessage);
            // Null extra data becomes an empty string. Otherwise keys and property names are
            // camel-cased, so { "ConfigFileName": "a.json" } is stored as the text
            // {"configFileName":"a.json"}.
            AddData("additionalData", additionalData == null
                ? string.Empty
                : JsonSerializer.Serialize(additionalData, k_SerializerOptions));
        }

        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("additionalData")
                .With("errorMessage")
                .With("errorType")
                .With("eventId")
                .With("externalCorrelationId")
                .With("operation")
                .With("parentId")
                .With("productAgent")
                .With("ts");


        /// <summary>
        /// Relaxed escaping leaves HTML-sensitive characters such as &lt; &gt; &amp; and non-ASCII
        /// text unescaped in the stored JSON string.
        /// </summary>
        private static readonly JsonSerializerOptions k_SerializerOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
        };
    }
}
