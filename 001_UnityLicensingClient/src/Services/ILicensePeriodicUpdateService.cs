using System;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Refreshes the license files from the licensing web services periodically.
    /// </summary>
    internal interface ILicensePeriodicUpdateService : IDisposable
    {
        void StartLicenseWatch();
    }
}
