/*
 * Collects the HTTP route strings, grouped by area. Each area gives full routes as literals and,
 * under Parts, the same paths split into a base and relative endpoints. The two forms are separate
 * strings, so changing one needs the matching change in the other. Placeholders in braces, such as
 * {leaseToken}, match the names in the Params classes, and ResolveRoute substitutes them into a
 * full route.
 */
using System;

namespace Unity.Licensing.Server.Shared
{
    public static class Routes
    {
        /// <summary>
        /// These are version prefixes only; the routes below spell their version out in full
        /// instead of building on them.
        /// </summary>
        public const string V1Version = "/v1";
        public const string V2Version = "/v2";

        // Generic license server information
        public const string Status = "/v1/status";

        public static class Activation
        {
            public static class Parts
            {
                public const string Base = "/v1/activation";
            }

            public const string Session = "/v1/activation/session";
            public const string License = "/v1/activation/entitlements/license";
        }

        public static class License
        {
            /// <summary>
            /// For example, Base "/v1/license" joined with FloatingLeaseEndpoint gives
            /// "/v1/license/floating/{leaseToken}", the same path as FloatingLease.
            /// </summary>
            public static class Parts
            {
                public const string Base = "/v1/license";
                public const string BaseV2 = "/v2/license";
                public const string FloatingEndpoint = "floating";
                public const string FloatingLeaseEndpoint = "floating/{leaseToken}";
                public const string BorrowEndpoint = "borrow";
                public const string BorrowLeaseEndpoint = "borrow/{leaseToken}";
                public const string AssignedEndpoint = "assigned";
                public const string SyncEndpoint = "sync";
                public const string ServerEndpoint = "server";
            }

            /// <summary>
            /// Query-string names, kept apart from the path placeholders in Params.
            /// </summary>
            public static class QueryParams
            {
                public const string ToolSet = "toolset";
                public const string ValidForDays = "days";
            }

            public static class Params
            {
                /// <summary>
                /// The placeholder name without braces, in the form ResolveRoute expects for
                /// FloatingLease and BorrowLease.
                /// </summary>
                public const string LeaseToken = "leaseToken";
            }

            public const string Floating = "/v1/license/floating";
            public const string FloatingLease = "/v1/license/floating/{leaseToken}";

            // Retrieves a new lease valid after the formerly acquired floating lease has expired
            public const string Borrow = "/v1/license/borrow";

            // Renews a previously acquired borrow lease
            public const string BorrowLease = "/v1/license/borrow/{leaseToken}";

            public const string Assigned = "/v1/license/assigned";

            /// <summary>
            /// Sync exists only as a v2 full route, matching BaseV2 plus SyncEndpoint.
            /// </summary>
            public const string SyncV2 = "/v2/license/sync";
            public const string Server = "/v1/license/server";
        }

        public static class Admin
        {
            public const string AdminStatus = "/v1/admin/status";
            public static class Toolsets
            {
                public static class Parts
                {
                    public const string Base = "/v1/admin/toolsets";
                    public const string ToolsetIdEndpoint = "{toolsetId}";
                }
                public static class Params
                {
                    public const string ToolsetId = "toolsetId";
                }

                public const string ToolsetsBase = "/v1/admin/toolsets";
                public const string ToolsetId = "/v1/admin/toolsets/{toolsetId}";
            }

            public static class AuditReport
            {
                public static class Parts
                {
                    public const string Base = "/v1/admin/audit";
                    /// <summary>
                    /// These endpoints and their full routes end in a slash; ResolveRoute trims it,
                    /// so resolving LicenseUsage gives "/v1/admin/audit/usage/license".
                    /// </summary>
                    public const string LicenseUsageEndpoint = "usage/license/";
                    public const string FloatingUsageEndpoint = "usage/license/floating/";
                    public const string EntitlementsUsageEndpoint = "usage/license/entitlements";
                }

                public static class QueryParams
                {
                    public const string LeaseType = "leaseType";
                }

                public const string LicenseUsage = "/v1/admin/audit/usage/license/";
                public const string FloatingLicenseUsage = "/v1/admin/audit/usage/license/floating/";
                public const string EntitlementsUsage = "/v1/admin/audit/usage/license/entitlements";
            }

            public static class LeaseManagement
            {
                public static class Parts
                {
                    public const string Base = "/v1/admin/lease";
                }

                public static class Params
                {
                    public const string LeaseToken = "leaseToken";
                    /// <summary>
                    /// No route shown here has a {leaseTypes} placeholder, so ResolveRoute has
                    /// nothing to substitute for it.
                    /// </summary>
                    public const string LeaseTypes = "leaseTypes";
                }

                public const string ListActiveLeases = "/v1/admin/lease";
                public const string RevokeActiveLease = "/v1/admin/lease/{leaseToken}";
            }

            public static class Report
            {
                public static class Parts
                {
                    /// <summary>
                    /// Report lists only a Base under Parts; its full routes carry their own
                    /// endpoint segments.
                    /// </summary>
                    public const string Base = "/v1/admin/report";
                }

                public const string EntitlementGroupUsage = "/v1/admin/report/entitlementGroups";
                public const string EntitlementGroupFilter = "/v1/admin/report/entitlementGroupsFilter";
                public const string OverviewReport = "/v1/admin/report/license-overview";
                public const string DownloadLogs = "/v1/admin/report/download-logs";
                public const string ReportLeases = "/v1/admin/report/leases";
                public const string ReportLeasesDownload = "/v1/admin/report/leases/download";
            }
        }

        public static class Audit
        {
            public static class Parts
            {
                public const string Base = "/v1/audit";
                public const string EntitlementsEndpoint = "entitlements";
            }

            public const string Entitlements = "/v1/audit/entitlements";
        }

        public static class Report
        {
            public static class Parts
            {
                public const string Base = "/v1/report";
                public const string FloatingUsageEndpoint = "usage/license/floating";
                public const string AssignedUsageEndpoint = "usage/license/assigned";
            }

            public const string FloatingUsage = "/v1/report/usage/license/floating";
            public const string AssignedUsage = "/v1/report/usage/license/assigned";
        }

        /// <summary>
        /// Replaces every "{routeParam}" in route with routeValue and drops trailing slashes. For
        /// example, FloatingLease with "leaseToken" and "abc" gives "/v1/license/floating/abc".
        /// </summary>
        public static string ResolveRoute(string route, string routeParam, object routeValue)
        {
            // Only route is checked here; a null or blank routeParam is handled below.
            if (route is null)
                throw new ArgumentNullException(nameof(route));

            var routeParameter = ToRouteParameter(routeParam);
            // A blank routeParam leaves the route unchanged apart from the trim, and so does a
            // placeholder that is not in route, since the match is ordinal and case-sensitive.
            var resolvedRoute = routeParameter.Length == 0
                ? route
                : route.Replace(routeParameter, routeValue?.ToString());

            // TrimEnd removes every trailing slash, not just one.
            return resolvedRoute.TrimEnd('/');
        }

        /// <summary>
        /// Private extension that wraps the name in braces, turning "leaseToken" into
        /// "{leaseToken}", and returns an empty string for null or whitespace.
        /// </summary>
        private static string ToRouteParameter(this string parameter)
            => !string.IsNullOrWhiteSpace(parameter) ? $"{{{parameter}}}" : string.Empty;
    }
}
