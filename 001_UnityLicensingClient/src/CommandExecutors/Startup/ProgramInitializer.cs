/*
 * Performs process-wide startup on BaseInitializer's background thread. It disables HTTP activity
 * propagation and arranges for the analytics service to shut down when the initializer is
 * disposed. It logs the environment, client version and OS. It also logs whether a licensing
 * service base URL is configured, and it sends the client start analytics event. Most dependencies
 * are resolved with GetService and checked for null before use.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.CommandExecutors.Startup;

// ReSharper disable once InconsistentNaming
public class ProgramInitializer : BaseInitializer
{
    public ProgramInitializer(
        IServiceProvider serviceProvider,
        ILogger<ProgramInitializer> logger)
        : base(serviceProvider,logger)
    {
            
    }
    protected override void InitializeImpl()
    {
        // Turns off HttpClient's Activity propagation, so outgoing requests from this process do
        // not carry distributed tracing context.
        AppContext.SetSwitch("System.Net.Http.EnableActivityPropagation", false);
            
        var analyticService = ServiceProvider.GetService<AnalyticService>();
        // The analytics shutdown is wrapped as a disposable, so it runs during Dispose after the
        // initialization thread is joined. ShutDown comes before Dispose.
        AddDisposable(DisposableHelper.Disposable(() =>
        {
            analyticService?.ShutDown(2000);
            analyticService?.Dispose();
        }));
            
        var opts = ServiceProvider.GetService<Options>();
        if (opts?.DebugMode == true)
        {
            Logger.LogTrace("Debug mode enabled");
        }

        var runningOptionsService = ServiceProvider.GetService<IRunningOptions>();
        // If no IRunningOptions is registered, the interpolation leaves an empty name in the
        // message.
        Logger.LogInformation($"Running in {runningOptionsService?.CurrentEnvironmentInfo.FullName} mode");

        var servicesConfig = ServiceProvider.GetService<IServicesConfiguration>();
        var licensingServiceConfig = ServiceProvider.GetService<LicensingServiceConfiguration>();
            
        LogClientVersion(opts, servicesConfig, licensingServiceConfig);
            
        LogOSVersion();
    }

    private void LogClientVersion(
        Options opts,
        IServicesConfiguration servicesConfig,
        LicensingServiceConfiguration licensingServiceConfig)
    {
        var assembly = Assembly.GetEntryAssembly();
        var productVersionInformation = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var fileInfo = FileVersionInfo.GetVersionInfo(assembly?.Location);

        if (productVersionInformation is not null)
        {
            Logger.LogInformation($"Client product version: {productVersionInformation.InformationalVersion}");
        }

        var assemblyVersion = assembly?.GetName().Version;
        if (assemblyVersion is not null)
        {
            Logger.LogInformation($"Client assembly version: {assemblyVersion}");
        }

        // The file version is logged only when non-empty, together with the entry assembly's
        // location.
        if (!string.IsNullOrEmpty(fileInfo?.FileVersion))
        {
            Logger.LogInformation($"File version: {fileInfo.FileVersion} ({assembly.Location})");
        }
            
        // The client start analytics event is sent here, after the version lines and with the
        // command-line args and service configs.
        LicensingClientAnalytics.SendClientStartEvent(opts?.Args, servicesConfig?.GetConfigs());
            
        // A non-null LicensingServiceBaseUrl is reported in the log as a closed network.
        if (licensingServiceConfig.LicensingServiceBaseUrl is not null)
        {
            Logger.LogInformation("Closed network detected.");
        }
    }
        
    private void LogOSVersion()
    {
        Logger.LogInformation("Current OS: " + PlatformHelper.RuntimeInfo.OSVersion);
    }
}
