/*
 * Runs the package access control list (PACL) commands from the command line. RunAsync picks one
 * handler from the option flags and runs it inside an analytics span. It then stores the returned
 * exit code, success flag and reason on that span. ShowAcl prints package ids from the bundled
 * list and then from the local list, but only if a local XML file exists under the user's licenses
 * folder. DownloadAcl initializes the package service, fetches the remote list and prints it. Both
 * handlers write readable lines to the given output and return a Result that wraps an ExitCode.
 * Disposing the executor disposes the package service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Logging;
using Unity.Licensing.Platform.FileSystem;
using PackageAccessControlList = Unity.Licensing.EntitlementResolver.Package.Xml.Schema.PackageAccessControlList;

namespace Unity.Licensing.Client.CommandExecutors
{
    internal class PackageCommandExecutor : IExecutor, IDisposable
    {
        readonly Options m_Options;
        readonly TextWriter m_Output;
        readonly IPackageService m_PackageService;

        public PackageCommandExecutor(Options opts, TextWriter output, IPackageService packageService)
        {
            m_Options = opts;
            m_Output = output;
            m_PackageService = packageService;
        }

        public async Task<ExitCode> RunAsync()
        {
            // GetAction returns either both parts set or the default tuple with both null, so a
            // null check on both is enough to detect that no package flag was given.
            var (name, action) = GetAction(m_Options);

            if (name is null && action is null)
                return ExitCode.InvalidArguments;

            // The using declaration keeps the span open until the method returns, so the values
            // set below are recorded before it closes.
            using var span = LicensingClientAnalytics.ClientCliCommandSpan(name);
            var result = await action();

            // Failed results still carry an ExitCode through Result.Fail, so the span gets a
            // specific code, for example PaclFileNotFound, rather than a generic failure.
            span.SetExitCode((int)result.Value);
            span.SetIsSuccess(result.Success);
            span.SetReason(result.Error);

            return result.Value;
        }

        /// <summary>
        /// Flags are checked in order, so when both are set only ShowAcl runs. The option property
        /// name is returned as the span name.
        /// </summary>
        private (string Name, Func<Task<Result<ExitCode>>> Action) GetAction(Options options)
        {
            if (options.PackagesShowACL)
                return (nameof(options.PackagesShowACL), ShowAcl);

            if (options.PackagesDownloadACL)
                return (nameof(options.PackagesDownloadACL), DownloadAcl);

            // Add more package management command cases above

            return default;
        }

        async Task PrintPackageList(PackageAccessControlList packageAccessControlList)
        {
            foreach (var package in packageAccessControlList.LicensedPackages)
            {
                // Only the Id of each LicensedPackages entry is written, one per line; headers are
                // written by the callers.
                await m_Output.WriteLineAsync(package.Id).ConfigureAwait(false);
            }
        }

        async Task<bool> VerifyPackageServiceInitialization()
        {
            // When initialization fails, the service's error text is shown to the user here, and
            // the caller turns the false result into an exit code.
            if (!m_PackageService.TryInitialize(out var error))
            {
                await m_Output.WriteLineAsync(error);
                return false;
            }

            return true;
        }

        async Task<Result<ExitCode>> DownloadAcl()
        {
            if (!await VerifyPackageServiceInitialization())
                return Result.Fail("Package service not initialized.", ExitCode.PackageServiceInitializationFailed);

            // CancellationToken.None means the download cannot be cancelled from here; a null
            // result is the only failure signal checked.
            var remotePackageAccessControlList = await m_PackageService.FindRemotePackageAccessControlList(CancellationToken.None, true).ConfigureAwait(false);
            if (remotePackageAccessControlList is not null)
            {
                await PrintPackageList(remotePackageAccessControlList).ConfigureAwait(false);
                return Result.Ok(ExitCode.Success);
            }
            await m_Output.WriteLineAsync("An error occurred while downloading PACL file.").ConfigureAwait(false);
            return Result.Fail("An error occurred while downloading PACL file.", ExitCode.PaclDownloadFailed);
        }

        async Task<Result<ExitCode>> ShowAcl()
        {
            const string localPackagesFolder = "packages";
            // For example, this yields
            // <UnityUserDirectory>/licenses/packages/packageAccessControlList.xml. The path is
            // only used for the existence check and the message; the list itself is read through
            // the service.
            var packageFolder = Path.Combine(UnityPaths.UnityUserDirectory, "licenses", localPackagesFolder);
            var paclFile = Path.Combine(packageFolder, "packageAccessControlList.xml");

            await m_Output.WriteLineAsync("LicensedPackages in bundled package access control list:").ConfigureAwait(false);

            var bundledAccessControlList = m_PackageService.GetBundledPackageAccessControlList();
            // A null bundled list leaves its header with no entries below it and does not fail the
            // command.
            if (bundledAccessControlList is not null)
            {
                await PrintPackageList(bundledAccessControlList).ConfigureAwait(false);
            }

            await m_Output.WriteLineAsync("LicensedPackages in local package access control list:").ConfigureAwait(false);
            // A missing local file fails the command with PaclFileNotFound, even though the
            // bundled list has already been printed.
            if (!File.Exists(paclFile))
            {
                await m_Output.WriteLineAsync("Local PACL file not found: " + paclFile).ConfigureAwait(false);
                return Result.Fail("Local PACL file not found", ExitCode.PaclFileNotFound);
            }

            var localPackageAccessControlList = m_PackageService.GetLocalPackageAccessControlList();
            // If the file exists but the service returns null, nothing is listed and the command
            // still reports Success.
            if (localPackageAccessControlList is not null)
            {
                await PrintPackageList(localPackageAccessControlList).ConfigureAwait(false);
            }
            return Result.Ok(ExitCode.Success);
        }

        public void Dispose() => m_PackageService?.Dispose();
    }
}
