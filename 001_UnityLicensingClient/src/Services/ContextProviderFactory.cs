/*
 * Builds the context provider that describes the current user and machine as a composite of child
 * providers. Their order is fixed: system information always first, then legacy machine bindings,
 * the environment user and the Active Directory user, each added only when its configuration
 * switch allows. The result is also stored in StatefulEntitlementResolver.Instance, so each call
 * replaces the shared context as well as returning it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.LegacyLicense;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.MacOS;

namespace Unity.Licensing.Client.Services;

public static class ContextProviderFactory
{
    public static IContextProvider CreateInstance(ILoggerFactory loggerFactory,
        ClientContextConfiguration clientContextConfiguration, IMacOsCoreWlanService macOsCoreWlanService)
    {
        // macOsCoreWlanService is not checked here, because it is only handed on to the macOS
        // machine bindings.
        if (loggerFactory == null)
            throw new ArgumentNullException(nameof(loggerFactory));
        if (clientContextConfiguration == null)
            throw new ArgumentNullException(nameof(clientContextConfiguration));
        
        var logger = loggerFactory.CreateLogger("ContextProviderFactory");

        var fallbackContext = new CompositeContextProvider();

        fallbackContext.ChildProviders.Add(
            new SystemInformationContextProvider(PlatformHelper.RuntimeInfo)
        );

        if (clientContextConfiguration.UseLegacyMachineBindings)
        {
            fallbackContext.ChildProviders.Add(CreateLegacyMachineBindingsContextProvider(loggerFactory, macOsCoreWlanService));
        }

        if (clientContextConfiguration.UseUserIdentity)
        {
            fallbackContext.ChildProviders.Add(new EnvironmentContextProvider(loggerFactory.CreateLogger<EnvironmentContextProvider>()));

            // Nested under UseUserIdentity, so useActiveDirectory has no effect when
            // useUserIdentity is false.
            if (clientContextConfiguration.UseActiveDirectory)
            {
                // On non-Windows platforms, an enabled Active Directory setting only logs a
                // warning, and no provider is added.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    fallbackContext.ChildProviders.Add(
                        new ActiveDirectoryUserIdentityContextProvider(loggerFactory.CreateLogger<ActiveDirectoryUserIdentityContextProvider>())
                            .WithCaching()
                    );
                }
                else
                {
                    logger.LogWarning("Ignoring Active Directory context provider, not supported on the current platform");
                }
            }
        }
        // LicensingService reads the context from the shared holder.
        StatefulEntitlementResolver.Instance.Context = fallbackContext;
        return fallbackContext;
    }

    static IContextProvider CreateLegacyMachineBindingsContextProvider(ILoggerFactory loggerFactory, IMacOsCoreWlanService macOsCoreWlanService)
    {
        // On a platform other than Windows, Linux or macOS, this stays null and null is passed to
        // the provider.
        ILegacyMachineBindings? legacyMachineBindings = null;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            legacyMachineBindings = new WindowsLegacyMachineBindings();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            legacyMachineBindings = new LinuxLegacyMachineBindings();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            legacyMachineBindings = new OSXLegacyMachineBindings(macOsCoreWlanService, loggerFactory.CreateLogger<OSXLegacyMachineBindings>());
        }

        var logger = loggerFactory.CreateLogger<LegacyMachineBindingsContextProvider>();
        return new LegacyMachineBindingsContextProvider(legacyMachineBindings, logger);
    }
}
