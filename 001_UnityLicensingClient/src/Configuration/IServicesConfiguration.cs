using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    /// Merged service settings (cached remote file, local file, environment). Initialize must run
    /// before the settings are read.
    /// </summary>
    public interface IServicesConfiguration : IDisposable
    {
        Task Initialize();
        bool TryGetConfiguration<T>(string key, out T value);
        T GetConfigurationOrDefault<T>(string key, T defaultValue);
        IEnumerable<KeyValuePair<string, string>> GetConfigs();
    }
}
