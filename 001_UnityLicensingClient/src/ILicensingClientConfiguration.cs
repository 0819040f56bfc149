/*
 * Read-only timing settings for the client. Update, timeout and polling intervals are TimeSpan
 * values, and the auto-shutdown delay is a double.
 */
using System;

namespace Unity.Licensing.Client
{
    internal interface ILicensingClientConfiguration
    {
        public TimeSpan LicenseUpdateInterval { get; }
        public TimeSpan EditorUpdateLicenseTimeout { get; }
        public TimeSpan EditorResolveEntitlementsTimeout { get; }
        public TimeSpan BorrowFeatureStatusPollingInterval { get; }
        public double AutoShutdownMs { get; }
    }
}
