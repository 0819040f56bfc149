/*
 * Holds the result of a lease request: its state, the token naming the lease and its expiry, all
 * fixed by the constructor.
 */
using System;

namespace Unity.Licensing.Server.Shared.Contracts
{
    public class LicenseLease
    {
        public LicenseLease(LicenseLeaseState state, string leaseToken, DateTime expirationTime)
        {
            State = state;
            LeaseToken = leaseToken;
            ExpirationTime = expirationTime;
        }

        public LicenseLeaseState State { get; }
        public string LeaseToken { get; }
        public DateTime ExpirationTime { get; }
    }

    /// <summary>
    /// Unknown is the first member and so the default value, so an unset state reads as Unknown.
    /// </summary>
    public enum LicenseLeaseState
    {
        Unknown,
        Created,
        Renewed,
        Revoked,
        Acquired,
        Borrowed,
        NotActivated,
        NotFound
    }
}
