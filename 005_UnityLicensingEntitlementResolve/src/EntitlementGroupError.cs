/*
 * Only InternalError has an explicit value; every other member is numbered after it in declaration
 * order. Inserting or reordering members therefore changes the numbers of the members that follow.
 * Code that turns a member into a user message must read its Description attribute, because the
 * member name alone holds only the code.
 */
using System.ComponentModel;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Why an entitlement group is not granting its entitlements. Member names are sent as error
    /// codes; the descriptions are the messages shown to users.
    /// </summary>
    public enum EntitlementGroupError
    {
        /// <summary>
        /// Zero, so default(EntitlementGroupError) and any field never set read as InternalError.
        /// </summary>
        [Description("An internal error occurred while loading the license")]
        InternalError = 0,

        [Description("The license file is corrupted or its signature is invalid")]
        LicenseFileCorrupted,

        [Description("Every entitlement group of the license has reached its end date")]
        ValidityEnd,

        [Description("Every entitlement group of the license has passed its update date")]
        UpdateEnd,

        [Description("Every entitlement group of the license starts in the future")]
        ValidityStart,

        [Description("The license has no lease token")]
        EmptyToken,

        [Description("The floating license server is not configured")]
        ServerConnectionFailed,

        [Description("The license lease is not active")]
        InvalidLicenseState,

        /// <summary>
        /// Lease expiry, as distinct from LicenseGroupIsExpired below, which is expiry of the
        /// license itself.
        /// </summary>
        [Description("The license lease has expired")]
        EntitlementNodeHasExpired,

        [Description("The license has expired")]
        LicenseGroupIsExpired,

        [Description("The offline validity period of the license has expired; the license must be updated")]
        LicenseGroupOfflineValidityPeriodIsExpired,

        [Description("The license is not valid yet")]
        LicenseGroupStartInFuture,

        [Description("The license is bound to another machine")]
        LicenseInvalidBindings,

        [Description("The license context does not match the current context")]
        ContextValidationFail
    }
}
