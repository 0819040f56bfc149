/*
 * Declares the calls made to the floating license server. Acquire calls return a LicenseLease,
 * while renew and release take a lease token string.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    /// <summary>
    /// Client of the floating license server: leases, borrows, licensing sessions and remote
    /// entitlements. TryInitialize must succeed before any request.
    /// </summary>
    internal interface IFloatingLicensingService
    {
        bool TryInitialize(out string errorMessage);
        Task<Result<LicenseLease>> AcquireFloatingLease(CancellationToken ct = default);
        Task<Result<int>> CheckBorrowSupportAndMaxDuration(CancellationToken ct = default);
        /// <summary>
        /// Unlike AcquireFloatingLease, this result also carries a code, and the lease length is
        /// given in days.
        /// </summary>
        Task<ResultWithCode<LicenseLease>> AcquireBorrowLease(int days, CancellationToken ct = default);
        Task<Result<LicenseLease>> RenewFloatingLease(string leaseToken, CancellationToken ct = default);
        Task<Result> ReleaseFloatingLease(string leaseToken, CancellationToken ct = default);
        Task<Result> ReleaseBorrowLease(string leaseToken, CancellationToken ct = default);
        /// <summary>
        /// Both this and GetEntitlements hand back the response as a raw Stream, not a parsed
        /// object.
        /// </summary>
        Task<Result<Stream>> ActivateLicenseSession(string orgId, string sessionId, CancellationToken ct = default);
        Task<Result> DestroyLicenseSession(string sessionId, CancellationToken ct = default);
        Task<Result<Stream>> GetEntitlements(CancellationToken ct = default);
        /// <summary>
        /// The access token parameter defaults to null.
        /// </summary>
        Result SetupHttpClientAccessToken(string accessToken = null);
        Guid GenerateSessionId();
    }
}
