using System;
using System.Linq;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client
{
    internal class MainProgram
    {
        internal static async Task<int> Main(string[] args)
        {
            ILogger<Program> logger = Microsoft.Extensions.Logging.Abstractions.NullLogger<Program>.Instance;

            try
            {
                var result = new Parser(settings => { settings.AllowMultiInstance = true; settings.HelpWriter = Console.Error; }).ParseArguments<Options>(args);
                if (result is NotParsed<Options> notParsed)
                {
                    // Help or version requests are reported as not parsed, yet they count as
                    // success.
                    if (notParsed.Errors.All(err => err is CommandLine.VersionRequestedError || err is CommandLine.HelpRequestedError))
                    {
                        return (int)ExitCode.Ok;
                    }

                    // These raw args are printed without masking, unlike the log below.
                    Console.WriteLine($"One or more errors occurred while parsing the command line arguments ({string.Join(" ", args)}): {string.Join(", ", notParsed.Errors)}");
                    return (int)ExitCode.OptionError;
                }

                if (result is Parsed<Options> parsed)
                {
                    var options = parsed.Value;
                    var consoleOut = Console.Out;
                    var services = new ServiceCollection();
                    DependencyInjection.ConfigureServices(services, options, consoleOut);
                    await using var serviceProvider = services.BuildServiceProvider();
                    var configuration = serviceProvider.GetService<IServicesConfiguration>();
                    // Configuration must be initialised before the proxy credentials are set and
                    // before Program is resolved, since both may read it.
                    await configuration.Initialize();
                    DependencyInjection.SetHttpClientDefaultProxyCredentials(serviceProvider);
                    var program = serviceProvider.GetRequiredService<Program>();

                    // The logger may not be registered; keep the fallback logger in that case.
                    logger = serviceProvider.GetService<ILogger<Program>>() ?? logger;
                    LogCommandLineArgs(logger, args);
                    return (int)await program.RunAsync();
                }

                // Reached only if the parse result is neither parsed nor not-parsed.
                return (int)ExitCode.InternalError;
            }
            catch (Unity.Licensing.EntitlementContext.ContextProviderException ex)
            {
                Console.Error.WriteLine("Exception caught while creating context provider: {0}", ex);
                logger.LogError(ex, "Exception caught while creating context provider");
                return (int)ExitCode.ContextProviderException;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An unexpected error has occurred: {0}", ex);
                logger.LogError(ex, "An unexpected error has occurred");
                return (int)ExitCode.InternalError;
            }
        }

        // Creates an aggregate string describing the
        // command line args - [password replaced by ******]
        private static void LogCommandLineArgs(ILogger<Program> logger, string[] args)
        {
            string entitlementClientStartupString = args.Aggregate(string.Empty,
                (log, arg) => log.EndsWith("--password") ? log + " ******" : log + " " + arg,
                (result) => $"Command line arguments: {result}");

            logger.LogInformation(entitlementClientStartupString);
        }
    }
}
