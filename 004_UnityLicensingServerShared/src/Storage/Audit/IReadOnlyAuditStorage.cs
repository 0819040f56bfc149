/*
 * Reads stored audits back one page at a time: each method takes a date range and a page index and
 * returns a PagedResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Licensing.Server.Shared.Contracts;
using Unity.Licensing.Server.Shared.Paging;

namespace Unity.Licensing.Server.Shared.Storage.Audit
{
    public interface IReadOnlyAuditStorage
    {
        Task<PagedResult<EntitlementAudit>> RetrieveEntitlementAudits(DateTime rangeStart, DateTime rangeEnd, int pageIndex);
        [Obsolete("Please use RetrieveLeaseAudits instead")]
        Task<PagedResult<FloatingLeaseAudit>> RetrieveFloatingLeaseAudits(DateTime rangeStart, DateTime rangeEnd, int pageIndex);
        /// <summary>
        /// Replaces the obsolete floating-only query with LeaseAudit records and an optional
        /// leaseTypes list that defaults to null.
        /// </summary>
        Task<PagedResult<LeaseAudit>> RetrieveLeaseAudits(DateTime rangeStart, DateTime rangeEnd, int pageIndex, IEnumerable<LeaseType> leaseTypes = null);
    }
}
