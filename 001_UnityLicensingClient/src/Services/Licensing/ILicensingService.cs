/*
 * Contract for the license server client: acquiring, renewing and releasing floating leases,
 * starting and ending activation sessions, setting the access token and generating session ids.
 * TryInitialize must succeed before any network call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    public interface ILicensingService : IDisposable
    {
        bool TryInitialize(out string errorMessage);
        Task<LicenseLease> AcquireFloatingLease();
        Task<bool> ReleaseFloatingLease(string leaseToken);
        Task<LicenseLease> RenewFloatingLease(string leaseToken);

        Task<Stream> ActivateLicenseSession(string orgId, string sessionId);
        Task<string> DestroyLicenseSession(string sessionId);

        bool TrySetupHttpClientAccessToken(string accessToken = null);
        Guid GenerateSessionId();
    }
}
