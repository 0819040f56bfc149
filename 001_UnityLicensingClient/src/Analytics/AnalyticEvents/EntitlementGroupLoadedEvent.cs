/*
 * Describes an entitlement group when it is loaded or changes. It records the license file,
 * identifier, validity window, license type, product, validation errors and the reason for the
 * event. Some fields are added every time. The organization id, item component key and the three
 * dates are added only when present. An absent optional field is left out of the data rather than
 * stored as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Analytics;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class EntitlementGroupLoadedEvent : ClientEventBase
    {
        public const string EventTypeName = "licensing.client.entitlementGroupLoaded.v2";

        /// <summary>
        /// Key names passed to AddData; each one matches an entry in EventSchema.
        /// </summary>
        private const string k_KeyLicenseFileName = "licenseFileName";
        private const string k_KeyEntitlementGroupId = "entitlementGroupId";
        private const string k_KeyValidFrom = "validFrom";
        private const string k_KeyValidTo = "validTo";
        private const string k_KeyValidationErrors = "validationErrors";
        private const string k_KeyProductName = "productName";
        private const string k_KeyReason = "reason";
        private const string k_KeyItemComponentKey = "itemComponentKey";
        private const string k_KeyOrganizationId = "organizationId";
        private const string k_KeyLicenseType = "licenseType";
        private const string k_KeyUpdateDate = "updateDate";

        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("entitlementGroupId")
                .With("eventId")
                .With("licenseFileName")
                .With("licenseType")
                .With("parentId")
                .With("productName")
                .With("reason")
                .With("ts")
                .With("updateDate")
                .With("validFrom")
                .With("validTo")
                .With("validationErrors")
                .With("externalCorrelationId")
                .With("operation")
                .With("productAgent")
                .With("organizationId")
                .With("itemComponentKey");
        public EntitlementGroupLoadedEvent(
            string licenseFileName,
            string entitlementGroupId,
            IEnumerable<EntitlementGroupError> validationErrors,
            DateTime? validFrom,
            DateTime? validTo,
            LicenseType? licenseType,
            string productName,
            EntitlementGroupChangeReason reason,
            string orgId = "",
            DateTime? updateDate = default,
            string itemComponentKey = "" ) : base(EventTypeName)
        {
            AddData(k_KeyLicenseFileName, licenseFileName);
            AddData(k_KeyEntitlementGroupId, entitlementGroupId);
            // Errors are turned into strings and copied into an array at once, so later changes to
            // the source do not change the event. A null sequence throws here, and
            // LicensingClientAnalytics passes an empty sequence instead of null.
            AddData(k_KeyValidationErrors, validationErrors.Select(e => e.ToString()).ToArray());
            // "G" gives the enum member name, so a Feature license is recorded as "Feature". A
            // missing license type is still added, with a null value.
            AddData(k_KeyLicenseType, licenseType?.ToString("G"));
            AddData(k_KeyProductName, productName);
            // reason is a non-nullable enum, so this key is always present.
            AddData(k_KeyReason, reason.ToString("G"));
            // A null and an empty organization id are treated alike: both leave organizationId
            // out.
            if (!string.IsNullOrEmpty(orgId))
            {
                AddData(k_KeyOrganizationId, orgId);
            }

            if (!string.IsNullOrEmpty(itemComponentKey))
            {
                AddData(k_KeyItemComponentKey, itemComponentKey);
            }

            // Dates are converted with the ToUnixTimeMilliseconds extension, and a null date
            // leaves its key out entirely.
            if (updateDate.HasValue)
            {
                AddData(k_KeyUpdateDate, updateDate.Value.ToUnixTimeMilliseconds());
            }

            if (validFrom.HasValue)
            {
                AddData(k_KeyValidFrom, validFrom.Value.ToUnixTimeMilliseconds());
            }

            if (validTo.HasValue)
            {
                AddData(k_KeyValidTo, validTo.Value.ToUnixTimeMilliseconds());
            }
        }
    }
}
