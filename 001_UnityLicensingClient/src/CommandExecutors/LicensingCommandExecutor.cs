/*
 * Runs one floating-license command chosen from parsed command-line options and returns its
 * process exit code. RunAsync first initializes the floating licensing service and the replication
 * service, then GetAction picks a command name and a deferred delegate in a fixed priority order.
 * The delegate runs inside an analytics span named after the command, and the span records its
 * exit code, success flag and error. Acquire and borrow also download license files through
 * replication and refresh the entitlement resolver while its file watcher is locked. Entitlement
 * and session commands first install an access token on the service's HTTP client.
 */
using Polly.Timeout;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.CommandExecutors
{
    /// <summary>
    /// Executor for the server-backed licensing commands; each command method reports to the output
    /// writer and returns a Result whose Value is the exit code, on failure as well as on success.
    /// </summary>
    internal class LicensingCommandExecutor : IExecutor
    {
        #region Private members

        private readonly Options m_Options;
        private readonly TextWriter m_Output;
        /// <summary>
        /// Read only for LicensingServiceBaseUrl.Host, which is echoed in progress messages.
        /// </summary>
        private readonly LicensingServiceConfiguration         m_LicensingConfig;
        private readonly IFloatingLicensingService             m_FloatingLicensingService;
        private readonly IReplicationService                   m_ReplicationService;
        /// <summary>
        /// Used to lock the file watcher, rebuild the resolver after replication and list
        /// entitlement groups for lookup or cleanup.
        /// </summary>
        private readonly IEntitlementResolverProvider          m_ResolverProvider;

        #endregion Private members

        #region Constructor

        public LicensingCommandExecutor(
            Options                      opts,
            TextWriter                   consoleOut,
            LicensingServiceConfiguration licensingConfig,
            IFloatingLicensingService    floatingLicensingService,
            IReplicationService          replicationService,
            IEntitlementResolverProvider resolverProvider)
        {
            m_Options                  = opts;
            m_Output                   = consoleOut;
            m_LicensingConfig          = licensingConfig;
            m_FloatingLicensingService = floatingLicensingService;
            m_ReplicationService       = replicationService;
            m_ResolverProvider         = resolverProvider;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Both services are initialized before any option is examined, so a service that fails to
        /// start wins over missing arguments. Initialization failures print the service's message
        /// but open no analytics span.
        /// </summary>
        public async Task<ExitCode> RunAsync()
        {
            if (!m_FloatingLicensingService.TryInitialize(out var floatingServiceErrorMessage))
            {
                await m_Output.WriteLineAsync(floatingServiceErrorMessage);
                return ExitCode.FloatingServiceInitializationFailed;
            }

            if (!m_ReplicationService.TryInitialize(out var replicationServiceErrorMessage))
            {
                await m_Output.WriteLineAsync(replicationServiceErrorMessage);
                return ExitCode.ReplicationServiceInitializationFailed;
            }

            var (commandName, action) = GetAction(m_Options);

            // GetAction returns either both values null or both set, so passing this check means
            // action is non-null when it is invoked.
            if (commandName == null && action == null)
            {
                return ExitCode.InvalidArguments;
            }

            // The using declaration keeps the span open until the method returns, so it covers the
            // command and the three Set calls below.
            using var commandExecutionSpan = LicensingClientAnalytics.ClientCliCommandSpan(commandName);

            var result = await action!();

            // Value is read on failed results too, since every command here builds its failure
            // with an explicit exit code.
            commandExecutionSpan.SetExitCode((int)result.Value);
            commandExecutionSpan.SetIsSuccess(result.Success);
            commandExecutionSpan.SetReason(result.Error);

            return result.Value;
        }

        /// <summary>
        /// Options are tested in this order and the first match wins; if AcquireLicense and
        /// BorrowLicense are both set, only AcquireLicense runs. The lambdas capture options, so
        /// arguments are read when the delegate runs, not now.
        /// </summary>
        private (string? commandName, Func<Task<Result<ExitCode>>>? command) GetAction(Options options)
        {
            if (options.AcquireLicense)
            {
                const string commandName = "AcquireLicense";

                return (commandName, AcquireLicense);
            }

            if (options.BorrowLicense is not null)
            {
                const string commandName = "BorrowLicense";

                // BorrowLicense is a nullable number here; the null check above makes Value safe
                // to read.
                return (commandName, () => BorrowLicense(options.BorrowLicense.Value));
            }

            if (options.RenewLease is not null)
            {
                const string commandName   = "RenewLease";

                return (commandName, () => RenewLease(options.RenewLease));
            }

            if (options.ReturnLease is not null)
            {
                const string commandName   = "ReturnLease";

                return (commandName, () => ReturnLease(options.ReturnLease));
            }

            if (options.ReturnBorrow is not null)
            {
                const string commandName = "ReturnBorrow";

                return (commandName, () => ReturnBorrow(options.ReturnBorrow));
            }

            if (options.ShowRemoteEntitlements)
            {
                const string commandName = "ShowRemoteEntitlements";

                return (commandName, () => ShowRemoteEntitlements(options.AccessToken));
            }

            if (options.ActivateSession)
            {
                const string commandName = "ActivateLicenseSession";

                return (commandName, () => ActivateLicenseSession(options.AccessToken, options.Organization));
            }

            if (options.DestroySession)
            {
                const string commandName = "DestroyLicenseSession";

                return (commandName, () => DestroyLicenseSession(options.AccessToken, options.SessionId));
            }

            return (null, null);
        }

        /// <summary>
        /// Fails with AccessTokenInitializationFailed before any network call if the token can't be
        /// set; on success the entitlement stream is read to the end and written verbatim, with no
        /// trailing newline added.
        /// </summary>
        private async Task<Result<ExitCode>> ShowRemoteEntitlements(string? accessToken)
        {
            var result = m_FloatingLicensingService.SetupHttpClientAccessToken(accessToken);
            if (!result.Success)
            {
                await m_Output.WriteLineAsync("Could not set access token.");
                return Result.Fail("Could not set access token.", ExitCode.AccessTokenInitializationFailed);
            }

            var entitlementsResult = await m_FloatingLicensingService.GetEntitlements().ConfigureAwait(false);
            if (!entitlementsResult.Success)
            {
                await m_Output.WriteLineAsync("Could not get entitlements.");
                return Result.Fail("Could not get entitlements.", ExitCode.GetEntitlementsFailed);
            }

            // Disposing the reader also closes the entitlement stream.
            using var sr = new StreamReader(entitlementsResult.Value);
            var entitlements = await sr.ReadToEndAsync();
            await m_Output.WriteAsync(entitlements).ConfigureAwait(false);
            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// The lease is acquired first, then files are replicated and the resolver rebuilt under
        /// the watcher lock, and only after the lock is released is the new license looked up by
        /// lease token. A replication failure returns SyncEntitlementsFailed while the lease just
        /// acquired stays held.
        /// </summary>
        private async Task<Result<ExitCode>> AcquireLicense()
        {
            await m_Output.WriteLineAsync("Trying to acquire floating license from: " + m_LicensingConfig.LicensingServiceBaseUrl.Host + " ...");

            var acquireLeaseResult = await m_FloatingLicensingService.AcquireFloatingLease();
            if (!acquireLeaseResult.Success)
            {
                await m_Output.WriteLineAsync("Could not acquire floating lease.");
                return Result.Fail("Could not acquire floating lease.", ExitCode.AcquireLicenseFailed);
            }

            var lease = acquireLeaseResult.Value;

            await m_Output.WriteLineAsync(
                $"License lease state: \"{lease.State}\" with token: \"{lease.LeaseToken}\", next renewal time: \"{lease.ExpirationTime:O}\" (in local time: \"{lease.ExpirationTime.ToLocalTime():O}\")");


            // LockFileWatcher returns a disposable; its scope spans both the replication and the
            // resolver update.
            using (m_ResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown))
            {
                var isReplicationSucceeded = await m_ReplicationService.Replicate();
                if (!isReplicationSucceeded)
                {
                    await m_Output.WriteLineAsync("Could not download floating license. Please try '--syncEntitlements' later, or contact your administrator if the problem persists.");
                    return Result.Fail("Could not download floating license.", ExitCode.SyncEntitlementsFailed);
                }

                var updateResolverResult = m_ResolverProvider.UpdateResolver();

                if (!updateResolverResult.Success)
                {
                    await m_Output.WriteLineAsync($"WARNING: There was a problem while resolving entitlements: {updateResolverResult.Error}");
                    // A resolver failure is only a warning: the exit code stays Success, but the
                    // expiry message below is skipped.
                    return Result.Ok(ExitCode.Success);
                }
            }


            // Matches the replicated license to the lease just acquired by comparing lease tokens.
            // LINQ's First throws if no group carries that token.
            var unityLicense = m_ResolverProvider.GetAllEntitlementGroupsDetails().OfType<UnityLicenseEntitlementGroup>().First(license => license.LeaseToken == lease.LeaseToken);

            // ValidTo is nullable and is unwrapped here for the local-time conversion.
            await m_Output.WriteLineAsync($"License ({unityLicense.ProductName}) expires at \"{unityLicense.ValidTo:O}\" (in local time: \"{unityLicense.ValidTo.Value.ToLocalTime():O}\")");

            await m_Output.WriteLineAsync("IMPORTANT UPDATE: License file is downloaded automatically as a part of this flow. --syncEntitlements is not required anymore.");
            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// Validates days, checks that the server supports borrowing, then, under the watcher lock,
        /// acquires the borrow lease, replicates files, rebuilds the resolver and deletes any
        /// floating license files it lists. Each step's failure returns its own exit code, except
        /// the resolver and deletion steps, which only warn.
        /// </summary>
        private async Task<Result<ExitCode>> BorrowLicense(int days)
        {
            // Zero or negative counts, such as 0 or -3, are rejected before any network call.
            if (days <= 0)
            {
                await m_Output.WriteLineAsync("Usage: please specify a positive value for the number of days");
                return Result.Fail($"Number of days is <= 0", ExitCode.InvalidArguments);
            }

            await m_Output.WriteLineAsync("Verifying if license borrow is supported by " + m_LicensingConfig.LicensingServiceBaseUrl.Host + " ...");

            // Only the success flag and error text are used here; days is not compared against any
            // maximum in this method.
            var result = await m_FloatingLicensingService.CheckBorrowSupportAndMaxDuration();
            if (!result.Success)
            {
                await m_Output.WriteLineAsync(result.Error);
                await m_Output.WriteLineAsync("Please contact your administrator for more details.");
                var exitCode = ExitCode.UnknownError;
                // Maps exact error text to an exit code: "License borrow is not allowed." gives
                // LicenseBorrowNotAllowed, and any text not listed stays UnknownError.
                switch (result.Error)
                {
                    case "License borrow is not allowed.":
                        exitCode = ExitCode.LicenseBorrowNotAllowed;
                        break;
                    case "License borrow is not supported.":
                        exitCode = ExitCode.LicenseBorrowNotSupported;
                        break;
                }
                return Result.Fail(result.Error, exitCode);
            }

            using (m_ResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown))
            {
                await m_Output.WriteLineAsync("Trying to borrow license from " + m_LicensingConfig.LicensingServiceBaseUrl.Host + " ...");

                var leaseResult = await m_FloatingLicensingService.AcquireBorrowLease(days);
                if (!leaseResult.Success)
                {
                    await m_Output.WriteLineAsync("License borrow failed.");
                    await m_Output.WriteLineAsync("Details: " + leaseResult.Error);
                    return Result.Fail("License borrow failed.", ExitCode.LicenseBorrowFailed);
                }

                var lease = leaseResult.Value;

                await m_Output.WriteLineAsync($"License lease state \"{lease.State}\" with token \"{lease.LeaseToken}\" " +
                                              $"expires at \"{lease.ExpirationTime:O}\" (in local time \"{lease.ExpirationTime.ToLocalTime():O}\")");

                {
                    // Replication runs after the borrow lease is granted; if it fails, the lease
                    // is kept but SyncEntitlementsFailed is returned.
                    var isReplicationSucceeded = await m_ReplicationService.Replicate();
                    if (!isReplicationSucceeded)
                    {
                        await m_Output.WriteLineAsync("Could not download borrowed license. Please try '--syncEntitlements' later, or contact your administrator if the problem persists.");
                        return Result.Fail("Could not download borrowed license.", ExitCode.SyncEntitlementsFailed);
                    }
                }

                {
                    var updateResolverResult = m_ResolverProvider.UpdateResolver();
                    if (!updateResolverResult.Success)
                    {
                        // Without a resolver, the leftover floating files can't be listed, so the
                        // cleanup is skipped and the borrow still reports Success.
                        await m_Output.WriteLineAsync($"WARNING: Failed to check for leftover floating license files. There was a problem while resolving entitlements: {updateResolverResult.Error}");
                        return Result.Ok(ExitCode.Success);
                    }

                    // The query is deferred and runs when the foreach enumerates it, reading the
                    // resolver state that UpdateResolver just built.
                    var floatingLicenseFilePaths =
                        m_ResolverProvider.GetAllEntitlementGroupsDetails()
                                          .OfType<UnityLicenseEntitlementGroup>()
                                          .Where(license => license.LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Floating)
                                          .Select(license => license.Path);
                    foreach (var filePath in floatingLicenseFilePaths)
                    {
                        // Each deletion is wrapped separately, so one file that can't be removed
                        // is reported and the loop continues with the rest.
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception e)
                        {
                            await m_Output.WriteLineAsync($"WARNING: Failed to remove license file: {filePath}");
                            await m_Output.WriteLineAsync($"Exception: {e.Message}");
                        }
                    }
                }
            }

            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// The organization is checked before the token is set, so a blank or whitespace
        /// organization gives OrgIdMissing even when the token is also bad.
        /// </summary>
        private async Task<Result<ExitCode>> ActivateLicenseSession(string? accessToken, string? orgId)
        {
            if (string.IsNullOrWhiteSpace(orgId))
            {
                await m_Output.WriteLineAsync("Usage: missing organization argument");
                return Result.Fail("missing organization argument", ExitCode.OrgIdMissing);
            }

            var result = m_FloatingLicensingService.SetupHttpClientAccessToken(accessToken);
            if (!result.Success)
            {
                await m_Output.WriteLineAsync("Could not set access token.");
                return Result.Fail("Could not set access token.", ExitCode.AccessTokenInitializationFailed);
            }

            await m_Output.WriteLineAsync($"Activating licensing session for org {orgId}");

            // The session id is generated locally and passed to the server as a string; it is
            // printed last so it can be given back through the SessionId option to
            // DestroyLicenseSession.
            var sessionId = m_FloatingLicensingService.GenerateSessionId();

            var response = await m_FloatingLicensingService.ActivateLicenseSession(orgId, sessionId.ToString()).ConfigureAwait(false);
            if (!response.Success)
            {
                await m_Output.WriteLineAsync("Could not activate license session.");
                return Result.Fail("Could not activate license session.", ExitCode.ActivateSessionFailed);
            }

            using var sr = new StreamReader(response.Value);
            // Writes the server's response body as a line before the session id.
            await m_Output.WriteLineAsync(await sr.ReadToEndAsync()).ConfigureAwait(false);
            await m_Output.WriteLineAsync($"Session id: {sessionId}");
            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// A blank or whitespace session id gives InvalidArguments before the token is set; on a
        /// server failure the service's own error text is printed instead of a fixed message.
        /// </summary>
        private async Task<Result<ExitCode>> DestroyLicenseSession(string? accessToken, string? sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                await m_Output.WriteLineAsync("Usage: missing sessionId argument.");
                return Result.Fail("missing sessionId argument", ExitCode.InvalidArguments);
            }

            var result = m_FloatingLicensingService.SetupHttpClientAccessToken(accessToken);
            if (!result.Success)
            {
                await m_Output.WriteLineAsync("Could not set access token.");
                return Result.Fail("Could not set access token.", ExitCode.AccessTokenInitializationFailed);
            }

            await m_Output.WriteLineAsync($"Destroying license session {sessionId}.");

            var response = await m_FloatingLicensingService.DestroyLicenseSession(sessionId).ConfigureAwait(false);
            if (!response.Success)
            {
                await m_Output.WriteLineAsync(response.Error);
                return Result.Fail("Could not destroy license session.", ExitCode.DestroySessionFailed);
            }

            await m_Output.WriteLineAsync($"Session {sessionId} successfully destroyed.");
            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// Only extends the lease on the server and prints its new state and expiry; no files are
        /// replicated and the resolver is not touched.
        /// </summary>
        private async Task<Result<ExitCode>> RenewLease(string leaseToken)
        {
            await m_Output.WriteLineAsync($"Trying to renew floating license lease ({leaseToken}) from: {m_LicensingConfig.LicensingServiceBaseUrl.Host} ...");

            var renewLeaseResult = await m_FloatingLicensingService.RenewFloatingLease(leaseToken);
            if (!renewLeaseResult.Success)
            {
                await m_Output.WriteLineAsync("Could not renew floating lease.");
                return Result.Fail("Could not renew floating lease.", ExitCode.RenewLeaseFailed);
            }

            var lease = renewLeaseResult.Value;

            await m_Output.WriteLineAsync(
                $"License lease state: \"{lease.State}\" with token: \"{lease.LeaseToken}\" " +
                $"expires at: \"{lease.ExpirationTime:O}\" (in local time: \"{lease.ExpirationTime.ToLocalTime():O}\")");

            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// Releases the lease on the server first; only if that succeeds is the local file whose
        /// path is built from the token deleted. A deletion failure is printed and still ends in
        /// Success.
        /// </summary>
        private async Task<Result<ExitCode>> ReturnLease(string leaseToken)
        {
            await m_Output.WriteLineAsync($"Trying to return floating license lease ({leaseToken}) to: {m_LicensingConfig.LicensingServiceBaseUrl.Host} ...");

            var result = await m_FloatingLicensingService.ReleaseFloatingLease(leaseToken);
            if (!result.Success)
            {
                await m_Output.WriteLineAsync("Could not return floating lease.");
                return Result.Fail("Could not return floating lease.", ExitCode.ReturnLeaseFailed);
            }

            // best effort to clean up culled license files; don't stop on failure
            var licenseFilePath = LicensingClientPaths.BuildFloatingLicenseFilePath(leaseToken);
            try
            {
                File.Delete(licenseFilePath);
            }
            catch (Exception e)
            {
                await m_Output.WriteLineAsync($"Failed to remove license file: {licenseFilePath}");
                await m_Output.WriteLineAsync($"Exception: {e.Message}");
            }

            await m_Output.WriteLineAsync("License lease returned successfully");
            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// Releases a borrow lease without deleting any local file, and on failure prints the
        /// service's error and reuses the ReturnLeaseFailed exit code.
        /// </summary>
        private async Task<Result<ExitCode>> ReturnBorrow(string leaseToken)
        {
            await m_Output.WriteLineAsync($"Trying to return borrow license lease ({leaseToken}) to: {m_LicensingConfig.LicensingServiceBaseUrl.Host} ...");

            var result = await m_FloatingLicensingService.ReleaseBorrowLease(leaseToken);
            if (!result.Success)
            {
                await m_Output.WriteLineAsync(result.Error);
                return Result.Fail("Failed to return borrow license.", ExitCode.ReturnLeaseFailed);
            }

            await m_Output.WriteLineAsync("License lease returned successfully");
            return Result.Ok(ExitCode.Success);
        }

        #endregion Methods
    }
}
