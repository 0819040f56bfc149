/*
 * Runs the manual-activation commands, which write activation request files instead of contacting
 * a licensing server. GetAction picks GenerateActivationFile before GenerateAlfFile, and RunAsync
 * runs the chosen delegate inside an analytics span that records its exit code, success flag and
 * error. Both commands call the activation service synchronously and print its message on success
 * or its error on failure, with failure mapped to GenerateLicenseActivationFailed. Unlike
 * LicensingCommandExecutor, no service is initialized before a command runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.CommandExecutors
{
    internal class ManualLicenseActivationCommandExecutor : IExecutor
    {
        #region Private members

        private readonly Options               m_Options;
        private readonly TextWriter            m_Output;
        private readonly IManualLicenseActivationService  m_LicenseActivationService;

        #endregion Private members

        #region Constructor

        public ManualLicenseActivationCommandExecutor(Options opts, TextWriter consoleOut, IManualLicenseActivationService licenseActivationService)
        {
            m_Options               = opts;
            m_Output                = consoleOut;
            m_LicenseActivationService   = licenseActivationService;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// With neither generation option set, the method returns InvalidArguments without opening
        /// a span.
        /// </summary>
        public async Task<ExitCode> RunAsync()
        {
            var (commandName, action) = GetAction(m_Options);

            if (commandName == null && action == null)
            {
                return ExitCode.InvalidArguments;
            }

            using var commandExecutionSpan = LicensingClientAnalytics.ClientCliCommandSpan(commandName);

            var result = await action!();

            commandExecutionSpan.SetExitCode((int)result.Value);
            commandExecutionSpan.SetIsSuccess(result.Success);
            commandExecutionSpan.SetReason(result.Error);

            return result.Value;
        }

        /// <summary>
        /// If both flags are set, only GenerateActivationFile runs; the lambdas read the file paths
        /// and product fields when invoked.
        /// </summary>
        private (string? commandName, Func<Task<Result<ExitCode>>>? command) GetAction(Options options)
        {
            if (options.GenerateActivationFile)
            {
                const string commandName   = "GenerateActivationFile";

                return (commandName, () => GenerateLicenseActivationFile(options.ActivationFolderPath, options.ActivationProductName, options.ActivationProductVersion));
            }

            if (options.GenerateAlfFile)
            {
                const string commandName   = "GenerateAlfFile";

                return (commandName, () => GenerateAlfRequest(options.ActivationFilePath, options.ActivationProductVersion));
            }

            return (null, null);
        }

        /// <summary>
        /// Prints the same progress text as the activation-file command; on failure, a fixed line
        /// precedes the service's error.
        /// </summary>
        private async Task<Result<ExitCode>> GenerateAlfRequest(string? filePath, string? unityVersion)
        {
            await m_Output.WriteLineAsync("Generating license activation file ...");

            var result = m_LicenseActivationService.ProcessAlfGenerationRequest(filePath, unityVersion);

            if (result.Success)
            {
                await m_Output.WriteLineAsync(result.Value!);
                return Result.Ok(ExitCode.Success);
            }

            await m_Output.WriteLineAsync("Failed to generate ALF file");
            await m_Output.WriteLineAsync(result.Error!);
            return Result.Fail("Failed to generate ALF file", ExitCode.GenerateLicenseActivationFailed);
        }

        /// <summary>
        /// Options are copied unchanged into the request, nulls included; this method checks none
        /// of them.
        /// </summary>
        private async Task<Result<ExitCode>> GenerateLicenseActivationFile(string? activationFolderPath, string? productName, string? productVersion)
        {
            await m_Output.WriteLineAsync("Generating license activation file ...");

            var request = new ManualLicenseActivationRequest()
            {
                FilePath = activationFolderPath,
                ProductName = productName,
                ProductVersion = productVersion
            };

            var response = m_LicenseActivationService.ProcessEntitlementActivationRequest(request);

            if (response.Success)
            {
                await m_Output.WriteLineAsync(response.Value!);
                return Result.Ok(ExitCode.Success);
            }

            // Unlike the ALF path, only the service's error is printed, with no fixed failure
            // line.
            await m_Output.WriteLineAsync(response.Error!);
            return Result.Fail("Failed to generate license activation file.", ExitCode.GenerateLicenseActivationFailed);
        }
        #endregion Methods
    }
}
