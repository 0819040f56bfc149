/*
 * Export turns one batch of finished activities into at most one JSON post. It skips the whole
 * batch when analytics is disabled, then skips activities that opt-out excludes or that have no
 * schema. ProjectActivity and Project reduce each remaining activity to its schema's fields. The
 * lazy header is read only when at least one item remains, and Post sends the body synchronously,
 * so the exporting thread waits for the response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using OpenTelemetry;

namespace Unity.Licensing.Analytics.Exporters
{
    /// <summary>
    /// Posts finished activities as JSON to the address of <see cref="IAnalyticConfiguration.BigQueryExportUrl"/>:
    /// <c>{"common": {header fields}, "items": [{"type": event name, "msg": {fields of its schema}}]}</c>.
    /// Only events with a schema are sent, and only the fields the schema names, taken from the
    /// activity's tags and trace context (baggage). Never throws: a failed post is logged and
    /// reported as <see cref="ExportResult.Failure"/>.
    /// </summary>
    public class BigQueryExporter : BaseExporter<Activity>
    {
        /// <summary>
        /// Used by ToNode and ToJsonString, so properties of serialized objects, such as the header
        /// data, get camelCase names.
        /// </summary>
        static readonly JsonSerializerOptions k_SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        readonly ILogger<BigQueryExporter> m_Logger;
        readonly IAnalyticConfiguration m_Configuration;
        readonly HttpClient m_HttpClient;
        /// <summary>
        /// Created on first access, which happens only when a batch has at least one item to send.
        /// </summary>
        readonly Lazy<AnalyticHeader> m_Header;
        readonly ISet<string> m_OptOutExemptList;
        readonly IDictionary<string, AnalyticSchema> m_EventsSchemaProperties;

        public BigQueryExporter(ILogger<BigQueryExporter> logger, IAnalyticConfiguration configuration, HttpClient httpClient,
            Lazy<AnalyticHeader> header, ISet<string> optOutExemptList, IDictionary<string, AnalyticSchema> eventsSchemaProperties)
        {
            m_Logger = logger;
            m_Configuration = configuration;
            m_HttpClient = httpClient;
            m_Header = header;
            // A null exempt list becomes an empty set, so while opted out every activity is
            // dropped.
            m_OptOutExemptList = optOutExemptList ?? new HashSet<string>();
            // A null schema map becomes empty, so every activity is skipped and each export
            // succeeds without a post.
            m_EventsSchemaProperties = eventsSchemaProperties ?? new Dictionary<string, AnalyticSchema>();
        }

        public override ExportResult Export(in Batch<Activity> batch)
        {
            try
            {
                // Disabled analytics counts as Success, so the export pipeline does not record a
                // failure; the batch is not read.
                if (m_Configuration.IsAnalyticsDisabled)
                {
                    return ExportResult.Success;
                }

                // Read once per batch, so every activity of this batch sees the same opt-out
                // state.
                var isOptedOut = m_Configuration.IsOptedOut;
                var items = new JsonArray();
                foreach (var activity in batch)
                {
                    // An exempt name only gets past opt-out; it must still pass the schema check
                    // below.
                    if (isOptedOut && !m_OptOutExemptList.Contains(activity.OperationName))
                    {
                        continue;
                    }

                    // A name mapped to a null schema is treated the same as an unknown name.
                    if (!m_EventsSchemaProperties.TryGetValue(activity.OperationName, out var schema) || schema == null)
                    {
                        continue;
                    }

                    items.Add(new JsonObject
                    {
                        ["type"] = activity.OperationName,
                        ["msg"] = ProjectActivity(activity, schema)
                    });
                }

                // Nothing to send: Success, with no network call and no header evaluation.
                if (items.Count == 0)
                {
                    return ExportResult.Success;
                }

                // If the header or its data is null, "common" is written as JSON null.
                var payload = new JsonObject
                {
                    ["common"] = ToNode(m_Header?.Value?.HeaderData),
                    ["items"] = items
                };

                return Post(payload.ToJsonString(k_SerializerOptions));
            }
            catch (Exception e)
            {
                m_Logger.LogWarning(e, "Unable to export analytics events");
                return ExportResult.Failure;
            }
        }

        ExportResult Post(string json)
        {
            // The address is checked on every post; an invalid one is logged and reported as
            // Failure.
            if (!Uri.TryCreate(m_Configuration.BigQueryExportUrl, UriKind.Absolute, out var url))
            {
                m_Logger.LogWarning("Analytics export address is not a valid URL: {Url}", m_Configuration.BigQueryExportUrl);
                return ExportResult.Failure;
            }

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks until the response arrives; network exceptions propagate to the catch in
            // Export.
            using var response = m_HttpClient.PostAsync(url, content).ConfigureAwait(false).GetAwaiter().GetResult();
            // Any non-2xx status is a Failure; the response body is not read.
            if (!response.IsSuccessStatusCode)
            {
                m_Logger.LogWarning("Analytics export failed with status {StatusCode}", (int)response.StatusCode);
                return ExportResult.Failure;
            }

            return ExportResult.Success;
        }

        /// <summary>
        /// The schema's fields, from the activity's tags, else from its trace context.
        /// </summary>
        static JsonObject ProjectActivity(Activity activity, AnalyticSchema schema)
        {
            var fields = new JsonObject();
            foreach (var (name, subSchema) in schema)
            {
                // A tag wins over a baggage item of the same name; for example, with no tag "a"
                // and baggage a=x, the field is "x".
                var value = activity.GetTagItem(name) ?? activity.GetBaggageItem(name);
                // A field found in neither place is left out, not written as null.
                if (value == null)
                {
                    continue;
                }

                var node = ToNode(value);
                // A null sub-schema keeps the whole value; otherwise only its nested fields are
                // kept.
                fields[name] = subSchema == null ? node : Project(node, subSchema);
            }

            return fields;
        }

        /// <summary>
        /// Keeps only the fields of the nested schema, in an object or in each object of a list.
        /// </summary>
        static JsonNode Project(JsonNode node, AnalyticSchema schema)
        {
            switch (node)
            {
                case JsonArray array:
                    // Each element is projected with the same schema into a new array, since a
                    // node can belong to only one parent.
                    return new JsonArray(array.Select(item => Project(item, schema)).ToArray());
                case JsonObject obj:
                    var projected = new JsonObject();
                    foreach (var (name, subSchema) in schema)
                    {
                        // Keys match case-insensitively, but the output uses the schema's
                        // spelling; for example, schema "UserId" and key "userId" give "UserId".
                        var match = obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
                        // Missing keys and null values are both left out.
                        if (match.Key == null || match.Value == null)
                        {
                            continue;
                        }

                        // Cloned because System.Text.Json nodes cannot have two parents, so
                        // attaching the original node here would throw.
                        var child = match.Value.DeepClone();
                        projected[name] = subSchema == null ? child : Project(child, subSchema);
                    }

                    return projected;
                default:
                    // Scalars pass through as clones, even where the schema names nested fields.
                    return node?.DeepClone();
            }
        }

        static JsonNode ToNode(object value)
        {
            // The runtime type is used, so every property of a derived object is serialized, not
            // only those of the declared type.
            return value == null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), k_SerializerOptions);
        }
    }
}
