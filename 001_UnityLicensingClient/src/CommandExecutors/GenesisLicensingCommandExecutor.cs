/*
 * Turns parsed command-line options into a single licensing command, runs it and reports the
 * outcome as text on the supplied writer. RunAsync rejects conflicting activate/deactivate flags
 * and asks GetAction for a named delegate. It then runs that delegate inside an analytics span,
 * which records the exit code, success flag and reason. Most commands check credentials through
 * ValidateCliAuthentication, call the Genesis licensing service and map the result to a
 * Result<ExitCode>. ReturnUlf skips that check, and GetAccessToken does its own. Activate-all and
 * deactivate-all share ActivationManagement, which follows every seat update with a refresh of the
 * entitlement license file through UpdateLicense.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Genesis.Authentication;

namespace Unity.Licensing.Client.CommandExecutors
{
    class GenesisLicensingCommandExecutor : IExecutor
    {
        /// <summary>
        /// Dependencies are set once in the constructor and never reassigned; all user-facing text
        /// from every command goes to m_Output.
        /// </summary>
        Options m_Options;
        TextWriter m_Output;
        IContextProvider m_ContextProvider;
        IGenesisLicensingService m_GenesisLicensingService;
        IEntitlementResolverProvider m_ResolverProvider;
        IAuthProviderFactory m_AuthProviderFactory;

        public GenesisLicensingCommandExecutor(Options options, TextWriter output, IContextProvider contextProvider,
            IGenesisLicensingService genesisLicensingService, IEntitlementResolverProvider resolverProvider, IAuthProviderFactory authProviderFactory)
        {
            m_Options = options;
            m_Output = output;
            m_ContextProvider = contextProvider;
            m_GenesisLicensingService = genesisLicensingService;
            m_ResolverProvider = resolverProvider;
            m_AuthProviderFactory = authProviderFactory;
        }

        public async Task<ExitCode> RunAsync()
        {
            // Checked before dispatch because GetAction tests flags in a fixed order and would
            // otherwise quietly pick ActivateAll when both are set.
            if (m_Options.ActivateAll && m_Options.DeactivateAll)
            {
                await m_Output.WriteLineAsync("--activate-all and --deactivate-all cannot be used together. Use only one.  Use --help for more information.");
                return ExitCode.InvalidArguments;
            }

            try
            {
                var (eventName, action) = GetAction(m_Options);

                // No message is printed here, so a run with no recognised command flag just ends
                // with InvalidArguments.
                if (eventName == null && action == null)
                {
                    return ExitCode.InvalidArguments;
                }

                // The span is disposed when the try block exits; if the action throws, it is
                // disposed without exit code, success or reason being set, and the catch below
                // reports the error.
                using var span = LicensingClientAnalytics.ClientCliCommandSpan(eventName);
                var result = await action();
                span.SetExitCode((int)result.Value);
                span.SetIsSuccess(result.Success);
                span.SetReason(result.Error);
                return result.Value;
            }
            catch (Exception e)
            {
                // Any exception, including one from a service call or from parsing a seat date,
                // becomes UnknownError with the full exception text printed.
                await m_Output.WriteLineAsync("An unexpected error occured " +
                    $" while running: {e}");
                return ExitCode.UnknownError;
            }
        }

        (string, Func<Task<Result<ExitCode>>>) GetAction(Options options)
        {
            // Flags are tested in this order and the first one set wins; for example, with both
            // UpdateLicense and ShowSeats set, only UpdateLicense runs. Delegates are returned
            // unstarted so RunAsync can open its span before any work happens.
            if (options.UpdateLicense)
            {
                return ("UpdateLicense", () => UpdateLicense(options.AccessToken, options.Username, options.Password));
            }
            if (options.ActivateAll)
            {
                return ("ActivateAll", () => ActivateAllSeats(options.AccessToken, options.Username, options.Password, options.IncludePersonal));
            }
            if (options.DeactivateAll)
            {
                return ("DeactivateAll", () => DeactivateAllSeats(options.AccessToken, options.Username, options.Password));
            }
            if (options.ShowSeats)
            {
                return ("ShowSeats", () => ShowSeats(options.Organization, options.AccessToken, options.Username, options.Password));
            }
            if (options.ActivateUlf)
            {
                return ("ActivateUlf", () => ActivateUlf(options.Serial, options.AccessToken, options.Username, options.Password));
            }
            if (options.UpdateUlf)
            {
                return ("UpdateUlf", () => UpdateUlf(options.AccessToken, options.Username, options.Password));
            }
            if (options.ReturnUlf)
            {
                return ("ReturnUlf", () => ReturnUlf());
            }
            if (options.GetAccessToken)
            {
                return ("GetAccessToken", () => GetAccessToken(options.Username, options.Password));
            }
            // The (null, null) pair is the signal RunAsync checks for when no command flag is set.
            return (default, default);
        }

        /// <summary>
        /// Needs a username and password, not an access token; it logs in through a provider built
        /// from them and, on success, prints only the obtained access token.
        /// </summary>
        async Task<Result<ExitCode>> GetAccessToken(string user, string pass)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                await m_Output.WriteLineAsync("Usage: --username and --password must be specified.");

                return Result.Fail("username or password argument not provided.", ExitCode.InvalidUserInput);
            }
            var authProvider = m_AuthProviderFactory.CreateFromLogin(user, pass);
            var result = await authProvider.GetAuthToken();
            if(!result.Success)
            {
                await m_Output.WriteLineAsync($"Failed to get access token.");
                await m_Output.WriteLineAsync($"Details: {result.Error}");
                return Result.Fail("Failed to get access token.", ExitCode.UnknownError);
            }

            await m_Output.WriteLineAsync(result.Value.AccessToken);
            return Result.Ok(ExitCode.Success);
        }

        /// <summary>
        /// Validates CLI credentials and then delegates to the parameterless overload, which
        /// ActivationManagement also calls directly without validation.
        /// </summary>
        async Task<Result<ExitCode>> UpdateLicense(string accessToken, string username, string password)
        {
            if (!ValidateCliAuthentication("update-license", accessToken, username, password))
            {
                return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
            }
            return await UpdateLicense();
        }

        async Task<Result<ExitCode>> UpdateLicense()
        {
            await m_Output.WriteLineAsync($"Trying to update entitlement license file ...");
            var result = await m_GenesisLicensingService.UpdateEntitlementLicenseFile();

            if (result.Success)
            {
                await m_Output.WriteLineAsync("Successfully updated UnityEntitlementLicense.xml!");
                return Result.Ok(ExitCode.Success);
            }
            // Service code 404005 gets its own exit code, MachineContextNotRegistered; any other
            // failure prints status and details and yields UpdateLicenseFailed.
            if (result.Code == 404005)
            {
                await m_Output.WriteLineAsync($"{result.Error} (UnityEntitlementLicense.xml)");
                return Result.Fail("Some machine context is not registered", ExitCode.MachineContextNotRegistered);
            }
            await m_Output.WriteLineAsync($"Failed to update license file.");
            await m_Output.WriteLineAsync($"Status: {result.Code}");
            await m_Output.WriteLineAsync($"Details: {result.Error}");
            return Result.Fail("Failed to update license file.", ExitCode.UpdateLicenseFailed);
        }


        async Task<Result<ExitCode>> ShowSeats(string organization, string accessToken, string username, string password)
        {
            if (!ValidateCliAuthentication("show-seats", accessToken, username, password))
            {
                return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
            }

            await m_Output.WriteLineAsync("Trying to get all seats ...");
            // Organization is passed through as given, including null when the option was not
            // supplied.
            var getSeatsRequest = new GetSeatsRequest { orgId = organization };
            var result = await m_GenesisLicensingService.GetSeats(getSeatsRequest);
            var sb = new StringBuilder();
            if (result.Success)
            {
                // The resolver is refreshed before local entitlement group ids are read, so the
                // "activated on this machine" marker reflects the current state.
                m_ResolverProvider.UpdateResolver(null, null, UpdateResolverSource.Unknown);
                var localLicensedIds = m_ResolverProvider.Resolver.GetAllEntitlementGroupIds();
                // Each list is created holding its first seat, so seatList[0] below always exists
                // and supplies the organization header.
                var seatsPerOrg = new Dictionary<string, List<Seat>>();
                foreach(var seat in result.Value.Seats)
                {
                    if(seatsPerOrg.TryGetValue(seat.OrganizationId, out var seats))
                    {
                        seats.Add(seat);
                    }
                    else
                    {
                        seatsPerOrg.Add(seat.OrganizationId, new List<Seat> { seat });
                    }
                }

                foreach (var seatList in seatsPerOrg.Values)
                {
                    sb.AppendLine($"{seatList[0].OrganizationName} ({seatList[0].OrganizationId})");
                    foreach (var seat in seatList)
                    {
                        sb.AppendLine($"\t{seat.SubscriptionName} ({seat.SeatId})");
                        // EndDate is parsed with the current culture, converted to local time and
                        // printed as a short date; an unparsable date throws and ends as
                        // UnknownError in RunAsync.
                        sb.AppendLine($"\t\tValid until {DateTime.Parse(seat.EndDate).ToLocalTime():d}");
                        // A seat counts as activated here when its SeatId appears among the local
                        // entitlement group ids; otherwise "not " is inserted.
                        sb.AppendLine($"\t\tActivations: {seat.ActivationsLeft} left ({(localLicensedIds.Contains(seat.SeatId) ? string.Empty : "not ")}activated on this machine)");
                    }
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("An error occured. Details:");
                sb.AppendLine(result.Error);
            }

            // The report, or the error text, is written in one call; the exit code is
            // GetSeatsFailed whenever the service call failed.
            await m_Output.WriteLineAsync(sb, CancellationToken.None);
            return result.Success ? Result.Ok(ExitCode.Success) : Result.Fail("Could not show seats.", ExitCode.GetSeatsFailed);
        }

        /// <summary>
        /// When includePersonal is null, the IncludePersonal value from SeatSelection.AllSeats() is
        /// kept unchanged.
        /// </summary>
        async Task<Result<ExitCode>> ActivateAllSeats(string accessToken, string username, string password, bool? includePersonal = null)
        {
            if (!ValidateCliAuthentication("activate-all", accessToken, username, password))
            {
                return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
            }

            await m_Output.WriteLineAsync("Trying to activate all seats ...");
            var activationRequest = SeatSelection.AllSeats();
            if (includePersonal.HasValue)
            {
                activationRequest.IncludePersonal = includePersonal.Value;
            }

            return await ActivationManagement(activationRequest, null);
        }

        async Task<Result<ExitCode>> DeactivateAllSeats(string accessToken, string username, string password)
        {
            if (!ValidateCliAuthentication("deactivate-all", accessToken, username, password))
            {
                return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
            }

            await m_Output.WriteLineAsync("Trying to deactivate all seats ...");

            // Deactivation sends a null activation selection, which also makes
            // ActivationManagement label the operation "Deactivation".
            return await ActivationManagement(null, SeatSelection.AllSeats());
        }

        /// <summary>
        /// Sends one request holding the activation and/or deactivation selection together with the
        /// machine context dump from the context provider.
        /// </summary>
        async Task<Result<ExitCode>> ActivationManagement(SeatSelection activation, SeatSelection deactivation)
        {
            var request = new ActivationManagementRequest {
                Activate = activation,
                Deactivate = deactivation,
                Context = m_ContextProvider.Dump()
            };

            var result = await m_GenesisLicensingService.UpdateActivations(request);
            var sb = new StringBuilder();
            // The label depends only on the activation selection: anything other than an all-seats
            // activation, including the null passed for deactivate-all, is reported as
            // "Deactivation".
            var operation = activation?.All == true ? "Activation" : "Deactivation";

            if (result.Success)
            {
                sb.AppendLine($"{operation} processed successfully.");
                sb.AppendLine();
                // A successful call that returns an empty results list prints "No seat available."
                // instead of per-seat lines.
                if (result.Value.Results.Any())
                {
                    foreach (var seatResult in result.Value.Results)
                    {
                        sb.AppendLine($"Seat ID: {seatResult.SeatId}");
                        sb.AppendLine($"Status: [{seatResult.StatusCode}] {seatResult.Message}");
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine("No seat available.");
                }
            }
            else
            {
                sb.AppendLine($"An error occured during {operation}. Details:");
                sb.AppendLine(result.Error);
            }

            await m_Output.WriteLineAsync(sb, CancellationToken.None);
            // The license file update runs whether or not the seat update succeeded, and its own
            // messages follow the seat report.
            var updateLicenseResult = await UpdateLicense();
            // A successful seat update returns Success even if the license update failed. On a
            // failed seat update, a successful license update gives SeatsUpdateFailed, while a
            // license update returning MachineContextNotRegistered passes that code on instead.
            if (result.Success)
            {
                return Result.Ok(ExitCode.Success);
            }
            return Result.Fail("An error occured.", updateLicenseResult.Value == ExitCode.Success ? ExitCode.SeatsUpdateFailed : updateLicenseResult.Value);
        }

        async Task<Result<ExitCode>> ActivateUlf(string serial, string accessToken, string username, string password)
        {
            if (!ValidateCliAuthentication("activate-ulf", accessToken, username, password))
            {
                return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
            }

            // Serial may be null or blank and is passed to the service as given, along with a
            // fixed version string.
            var result = await m_GenesisLicensingService.ActivateUlfLicense(serial, "2017.2.0");

            if (result.Success)
            {
                // The serial is shown with its last four characters replaced, so "ABCD-1234"
                // prints as "ABCD-XXXX", and it is omitted when blank. The user label falls back
                // to the access token when no username was given.
                await m_Output.WriteLineAsync($"Successfully activated ULF license" +
                    $"{(string.IsNullOrWhiteSpace(serial) ? string.Empty : $" with serial {serial[..^4] + "XXXX"}")} for user {username ?? accessToken}");
                return Result.Ok(ExitCode.Success);
            }

            await m_Output.WriteLineAsync($"An error occured while trying to activate the ULF license. {result.Error} ({result.Code})");

            return Result.Fail("An error occured while trying to activate the ULF license.", ExitCode.UlfActivationFailed);
        }

        async Task<Result<ExitCode>> UpdateUlf(string accessToken, string username, string password)
        {
            if (!ValidateCliAuthentication("update-ulf", accessToken, username, password))
            {
                return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
            }

            var result = await m_GenesisLicensingService.UpdateUlfLicense();

            if (result.Success)
            {
                await m_Output.WriteLineAsync($"Successfully updated ULF license for user {username ?? accessToken}");
                return Result.Ok(ExitCode.Success);
            }

            await m_Output.WriteLineAsync($"An error occured while trying to update the ULF license. {result.Error} ({result.Code})");

            return Result.Fail("An error occured while trying to update the ULF license.", ExitCode.UlfUpdateFailed);
        }

        /// <summary>
        /// No credential check is made; the command relies on the service call alone.
        /// </summary>
        async Task<Result<ExitCode>> ReturnUlf()
        {
            var result = await m_GenesisLicensingService.ReturnUlfLicense();

            if (result.Success)
            {
                await m_Output.WriteLineAsync("Successfully returned ULF license.");
                return Result.Ok(ExitCode.Success);
            }

            await m_Output.WriteLineAsync($"An error occured while trying to return the ULF license. {result.Error} ({result.Code})");

            return Result.Fail("An error occured while trying to return the ULF license.", ExitCode.UlfReturnFailed);
        }

        /// <summary>
        /// Passes when an access token is given, or when both username and password are non-empty;
        /// a username without a password and no token fails. Writes the usage line with synchronous
        /// WriteLine, unlike its async callers.
        /// </summary>
        bool ValidateCliAuthentication(string commandName, string accessToken, string username, string password)
        {
            if (string.IsNullOrEmpty(accessToken) && (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)))
            {
                m_Output.WriteLine($"Usage: --{commandName} should be used with --accessToken or --username and --password");
                return false;
            }
            return true;
        }
    }
}
