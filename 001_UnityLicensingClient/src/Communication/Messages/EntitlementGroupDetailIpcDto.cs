/*
 * Plain settable carrier for one entitlement group's details as they cross the pipe. It holds only
 * text fields and a list of validation errors, and has no logic of its own, so any formatting of
 * dates or codes happens where it is filled.
 */
using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Details of one entitlement group; dates are ISO text, empty when unknown.
    /// </summary>
    public class EntitlementGroupDetailIpcDto
    {
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public string EntitlementGroupId { get; set; }
        public string EntitlementGroupIdHash { get; set; }
        public string StartDate { get; set; }
        public string ExpirationDate { get; set; }
        public string LicenseFilePath { get; set; }
        public string SubscriptionEndDate { get; set; }
        public string UpdateDate { get; set; }
        /// <summary>
        /// Status and the type fields are text rather than enums, so whatever value the producer
        /// sets passes through unchanged.
        /// </summary>
        public string Status { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationSlug { get; set; }
        public string Namespace { get; set; }
        public string SubsGroup { get; set; }
        public string Tag { get; set; }
        public string Type { get; set; }
        public string LicenseType { get; set; }
        /// <summary>
        /// Nullable context is off, so this may be null when nothing sets it.
        /// </summary>
        public List<ValidationErrorIpcDto> ValidationErrors { get; set; }
    }
}
