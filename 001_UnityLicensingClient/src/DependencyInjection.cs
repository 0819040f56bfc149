/*
 * Registers the licensing client's services in a Microsoft.Extensions.DependencyInjection
 * container and builds its layered configuration. ConfigureServices always adds the shared
 * services first: options, console writer, log4net logging, file system, configuration, context
 * provider, analytics and machine id. It then adds the services for one command, chosen by the
 * first true flag on Options, or the full license server set when no flag is set. Most
 * registrations are factories or types that run only when first resolved, and several helpers are
 * called from more than one place, so the same service type can be registered more than once. HTTP
 * services are typed clients whose message handlers, plus a Polly retry policy on some clients,
 * are added in a set order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Unity.Licensing.Client.Analytics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Polly;
using System.Reflection;
using System.Linq;
using Microsoft.Extensions.Configuration.Json;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Platform.Permissions;
using Unity.Licensing.Client.Services.Analytics;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.Ipc;
using Unity.Licensing.Platform.MacOS;
using Unity.Licensing.Analytics;
using Unity.Licensing.Genesis;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Communication.Notifications;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Infrastructure;
using Unity.Licensing.Client.CommandExecutors;
using Unity.Licensing.Client.CommandExecutors.Startup;
using Unity.Licensing.Client.Services.EntitlementResolverUpdateHandlers;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Platform;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Platform.FileSystem;
using Unity.ProxyHelper;
using Unity.Licensing.Logging.Log4Net;
using Unity.Licensing.Infrastructure.FileSystem;
using AnalyticEvents = Unity.Licensing.Client.Analytics.AnalyticEvents;

namespace Unity.Licensing.Client
{
    public static partial class DependencyInjection
    {
        /// <summary>
        /// Uses a default ServiceProviderOptions, so scope validation and build-time validation
        /// stay off. A registration that cannot be satisfied surfaces only when that service is
        /// first resolved, not here.
        /// </summary>
        public static ServiceProvider BuildServiceProviderSafely(this IServiceCollection services)
        {
            var options = new ServiceProviderOptions();
            return services.BuildServiceProvider(options);
        }

        /// <summary>
        /// Options, IRunningOptions and the TextWriter are registered as ready-made instances.
        /// Every other entry is a type or a factory, resolved later from the built provider, so the
        /// order of these calls does not decide what gets constructed first.
        /// </summary>
        internal static IServiceCollection ConfigureSharedServices(this IServiceCollection services, TextWriter consoleOut, Options options)
        {
            // Built here rather than registered as a type so that the same object is both stored
            // as the IRunningOptions singleton and passed to AddLogging during registration.
            IRunningOptions runningOptions = new RunningOptions(options.DisableFileWatcher, options.CloudEnvironment);

            return services
                .AddSingleton<Options>(options)
                .AddSingleton<IRunningOptions>(runningOptions)
                .AddSingleton<TextWriter>(consoleOut)
                .AddLogging(options.DebugMode, runningOptions)
                .AddSingleton<ICredentials, ProxyHelperCredentials>()
                .AddContextProvider()
                .AddSingleton<GetCurrentUtcDateTime>(p => IFileSystem.DefaultGetCurrentUtcDateTime)
                .AddSingleton<IFileSystem, Unity.Licensing.Platform.FileSystem.FileSystem>()
                .AddSingleton<IPlatformPermissionService, PlatformPermissionService>()
                .AddPermissionService()
                .AddSingleton<IRuntimeInfo, RuntimeInfo>()
                .AddClientConfiguration()
                .AddCertificateStore()
                .AddLicensingClientAnalytics()
                .AddSingleton<MachineIdGenerator>(p => CreateMachineIdGenerator(p))
                .AddSingleton<IPeriodicTimerFactory, PeriodicTimerFactory>()
                .AddSingleton<ProgramInitializer>()
                .AddTransient<Program>();
        }

        /// <summary>
        /// The machine id is computed from the context provider, resolved when it is first needed.
        /// </summary>
        private static MachineIdGenerator CreateMachineIdGenerator(IServiceProvider provider)
            => new MachineIdGenerator(provider.GetRequiredService<IRuntimeInfo>(), () => provider.GetService<IContextProvider>());

        /// <summary>
        /// The platform attribute makes the analyzer warn about unguarded callers;
        /// AddContextProvider calls this only after an IsOSPlatform(OSX) check.
        /// </summary>
        [SupportedOSPlatform("MacOS")]
        public static IServiceCollection AddMacOsCoreWlanService(this IServiceCollection services)
            => services.AddSingleton<IMacOsCoreWlanService, MacOsCoreWlanService>();

        /// <summary>
        /// Default mode when no command flag is set: PipeServerExecutor becomes the IExecutor and
        /// the pipe servers, periodic services, audits and resolver handlers are added. Several
        /// helpers here register the same types again (AddServiceConfiguration,
        /// AddEntitlementResolverProvider and AddGenesisLicensingService are each reached more than
        /// once), so a single GetService returns the last descriptor, while an IEnumerable resolve
        /// would return one instance per descriptor. Both resolver update handlers share one
        /// service type and are resolved as a sequence in the order they are added.
        /// </summary>
        public static IServiceCollection ConfigureLicenseServer(this IServiceCollection services, Options opts)
            => services
                .AddTransient<IExecutor, PipeServerExecutor>()
                .AddServiceConfiguration()
                .AddFloatingLicensingService()
                .AddGenesisClientWithLogging()
                .AddPackageService()
                .AddSingleton<PipeServerInitializer>()
                .AddEntitlementResolverProvider()
                .AddResolverUpdateHandlerForReturnNonCompliancePersonalLicense()
                .AddResolverUpdateHandlerForSendAnalyticsAndNotifications()
                .AddEntitlementAudits()
                .AddReplicationService()
                .AddSingleton<ILicenseLoader, LicenseLoader>()
                .AddSingleton<IReturnEntitlementGroupService, ReturnEntitlementGroupService>()
                .AddGenesisLicensingService()
                .AddLicenseFileCleaner()
                .AddLicensingOrchestrator()
                .AddPackageEnforcer()
                .AddMultiClientPipeServer()
                .AddManualLicenseActivationService()
                .AddNotificationsPipeServer()
                .AddLicensePeriodicUpdateService()
                .AddPeriodicBorrowFeatureStatusService()
                .AddLicensingClientState()
                .AddOptOutConfigPeriodicUpdateService();

        /// <summary>
        /// Adds rather than replaces, so this handler is added alongside any other
        /// IEntitlementResolverProviderUpdateHandler already registered.
        /// </summary>
        public static IServiceCollection AddResolverUpdateHandlerForReturnNonCompliancePersonalLicense(this IServiceCollection services)
        {
            services
                .AddSingleton<IEntitlementResolverProviderUpdateHandler, ReturnNonCompliancePersonalLicenseHandler>();

            return services;
        }

        /// <summary>
        /// Registered after the non-compliance handler in ConfigureLicenseServer, so it comes
        /// second when the handlers are resolved as an IEnumerable.
        /// </summary>
        public static IServiceCollection AddResolverUpdateHandlerForSendAnalyticsAndNotifications(this IServiceCollection services)
        {
            services
                .AddSingleton<IEntitlementResolverProviderUpdateHandler, SendAnalyticsAndNotificationsHandler>();

            return services;
        }

        /// <summary>
        /// The flags are tested in a fixed order and each branch returns at once, so the order sets
        /// precedence. For example, with both ExecutePackageCommand and ShowContext true, only the
        /// package command branch runs and ShowContextCommandExecutor is never registered.
        /// </summary>
        public static IServiceCollection ConfigureServices(this IServiceCollection services, Options opts, TextWriter consoleOut)
        {
            services.ConfigureSharedServices(consoleOut, opts);

            // The licensing command attaches the console HTTP handler to the floating licensing
            // client, so its requests appear on the console as well as in the log.
            if (opts.ExecuteLicensingCommand)
            {
                return services
                    .AddFloatingLicensingService(addConsoleLogger: true)
                    .AddReplicationService()
                    .AddEntitlementResolverProvider()
                    .AddGenesisLicensingService()
                    .AddTransient<IExecutor, LicensingCommandExecutor>();
            }
            // Only the package service, with its console handler, is added on top of the shared
            // services.
            if (opts.ExecutePackageCommand)
            {
                return services
                    .AddPackageService(addConsoleLogger: true)
                    .AddTransient<IExecutor, PackageCommandExecutor>();
            }
            // The context provider already comes from the shared services, so only the service
            // configuration is added here.
            if (opts.ShowContext)
            {
                return services
                    .AddServiceConfiguration()
                    .AddTransient<IExecutor, ShowContextCommandExecutor>();
            }
            // AddGenesisClientWithLogging supplies the IGenesisClient that the
            // GenesisLicensingService factory requests with GetRequiredService.
            if (opts.ExecuteGenesisLicensingCommand)
            {
                return services
                    .AddServiceConfiguration()
                    .AddEntitlementResolverProvider()
                    .AddGenesisLicensingService()
                    .AddGenesisClientWithLogging()
                    .AddTransient<IExecutor, GenesisLicensingCommandExecutor>();
            }
            // AddManualLicenseActivationService already calls AddGenesisLicensingService, so the
            // next call registers it a second time. Either registration resolves to the same
            // factory.
            if (opts.ExecuteLicenseActivationCommand)
            {
                return services
                    .AddServiceConfiguration()
                    .AddManualLicenseActivationService()
                    .AddEntitlementResolverProvider()
                    .AddGenesisLicensingService()
                    .AddGenesisClientWithLogging()
                    .AddTransient<IExecutor, ManualLicenseActivationCommandExecutor>();
            }
            // Sync only needs the floating licensing and replication clients. Neither one adds the
            // entitlement resolver.
            if (opts.SyncEntitlements)
            {
                return services
                    .AddFloatingLicensingService(addConsoleLogger: true)
                    .AddReplicationService()
                    .AddTransient<IExecutor, SyncEntitlementsCommandExecutor>();
            }
            // Either flag selects the same executor, so showing all entitlements and showing the
            // default set share one registration.
            if (opts.ShowEntitlements || opts.ShowAllEntitlements)
            {
                return services
                    .AddServiceConfiguration()
                    .AddEntitlementResolverProvider()
                    .AddTransient<IExecutor, ShowEntitlementsCommandExecutor>();
            }

            // No command flag matched, so the process runs as the long-lived license server.
            return services.ConfigureLicenseServer(opts);
        }

        /// <summary>
        /// Must be called on a built provider. Resolving IConfiguration here runs its factory,
        /// which reads the JSON files and environment variables.
        /// </summary>
        public static void SetHttpClientDefaultProxyCredentials(this IServiceProvider provider)
        {
            var configuration = provider.GetService<IConfiguration>();
            // The key defaults to false when it is absent. Only a true value changes the
            // process-wide default proxy credentials, which then apply to every HttpClient that
            // uses HttpClient.DefaultProxy.
            if (configuration.GetValue("enableProxyAutoconfig", false))
            {
                var credentials = provider.GetRequiredService<ICredentials>();
                HttpClient.DefaultProxy.Credentials = credentials;
            }
        }

        /// <summary>
        /// Registers IConfiguration as a factory, so the configuration sources are read on first
        /// resolve. That factory needs ILoggerFactory, which the shared services register through
        /// AddLogging.
        /// </summary>
        public static IServiceCollection AddClientConfiguration(this IServiceCollection services)
        {
            services.AddSingleton<IConfiguration>(p =>
                {
                    return
                        BuildClientConfiguration(
                            p.GetService<IFileSystem>(),
                            p.GetService<IRunningOptions>(),
                            p.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(DependencyInjection).FullName));
                })
                .AddSingleton<IConfigurationLoader, ClientConfigurationLoader>()
                .AddHttpClient<IConfigurationLoader, ClientConfigurationLoader>(client =>
                {
                    // Caps each configuration loader request at five seconds. No retry policy is
                    // attached to this client.
                    client.Timeout = TimeSpan.FromSeconds(5);
                })
                .AddHttpMessageHandler<LoggingHttpHandler<ClientConfigurationLoader>>();

            services.AddSingleton<ClientContextConfiguration>();
            services.AddSingleton<IServicesConfiguration, ServicesConfiguration>();
            // Message handlers used with AddHttpMessageHandler are registered as transient,
            // because the client factory builds a fresh handler pipeline for each handler
            // lifetime.
            services.AddTransient<LoggingHttpHandler<ClientConfigurationLoader>>();
            services.AddSingleton<IBatchedRemoteAuditServiceConfiguration, BatchedRemoteAuditServiceConfiguration>();


            return services;
        }

        /// <summary>
        /// Later sources override earlier ones for the same key: the cached remote services file,
        /// then the local services file, then UNITY_LICENSING_-prefixed environment variables, then
        /// the in-memory values. The prefix is stripped, so
        /// UNITY_LICENSING_licensingDisableAnalytics=false sets licensingDisableAnalytics and
        /// overrides both JSON files.
        /// </summary>
        public static IConfigurationBuilder AddClientConfiguration(this IConfigurationBuilder configurationBuilder, IFileSystem fileSystem,
            IRunningOptions runningOptions, ILogger logger)
        {
            // This only logs the setting. Both JSON sources below are added without
            // reloadOnChange.
            if (runningOptions.DisableFileWatcher)
            {
                logger.LogInformation("Auto reload of license and config files on changed event is disabled");
            }

            // The cached file path depends on the current environment name, so each cloud
            // environment reads its own cached remote configuration.
            var remoteServicesConfigurationFile =
                UnityPaths.GetCachedRemoteServicesConfigurationFilePath(runningOptions.CurrentEnvironmentInfo.Name);
            // Both JSON files are optional, so a missing file adds no keys and is not an error.
            // currentEnvironment is added in memory after the file and environment sources, so
            // those sources cannot override it.
            var configBuilder = configurationBuilder
                .AddJsonFile(remoteServicesConfigurationFile, optional: true)
                .AddJsonFile(UnityPaths.ServicesConfigurationFile, optional: true)
                .AddEnvironmentVariables("UNITY_LICENSING_")
                .AddInMemoryCollection(new Dictionary<string, string>(){{ "currentEnvironment", runningOptions.CurrentEnvironmentInfo.FullName }})
                .SetFileLoadExceptionHandler(context =>
                {
                    // Both exception levels are null-conditional, so a missing exception or inner
                    // exception leaves that part of the message empty instead of throwing inside
                    // the handler.
                    var exceptionString =
                        $"Exception: {context.Exception?.Message}, error:{context.Exception?.InnerException?.Message}";
                    var errorMessage =
                        $"Loading of config failed, File:{context.Provider.Source.Path}, {exceptionString}";
                    logger.LogWarning(errorMessage);
                    Console.WriteLine(errorMessage);
                    // A load failure is reported three ways: logger warning, console line and a
                    // static analytics call with the file path.
                    LicensingClientAnalytics.SendConfigurationError(context.Provider.Source.Path, exceptionString);
                    context.Ignore = true;
                });
            
            // Any non-empty TestingEnvironment value adds one more source after all the others, so
            // it overrides any licensingDisableAnalytics value from the files or environment
            // variables.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TestingEnvironment")))
            {
                configBuilder.AddInMemoryCollection(new Dictionary<string, string>
                {
                    { "licensingDisableAnalytics", "true" }
                });
            }

            return configBuilder;
        }

        /// <summary>
        /// Initialize the Genesis client for making external requests, with Http Logging.
        /// </summary>
        public static IServiceCollection AddGenesisClientWithLogging(this IServiceCollection services)
        {
            // The two handler types are registered as transient before they are attached to the
            // Genesis client's pipeline below.
            services.AddTransient<LoggingHttpHandler<GenesisClient>>()                
                .AddTransient<AnalyticHttpHandler<GenesisClient>>()                
                .AddGenesisClientFromConfig(builder =>
                {
                    // Handlers run in the order they are added, so the analytic handler is
                    // outermost: it sees each request first and each response last.
                    builder.AddHttpMessageHandler<AnalyticHttpHandler<GenesisClient>>();
                    // The logging handler is inner, next to the primary handler, so it sees the
                    // request as the analytic handler passes it on.
                    builder.AddHttpMessageHandler<LoggingHttpHandler<GenesisClient>>();
                });

            // A singleton, so the credential choice is made once, on first resolve, and holds for
            // the life of the provider.
            services.AddSingleton<IGenesisClient>(p =>
            {
                var options = p.GetService<Options>();
                IGenesisClient genesisClient = null;
                var genesisClientFactory = p.GetService<IGenesisClientFactory>();
                // Precedence is access token, then username and password, then the token cache.
                // With a token and a username both set, the token wins. With only a username set,
                // the check below fails and the token cache is used.
                if (options.AccessToken != null)
                {
                    genesisClient = genesisClientFactory.CreateFromToken(options.AccessToken);
                }
                else if (options.Username != null && options.Password != null)
                {
                    genesisClient = genesisClientFactory.CreateFromLogin(options.Username, options.Password);
                }
                else
                {
                    genesisClient = genesisClientFactory.CreateFromTokenCache();
                }
                return genesisClient;
            });
            return services;
        }

        /// <summary>
        /// <see cref="ILicensePublicKeyCertificateStore"/>
        /// </summary>
        public static IServiceCollection AddCertificateStore(this IServiceCollection services)
            => services.AddSingleton<ILicensePublicKeyCertificateStore, LicensePublicKeyCertificateStore>();

        /// <summary>
        /// The correlation id is created once, when services are registered, and the closures below
        /// capture it. The pre-init capture, the common header and the analytic builder therefore
        /// all carry the same id for the whole process.
        /// </summary>
        public static IServiceCollection AddLicensingClientAnalytics(this IServiceCollection services)
        {
            var correlationId = ActivityTraceId.CreateRandom();
            // Runs at registration time, before any provider exists, with the same source name and
            // correlation id that the builder is given below.
            AnalyticService.SetupCaptureActivitiesBeforeInit("Licensing.Client", correlationId);
            services.AddAnalytics((x, p) =>
            {
                // The header is built on first use, not when analytics is configured. That is when
                // IRunningOptions and MachineIdGenerator are resolved and the machine id is
                // computed, and Lazy makes this happen once.
                var commonHeader = new Lazy<AnalyticHeader>(() =>
                {
                    // The version is the ProductVersion read from the entry assembly's file on
                    // disk, which is separate from ClientConst.Version passed below.
                    var clientVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
                    // User agent precedence: the UNITY_LICENSING_USER_AGENT environment variable,
                    // then the CI marker when IsBuildCi is true, then the product name.
                    var userAgent = Environment.GetEnvironmentVariable("UNITY_LICENSING_USER_AGENT") ?? (LicensingClientAnalytics.IsBuildCi ? "CI.Unity.BuildMachine" : ClientConst.ProductName);

                    var clientHeader = new ClientAnalyticHeader(correlationId.ToString(), p.GetService<IRunningOptions>().CurrentEnvironmentInfo.FullName, ClientConst.Version.ToString(), p.GetService<MachineIdGenerator>().GetMachineId(), RuntimeInformation.RuntimeIdentifier, clientVersion);
                    clientHeader.AddUserAgent(userAgent);
                    clientHeader.AddCiEnvironmentVariables();
                    return clientHeader;
                });

                // Analytics gets its own configuration, built over the client IConfiguration with
                // three keys renamed. A licensingDisableAnalytics=true from any client source,
                // including the TestingEnvironment override, shows up under the mapped analytics
                // key. The opt-out exempt set holds the same ten event names that receive schemas
                // in AddLicensingClientAnalyticSchemas.
                return x
                    .WithSourceName("Licensing.Client")
                    .WithConfiguration(new ConfigurationBuilder().AddConfigurationToMappedKey(
                        new MappedKeyConfigurationSource(p.GetService<IConfiguration>())
                            .AddMapping("licensingDisableAnalytics", "Analytics::IsDisabled")
                            .AddMapping("optOutAnalyticsCache", "Analytics::OptOut")
                            .AddMapping("analyticsExportUrl", AnalyticConfiguration.BigQueryExportUrlConfigKey)).Build())
                    .WithCommonHeader(commonHeader)
                    .WithCorrelationId(correlationId)
                    .WithOptOutExemptList(new HashSet<string>{
                        "licensing.client.clientStarted.v1", "licensing.client.ipcStartListening.v1",
                        "licensing.client.clientRunning.v1", "licensing.client.ipcConnection.v2",
                        "licensing.client.ipcRequest.v1", "licensing.client.cliCommand.v1", "licensing.client.error.v1", "licensing.client.backgroundTask.v1", "licensing.client.entitlementGroupLoaded.v2", "licensing.client.entitlementGrant.v2"})
                    .AddLicensingClientAnalyticSchemas()
                    .WithBigQueryProcessor();
            })
            .AddSingleton<IOptOutStatusProvider>(p => new OptOutStatusProvider(p.GetService<ILogger<OptOutStatusProvider>>(), p.GetRequiredService<IGenesisClient>()));
            // The IOptOutStatusProvider factory above resolves IGenesisClient with
            // GetRequiredService, so resolving that provider throws unless a Genesis client
            // registration such as AddGenesisClientWithLogging has been added.
            return services;
        }

        /// <summary>
        /// Binds each versioned event name to its schema object. The names must match the strings
        /// used in the opt-out exempt set.
        /// </summary>
        public static AnalyticBuilder AddLicensingClientAnalyticSchemas(this AnalyticBuilder analyticBuilder)
        {
            return analyticBuilder
                .WithEventSchema("licensing.client.entitlementGrant.v2", AnalyticEvents.EntitlementGrantEvent.EventSchema)
                .WithEventSchema("licensing.client.clientRunning.v1", AnalyticEvents.ClientProcessSpan.EventSchema)
                .WithEventSchema("licensing.client.backgroundTask.v1", AnalyticEvents.BackgroundProcessSpan.EventSchema)
                .WithEventSchema("licensing.client.cliCommand.v1", AnalyticEvents.ClientCliCommandSpan.EventSchema)
                .WithEventSchema("licensing.client.error.v1", AnalyticEvents.ClientErrorEvent.EventSchema)
                .WithEventSchema("licensing.client.clientStarted.v1", AnalyticEvents.ClientStartEvent.EventSchema)
                .WithEventSchema("licensing.client.entitlementGroupLoaded.v2", AnalyticEvents.EntitlementGroupLoadedEvent.EventSchema)
                .WithEventSchema("licensing.client.ipcConnection.v2", AnalyticEvents.IpcConnectionSpan.EventSchema)
                .WithEventSchema("licensing.client.ipcRequest.v1", AnalyticEvents.IpcRequestSpan.EventSchema)
                .WithEventSchema("licensing.client.ipcStartListening.v1", AnalyticEvents.IpcStartListeningEvent.EventSchema);
        }

        /// <summary>
        /// The timeout is read from LicensingServiceConfiguration each time a client instance is
        /// configured. HttpClient.Timeout covers the whole send, so it also bounds the retries and
        /// their delays.
        /// </summary>
        public static IServiceCollection AddFloatingLicensingService(this IServiceCollection services, bool addConsoleLogger = false)
        {
            services.AddTransient<LoggingHttpHandler<FloatingLicensingService>>();
            services.AddTransient<AnalyticHttpHandlerWithMachineId<FloatingLicensingService>>();
            services.AddTransient<HeaderHttpHandler>();
            services.AddSingleton<LicensingServiceConfiguration>();

            // Pipeline, from outermost: header handler, retry policy, analytic handler, logging
            // handler, then the optional console handler. The transient-error policy retries
            // network failures, 5xx and 408 responses after 100 ms and then 1 s, so one call makes
            // at most three attempts, and every handler inside the policy runs once per attempt.
            var clientBuilder = services.AddHttpClient<IFloatingLicensingService, FloatingLicensingService>((serviceProvider, client) =>
            {
                var configuration = serviceProvider.GetService<LicensingServiceConfiguration>();
                client.Timeout = configuration.LicensingServiceTimeout;
            })
                // Outside the retry policy, so a retried request does not get a second header.
                .AddHttpMessageHandler<HeaderHttpHandler>()
                .AddTransientHttpErrorPolicy(builder => builder.WaitAndRetryAsync(
                    new[]
                    {
                        TimeSpan.FromMilliseconds(100),
                        TimeSpan.FromSeconds(1)
                    }))
                .AddHttpMessageHandler<AnalyticHttpHandlerWithMachineId<FloatingLicensingService>>()
                .AddHttpMessageHandler<LoggingHttpHandler<FloatingLicensingService>>();

            // Added last, so the console handler is innermost and sees every retried attempt.
            if(addConsoleLogger)
            {
                services.AddTransient<HttpConsoleHandler>();
                clientBuilder.AddHttpMessageHandler<HttpConsoleHandler>();
            }

            return services;
        }

        /// <summary>
        /// Unlike the floating licensing client, this client sets no timeout, so HttpClient's
        /// default of 100 seconds applies. It has no HeaderHttpHandler either.
        /// </summary>
        public static IServiceCollection AddPackageService(this IServiceCollection services, bool addConsoleLogger = false)
        {
            services.AddServiceConfiguration()
                .AddSingleton<PackageServiceConfiguration>()
                .AddTransient<AnalyticHttpHandler<PackageService>>()
                .AddTransient<LoggingHttpHandler<PackageService>>()
                // Package Xml Reader Type Registrations
                .AddSingleton<PackagesXmlSchemaValidator>()
                .AddSingleton<IPackagesXmlReader, PackagesXmlReader>();

            // The primary handler explicitly allows redirects. The retry policy again allows up to
            // three attempts (100 ms, then 1 s), and the analytic and logging handlers inside it
            // run on each attempt.
            var clientBuilder = services.AddHttpClient<IPackageService, PackageService>()
                .ConfigurePrimaryHttpMessageHandler(() => {
                return new HttpClientHandler() { AllowAutoRedirect = true };
                })
                .AddTransientHttpErrorPolicy(builder => builder.WaitAndRetryAsync(
                    new[]
                    {
                        TimeSpan.FromMilliseconds(100),
                        TimeSpan.FromSeconds(1)
                    }))
                .AddHttpMessageHandler<AnalyticHttpHandler<PackageService>>()
                .AddHttpMessageHandler<LoggingHttpHandler<PackageService>>();

            // Console output is added innermost, after the retry policy, as in the floating
            // licensing client.
            if (addConsoleLogger)
            {
                services.AddTransient<HttpConsoleHandler>();
                clientBuilder.AddHttpMessageHandler<HttpConsoleHandler>();
            }

            return services;
        }

        /// <summary>
        /// An alternative binding for IPackageService. When both are registered, a single resolve
        /// returns whichever was registered last.
        /// </summary>
        public static IServiceCollection AddNoopPackageService(this IServiceCollection services)
        {
            return services.AddSingleton<IPackageService, NoopPackageService>();
        }

        /// <summary>
        /// LicensingServiceConfiguration is registered here too, so replication works in branches
        /// that do not call AddServiceConfiguration.
        /// </summary>
        public static IServiceCollection AddReplicationService(this IServiceCollection services)
        {
            services.AddReplicationServiceClient();
            return services.AddSingleton<LicensingServiceConfiguration>();
        }

        /// <summary>
        /// No retry policy is attached, so each handler runs once per request. The order, from
        /// outermost, is analytic, logging, header. The builder is returned so callers can add more
        /// handlers.
        /// </summary>
        public static IHttpClientBuilder AddReplicationServiceClient(this IServiceCollection services)
        {
            return services.AddTransient<LoggingHttpHandler<ReplicationService>>()
                .AddTransient<AnalyticHttpHandlerWithMachineId<ReplicationService>>()
                .AddTransient<HeaderHttpHandler>()
                .AddHttpClient<IReplicationService, ReplicationService>()
                .AddHttpMessageHandler<AnalyticHttpHandlerWithMachineId<ReplicationService>>()
                .AddHttpMessageHandler<LoggingHttpHandler<ReplicationService>>()
                .AddHttpMessageHandler<HeaderHttpHandler>();
        }

        public static IServiceCollection AddServiceConfiguration(this IServiceCollection services)
        {
            services.AddSingleton<LicensingServiceConfiguration>();
            services.AddSingleton<ILicensingClientConfiguration, LicensingClientConfiguration>();
            return services;
        }

        public static IServiceCollection AddLicenseFileCleaner(this IServiceCollection services)
        {
            services.AddSingleton<InactiveLicenseFileCleaner>();
            return services;
        }

        public static IServiceCollection AddLicensingOrchestrator(this IServiceCollection services)
        {
            services.AddSingleton<ILicensingOrchestrator, LicensingOrchestrator>();
            return services;
        }

        /// <summary>
        /// On macOS the CoreWlan service is registered first. On other platforms it is not, so the
        /// factory's GetService call returns null for it.
        /// </summary>
        public static IServiceCollection AddContextProvider(this IServiceCollection services)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                services.AddMacOsCoreWlanService();
            }

            // Resolving Singleton IContextProvider
            services.AddSingleton<IContextProvider>(p =>
            {
                // The factory runs on first resolve, including the deferred lookup inside
                // MachineIdGenerator. ClientContextConfiguration comes from
                // AddClientConfiguration, and GetService returns null if it is missing.
                return ContextProviderFactory.CreateInstance(p.GetRequiredService<ILoggerFactory>(),
                    p.GetService<ClientContextConfiguration>(),
                    p.GetService<IMacOsCoreWlanService>());
            });
            return services;
        }

        public static IServiceCollection AddPackageEnforcer(this IServiceCollection services)
        {
            services.AddSingleton<IPackageEnforcer, PackageEnforcer>();
            return services;
        }

        public static IServiceCollection AddNoopPackageEnforcer(this IServiceCollection services)
        {
            services.AddSingleton<IPackageEnforcer, NoopPackageEnforcer>();
            return services;
        }
        public static IServiceCollection AddPeriodicBorrowFeatureStatusService(this IServiceCollection services)
        {
            services.AddSingleton<IPeriodicBorrowFeatureStatusService, PeriodicBorrowFeatureStatusService>();
            return services;
        }

        public static IServiceCollection AddLicensingClientState(this IServiceCollection services)
        {
            services.AddSingleton<ILicensingClientState, LicensingClientState>();
            return services;
        }

        /// <summary>
        /// Registers the entitlement resolver with its mapper, validator and update dispatcher.
        /// Several command branches and the server set call this, and repeat calls add duplicate
        /// descriptors of the same types.
        /// </summary>
        public static IServiceCollection AddEntitlementResolverProvider(this IServiceCollection services)
        {
            services.AddSingleton<LicenseFilesMapper>();
            services.AddSingleton<IContextValidator, ContextValidator>();
            services.AddSingleton<EntitlementResolverUpdateDispatcher>();
            services.AddSingleton<IEntitlementResolverProvider, EntitlementResolverProvider>();
            return services;
        }

        public static IServiceCollection AddGenesisLicensingService(this IServiceCollection services)
            => services.AddSingleton<IGenesisLicensingService>(p =>
            {
                // Using injection to give us an Activator Utility we can use to new up Genesis Licensing Service using DI 
                var genesisClient = p.GetRequiredService<IGenesisClient>();
                // The explicit genesisClient argument fills the matching constructor parameter by
                // type. All other parameters are resolved from the provider, and creation throws
                // if one cannot be.
                return ActivatorUtilities.CreateInstance<GenesisLicensingService>(p,genesisClient);
            });


        /// <summary>
        /// Besides the activation services, this re-registers IRuntimeInfo with the
        /// PlatformHelper.RuntimeInfo instance and IPlatformPermissionService. Because these come
        /// after the shared registrations, a single resolve returns them in every configuration
        /// that calls this method.
        /// </summary>
        public static IServiceCollection AddManualLicenseActivationService(this IServiceCollection services)
        {
            services.AddGenesisLicensingService();
            services.AddSingleton<IXmlLicenseActivationRequestGenerator, XmlLicenseActivationRequestGenerator>();
            services.AddSingleton<ILicenseActivationRequestWriter, XmlLicenseActivationRequestWriter>();
            services.AddSingleton<IRuntimeInfo>(PlatformHelper.RuntimeInfo);
            services.AddSingleton<IPlatformPermissionService, PlatformPermissionService>();
            services.AddSingleton<IStreamWriterFactory, XmlWriter>();
            
            services.AddSingleton<IManualLicenseActivationService, ManualLicenseActivationService>();
            return services;
        }

        public static IServiceCollection AddMultiClientPipeServer(this IServiceCollection services)
        {
            // Scoped, so each scope gets its own mapper, and its controllers are created from that
            // scope's provider. A message type string picks one controller. Only some controllers
            // take pipeContext, which ActivatorUtilities matches to a constructor parameter by
            // type. For example, "HandshakeRequest" builds a HandshakeController with the context,
            // while "GetSeatsRequest" builds a GetSeatsController without it.
            services.AddScoped<IControllerMapper>(provider => new ControllerMapper((messageType, pipeContext) =>
            {
                IController result = messageType switch
                {
                    "BorrowLicenseRequest" => ActivatorUtilities.CreateInstance<BorrowLicenseController>(provider),
                    "HandshakeRequest" => ActivatorUtilities.CreateInstance<HandshakeController>(provider, pipeContext),
                    "EntitlementsRequest" => ActivatorUtilities.CreateInstance<EntitlementsController>(provider, pipeContext),
                    "AccessTokenRequest" => ActivatorUtilities.CreateInstance<AccessTokenController>(provider),
                    "GetSeatsRequest" => ActivatorUtilities.CreateInstance<GetSeatsController>(provider),
                    "ActivationManagementRequest" => ActivatorUtilities.CreateInstance<ActivationManagementController>(provider),
                    "ULFActivationRequest" => ActivatorUtilities.CreateInstance<ULFActivationController>(provider),
                    "UpdateLicenseRequest" => ActivatorUtilities.CreateInstance<UpdateLicenseController>(provider, pipeContext),
                    "UpdateLicenseRequestV2" => ActivatorUtilities.CreateInstance<UpdateLicenseControllerV2>(provider, pipeContext),
                    "ReturnLicenseRequest" => ActivatorUtilities.CreateInstance<ReturnLicenseController>(provider, pipeContext),
                    "ReturnBorrowRequest" => ActivatorUtilities.CreateInstance<ReturnBorrowController>(provider, pipeContext),
                    "ManualLicenseActivationRequest" => ActivatorUtilities.CreateInstance<ManualLicenseActivationController>(provider),
                    "AlfGenerationRequest" => ActivatorUtilities.CreateInstance<AlfGenerationController>(provider),
                    "EntitlementDetailsRequest" => ActivatorUtilities.CreateInstance<EntitlementDetailsController>(provider, pipeContext),
                    "ReturnEntitlementGroupRequest" => ActivatorUtilities.CreateInstance<ReturnEntitlementGroupController>(provider),
                    "ReturnEntitlementGroupRequestV2" => ActivatorUtilities.CreateInstance<ReturnEntitlementGroupControllerV2>(provider),
                    "EntitlementGroupsDetailsRequest" => ActivatorUtilities.CreateInstance<EntitlementGroupsDetailsController>(provider),
                    "LicenseImportRequest" => ActivatorUtilities.CreateInstance<LicenseImportController>(provider),
                    "SerialNumberValidationRequest" => ActivatorUtilities.CreateInstance<SerialValidationController>(provider),
                    "FeatureStatusRequest" => ActivatorUtilities.CreateInstance<FeatureStatusController>(provider),
                    _ => null
                };
                // Any message type not listed, including a different version suffix such as
                // "UpdateLicenseRequestV3", maps to null rather than throwing.
                return result;
            }));
            // The serializer is transient, so each consumer gets its own JsonSerializer. The
            // handler factory and the server factory are singletons.
            services.AddTransient<ISerializer, JsonSerializer>()
                .AddSingleton<ScopedPipeHandlerFactory<ApiPipeHandler>>()
                .AddSingleton<IMultiClientPipeServerFactory<MultiClientPipeServer>, MultiClientPipeServerFactory>();
            return services;
        }

        /// <summary>
        /// The notifications server has its own hub, handler factory and server factory, registered
        /// beside the API pipe server under a separately typed server factory.
        /// </summary>
        public static IServiceCollection AddNotificationsPipeServer(this IServiceCollection services)
            => services.AddSingleton<INotificationHub, NotificationHub>()
                .AddSingleton<ScopedPipeHandlerFactory<NotificationsPipeHandler>>()
                .AddSingleton<IMultiClientPipeServerFactory<NotificationsPipeServer>, NotificationsPipeServerFactory>();

        /// <summary>
        /// Each call builds a new ConfigurationBuilder, so the IConfiguration singleton is one
        /// IConfigurationRoot created on its first resolve.
        /// </summary>
        private static IConfigurationRoot BuildClientConfiguration(IFileSystem fileSystem, IRunningOptions runningOptions, ILogger logger)
        {
            var configBuilder = new ConfigurationBuilder();
            return configBuilder.AddClientConfiguration(fileSystem, runningOptions, logger).Build();
        }

        /// <summary>
        /// Forwards only DisableFileWatcher, so both AddLogging overloads produce the same log
        /// setup.
        /// </summary>
        public static IServiceCollection AddLogging(this IServiceCollection services, bool debugMode, IRunningOptions runningOptions)
            => services.AddLogging(debugMode, runningOptions.DisableFileWatcher);

        // Support AddLogging Overload used by setup configuration to avoid setup duplication
        public static IServiceCollection AddLogging(this IServiceCollection services, bool debugMode, bool disableFileWatcher)
        {
            return services.AddLogging(log4Net =>
                {
                    // The rolling file is always written. Its pattern stamps each line with a UTC
                    // timestamp, process id, thread, level and logger name.
                    log4Net.WithRollingFile(Logging.LogFilePath, "%utcdate{yyyy-MM-dd HH:mm:ss.fff} - [%6property{pid}] - [%6thread] - %-5level - [%logger] %message%newline", 10, 5);

                    // Colored console output is added only in debug mode.
                    if (debugMode)
                    {
                        log4Net.WithColoredConsole(
                            "%d{HH:mm:ss.fff} %-5level [%logger] %message%newline");
                    }
                },
                options =>
                {
                    // Debug mode logs from Trace upward; otherwise from Information. Outside debug
                    // mode, the System.Net.Http.HttpClient category prefix, which covers the
                    // client factory's per-client loggers, is further limited to Warning.
                    options.MinLevel = debugMode ? LogLevel.Trace : LogLevel.Information;

                    if (!debugMode)
                    {
                        options.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning);
                    }
                });
        }

        /// <summary>
        /// <see cref="IAuditService"/>
        /// <note type="ATTENTION">
        /// "Entitlement Auditing" was renamed to "Licensing Client Audit" to avoid confusion with the
        /// automatic seat allocation feature referred as "Activation Audit in ULF"
        /// </note>
        /// </summary>
        public static IServiceCollection AddEntitlementAudits(this IServiceCollection services)
        {
            // The batch publisher is a typed client with only a logging handler: no retry policy
            // and no analytic handler.
            services.AddSingleton<BatchedRemoteAuditService>()
                .AddSingleton<BatchedRemoteAuditService.BatchAuditPublisher>()
                .AddTransient<LoggingHttpHandler<BatchedRemoteAuditService.BatchAuditPublisher>>()
                .AddHttpClient<BatchedRemoteAuditService.BatchAuditPublisher>()
                .AddHttpMessageHandler<LoggingHttpHandler<BatchedRemoteAuditService.BatchAuditPublisher>>();

            return services.AddSingleton<IAuditService>(serviceProvider =>
            {
                // The configuration is constructed directly from IServicesConfiguration here, not
                // taken from the singleton registered in AddClientConfiguration.
                var clientConfig = new BatchedRemoteAuditServiceConfiguration(serviceProvider.GetService<IServicesConfiguration>());
                // Audit lines go to a separate log4net repository and file, whose pattern has only
                // a UTC timestamp and the message, apart from the main client log.
                var loggerService = new LoggerAuditService(
                    new Log4NetProviderBuilder(Logging.AuditRepositoryName)
                        .WithRollingFile(Logging.AuditFilePath,
                            "%utcdate{yyyy-MM-dd HH:mm:ss.fff} %message%newline", 10, 5)
                        .ToLoggerFactory()
                        .CreateLogger<LoggerAuditService>());

                // With an invalid remote configuration, auditing is local only and the batched
                // remote service is never resolved.
                if (!clientConfig.IsValid)
                {
                    return loggerService;
                }
                var logger = serviceProvider.GetService<ILogger<CompositeAuditService>>();
                var batchedAuditService = serviceProvider.GetService<BatchedRemoteAuditService>();
                // Otherwise both the file audit logger and the batched remote service are combined
                // in one CompositeAuditService.
                return new CompositeAuditService(logger, loggerService, batchedAuditService);
            });
        }

        public static IServiceCollection AddPermissionService(this IServiceCollection services)
        {
            services.AddSingleton<IPermissionHelperFactory, PermissionHelperFactory>();
            // Built by hand from three services fetched with GetService, so a missing registration
            // passes null into the constructor instead of failing at resolve.
            return services.AddSingleton<IPermissionService>(p => new PermissionService(p.GetService<IFileSystem>(),
                p.GetService<IPermissionHelperFactory>(), p.GetService<ILogger<PermissionService>>()));
        }


        public static IServiceCollection AddLicensePeriodicUpdateService(this IServiceCollection services)
        {
            // Pulls in its own service configuration, entitlement resolver and Genesis licensing
            // service, so the periodic update service has these dependencies without relying on
            // other helpers.
            return
                services
                .AddServiceConfiguration()
                .AddEntitlementResolverProvider()
                .AddSingleton<ILicenseOfflineValidityEndingPeriodicNotifierService, LicenseOfflineValidityEndingPeriodicNotifierService>()
                .AddGenesisLicensingService()
                .AddSingleton<ILicensePeriodicUpdateService, LicensePeriodicUpdateService>();
        }
        
        /// <summary>
        /// Get OptOutStatus from server periodically and store values to config file.
        /// </summary>
        public static IServiceCollection AddOptOutConfigPeriodicUpdateService(this IServiceCollection services)
        {
            // Built by hand from three services fetched with GetService, so any that are not
            // registered reach the constructor as null.
            return services.AddSingleton<IOptOutConfigPeriodicUpdateService>(serviceProvider =>
            {
                return new OptOutConfigPeriodicUpdateService(serviceProvider.GetService<ILogger<OptOutConfigPeriodicUpdateService>>(), serviceProvider.GetService<IOptOutStatusProvider>(), serviceProvider.GetService<IConfiguration>());
            });
        }
    }
}
