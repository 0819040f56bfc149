/*
 * Starts the services the pipe server needs, on BaseInitializer's background thread. The licensing
 * orchestrator is required and is initialized first. The borrow-feature status service starts only
 * when floating licensing is enabled. Each later service is optional and is started only if it is
 * registered. Every resolved service is registered for disposal, and initialization errors are
 * logged without stopping the services that follow.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Analytics;
using Unity.Licensing.Client.Services.Package;

namespace Unity.Licensing.Client.CommandExecutors.Startup;

// ReSharper disable once InconsistentNaming
public class PipeServerInitializer : BaseInitializer
{
    public PipeServerInitializer(
        IServiceProvider serviceProvider,
        ILogger<PipeServerInitializer> logger)
        : base(serviceProvider,logger)
    {
            
    }
    protected override void InitializeImpl()
    {
        Logger.LogDebug("Initializing ILicensingOrchestrator");
        // GetRequiredService throws if no orchestrator is registered, which fails the whole
        // initialization through BaseInitializer.
        var licensingOrchestrator = ServiceProvider.GetRequiredService<ILicensingOrchestrator>();
        // The orchestrator is registered for disposal before TryInitialize, so it is disposed even
        // if its initialization fails.
        AddDisposable(licensingOrchestrator);

        //To avoid locks on services while instantiating the Orchestrator, Initialize needs to be done in another call.
        if(!licensingOrchestrator.TryInitialize(out var error))
        {
            Logger.LogError(error);
        }

        // This check comes after TryInitialize, so it reads the orchestrator state after
        // initialization was attempted.
        if (licensingOrchestrator.IsFloatingLicensingEnabled) //No need to start if not enabled.
        {
            Logger.LogDebug("Initializing IPeriodicBorrowFeatureStatusService");
            // GetService returns null when the service is not registered. AddDisposable ignores
            // null, and the null-conditional skips Start.
            var periodicBorrowFeatureStatusService = ServiceProvider.GetService<IPeriodicBorrowFeatureStatusService>();
            AddDisposable(periodicBorrowFeatureStatusService);
                
            periodicBorrowFeatureStatusService?.Start();
        }
            
        var periodicUpdateService = ServiceProvider.GetService<ILicensePeriodicUpdateService>();
        AddDisposable(periodicUpdateService);
        periodicUpdateService?.StartLicenseWatch();
            
        var offlineValidityEndingPeriodicNotifierService = ServiceProvider.GetService<ILicenseOfflineValidityEndingPeriodicNotifierService>();
        AddDisposable(offlineValidityEndingPeriodicNotifierService);
        offlineValidityEndingPeriodicNotifierService?.Start();
            
        var optOutConfigPeriodicUpdateService = ServiceProvider.GetService<IOptOutConfigPeriodicUpdateService>();
        AddDisposable(optOutConfigPeriodicUpdateService);
        optOutConfigPeriodicUpdateService?.Start();
            
        var packageService = ServiceProvider.GetService<IPackageService>();
        AddDisposable(packageService);
        // The error variable from the orchestrator call is reused here.
        if(packageService is not null && !packageService.TryInitialize(out error))
        {
            Logger.LogError("An error occurred while initializing PACL: " + error);
        }
            
        // The enforcer starts its periodic updates whether or not the package service initialized.
        var packageEnforcer = ServiceProvider.GetService<IPackageEnforcer>();
        AddDisposable(packageEnforcer);
        packageEnforcer?.StartPeriodicUpdates();
    }
}
