using System;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Tells which packages are licensed, from a list refreshed periodically.
    /// </summary>
    public interface IPackageEnforcer : IDisposable
    {
        bool IsInitialized { get; }
        bool IsPackageLicensed(string packageId);
        void StartPeriodicUpdates();
    }
}
