using System;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Notifies the connected clients before the offline validity of their licenses ends.
    /// </summary>
    public interface ILicenseOfflineValidityEndingPeriodicNotifierService : IDisposable
    {
        void Start();
    }
}
