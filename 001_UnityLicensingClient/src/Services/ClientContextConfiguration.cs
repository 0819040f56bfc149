/*
 * Exposes the settings that decide which identity sources describe the current user and machine,
 * each read from the services configuration with a built-in default. The defaults are legacy
 * machine bindings on, user identity on and Active Directory off. The user key default depends on
 * platform and Active Directory, and the machine key is read once and then cached.
 */
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services;

public class ClientContextConfiguration
{
    private readonly IServicesConfiguration m_ServicesConfiguration;

    internal const string UseLegacyMachineBindingsConfigKey = "useLegacyMachineBindings";
    internal const string UseUserIdentityConfigKey = "useUserIdentity";
    internal const string UseActiveDirectoryConfigKey = "useActiveDirectory";
    internal const string ClientContextUserIdentifierConfigKey = "clientContextUserIdentifier";
    internal const string ClientContextMachineIdentifierConfigKey = "clientContextMachineIdentifier";

    /// <summary>
    /// Cache for MachineIdentifierKey. Once filled, later configuration changes are not picked up,
    /// and the internal setter overrides it directly.
    /// </summary>
    internal string? DefaultMachineIdentifierKey;

    public ClientContextConfiguration(IServicesConfiguration configuration)
    {
        m_ServicesConfiguration = configuration;
    }

    public bool UseLegacyMachineBindings => m_ServicesConfiguration.GetConfigurationOrDefault(UseLegacyMachineBindingsConfigKey, true);

    public bool UseUserIdentity => m_ServicesConfiguration.GetConfigurationOrDefault(UseUserIdentityConfigKey, true);
    public bool UseActiveDirectory => m_ServicesConfiguration.GetConfigurationOrDefault(UseActiveDirectoryConfigKey, false);

    private string DefaultUserIdentifierKey
    {
        get
        {
            // Example: on Windows with useActiveDirectory true this gives "ActiveDirectoryUser";
            // on Linux it gives "EnvironmentUser" whatever the setting.
            if (PlatformHelper.RuntimeInfo.IsWindows
                && m_ServicesConfiguration.GetConfigurationOrDefault(UseActiveDirectoryConfigKey, false))
            {
                return "ActiveDirectoryUser";
            }

            return "EnvironmentUser";
        }
    }

    /// <summary>
    /// Not cached: the configuration is read again on every access.
    /// </summary>
    public string UserIdentifierKey => m_ServicesConfiguration.GetConfigurationOrDefault(ClientContextUserIdentifierConfigKey, DefaultUserIdentifierKey);

    public string MachineIdentifierKey
    {
        get => DefaultMachineIdentifierKey ??= m_ServicesConfiguration.GetConfigurationOrDefault(ClientContextMachineIdentifierConfigKey, "Legacy.MachineBinding5");
        internal set => DefaultMachineIdentifierKey = value;
    }
}
