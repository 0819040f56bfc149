/*
 * Reports a batch of entitlement grant decisions as one event, whose entitlementGrants field is a
 * list of GrantItem records. Each GrantItem is copied from an audit item. Its JSON property names
 * equal the nested schema entries, so the serialized items line up with the schema.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client.Audit;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class EntitlementGrantEvent : ClientEventBase
    {
        public const string EventTypeName = "licensing.client.entitlementGrant.v2";

        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("eventId")
                .With("externalCorrelationId")
                .With("operation")
                .With("parentId")
                .With("productAgent")
                .With("ts")
                .WithNested(
                    "entitlementGrants",
                    new AnalyticSchema()
                        .With("entitlementKey")
                        .With("entitlementGroupId")
                        .With("granted")
                        .With("isLicensedPackage"));

        public EntitlementGrantEvent(IEnumerable<GrantItem> grantItems) : base(EventTypeName)
        {
            // AddData receives the sequence exactly as passed; no copy is made here, so a lazy
            // query stays lazy.
            AddData("entitlementGrants", grantItems);
        }

        public class GrantItem
        {
            /// <summary>
            /// Lets an item be created empty and then filled through its setters.
            /// </summary>
            public GrantItem()
            {
            }
            
            /// <summary>
            /// Maps the audit fields one to one: the two identifiers become entitlementKey and
            /// entitlementGroupId, and the audit Result becomes granted.
            /// </summary>
            public GrantItem(AuditItem auditItem)
            {
                EntitlementKey = auditItem.EntitlementIdentifier;
                EntitlementGroupId = auditItem.EntitlementGroupIdentifier;
                Granted = auditItem.Result;
                IsLicensedPackage = auditItem.IsLicensedPackage;
            }
            
            /// <summary>
            /// Each of these names equals one of the nested schema keys in EventSchema.
            /// </summary>
            [JsonPropertyName("entitlementKey")]
            public string EntitlementKey { get; set; }
            [JsonPropertyName("entitlementGroupId")]
            public string EntitlementGroupId { get; set; }
            [JsonPropertyName("granted")]
            public bool Granted { get; set; }
            [JsonPropertyName("isLicensedPackage")]
            public bool IsLicensedPackage { get; set; }
        }
    }
}
