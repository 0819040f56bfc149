namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Package enforcer that licenses no package and never updates.
    /// </summary>
    public class NoopPackageEnforcer : IPackageEnforcer
    {
        public bool IsInitialized => true;

        public bool IsPackageLicensed(string packageId) => false;

        public void StartPeriodicUpdates()
        {
        }

        public void Dispose()
        {
        }
    }
}
