/*
 * Updates one or more kinds of license file and then refreshes the licensing resolver. The
 * requested license types become a set, which defaults to all three types when none are given and
 * drops floating when floating licensing is off. Each remaining type is mapped to its update task
 * under its lowercased enum name. One task is reported with its own code and message, while
 * several tasks are awaited together and judged as a group. In both cases the resolver is
 * refreshed afterwards while the file watcher lock is still held, and failures are logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// This controller is called when "UpdateLicenseRequest" is sent to licensing-client
    /// </summary>
    internal class UpdateLicenseController : Controller<UpdateLicenseRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IPipeContext m_PipeContext;
        private readonly ILogger<UpdateLicenseController> m_Logger;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        private readonly IGenesisLicensingService m_GenesisLicensingService;

        public UpdateLicenseController(
            ILogger<UpdateLicenseController> logger,
            IPipeContext pipeContext,
            ILicensingOrchestrator orchestrator,
            IEntitlementResolverProvider entitlementResolverProvider,
            IGenesisLicensingService genesisLicensingService
        ) {
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_GenesisLicensingService = genesisLicensingService;
            m_Logger = logger;
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
        }

        public override Response HandleRequest(UpdateLicenseRequest request, CancellationToken ct = default)
        {
            // Resolve license types from the request
            var licenseTypesFromRequest = request.LicenseTypes?.Any() == true
                                              ? request.LicenseTypes.ToHashSet()
                                              : new HashSet<LicenseTypes>
                                              {
                                                  LicenseTypes.AnyUnity,
                                                  LicenseTypes.Unified,
                                                  LicenseTypes.Floating
                                              };

            // Make sure we do not update floating licenses if the request came from a machine that does not have floating licensing
            if (!m_Orchestrator.IsFloatingLicensingEnabled && licenseTypesFromRequest.Remove(LicenseTypes.Floating))
            {
                // This is reached only when floating was in the set and has been removed. For
                // example, the default set becomes AnyUnity and Unified, and the update continues
                // with those two.
                m_Logger.LogDebug($"Removed floating license from update request since floating licensing is not enabled");

                // The set can be empty here only if the request asked for floating and nothing
                // else, because a null or empty LicenseTypes yields the three-type default. That
                // case gets 415 and no file is touched.
                if (!licenseTypesFromRequest.Any())
                {
                    return new UpdateLicenseResponse { ResponseCode = 415, ResponseStatus = "Unable to update floating licenses because the floating licensing is not enabled" };
                }
            }

            // The lock is taken after the 415 exit, so that exit never locks. It is held until the
            // method returns, covering the file updates and the resolver refresh.
            using var _ = m_EntitlementResolverProvider.LockFileWatcher();
            // ToDictionary calls each update method immediately, so every task starts running here
            // rather than when it is awaited. Keys are enum names lowercased, so AnyUnity becomes
            // "anyunity"; the HashSet rules out duplicate keys. Any other type maps to a ready 415
            // failure.
            var licensingUpdateMap = licenseTypesFromRequest.ToDictionary(
                                                                        licenseType => licenseType.ToString("G").ToLowerInvariant(),
                                                                        licenseType => licenseType switch
                                                                                                {
                                                                                                    LicenseTypes.Floating => UpdateFloatingLicenseFile(ct),
                                                                                                    LicenseTypes.Unified => UpdateEntitlementLicenseFile(ct),
                                                                                                    LicenseTypes.AnyUnity => UpdateUlfLicenseFile(ct),
                                                                                                    _ => Task.FromResult<ResultWithCode<string>>(Result.Fail<string>(415, "Unknown license type")),
                                                                                                }
                                                                    );

            // The response starts as 200 with a generic message and is changed only when updates
            // fail.
            var response = new UpdateLicenseResponse { ResponseCode = 200, ResponseStatus = "Licenses updated." };

            // If we try to update only one license, do not use the AggregatedResult since it updates the result status
            // to multi-status when use.
            if (licensingUpdateMap.Count == 1)
            {
                // Example: a request for Unified alone yields the key "unified". The status then
                // reads "unified license successfully updated.", or it carries the task's own code
                // and error.
                var (licenseType, updateTask) = licensingUpdateMap.First();
                var result = updateTask.ConfigureAwait(false).GetAwaiter().GetResult();
                if (result.Success)
                {
                    response.ResponseStatus = $"{licenseType} license successfully updated.";
                }
                else
                {
                    response.ResponseCode = result.Code;
                    response.ResponseStatus = $"Unable to update {licenseType} license: {result.Error}";
                }
            }
            else
            {
                // Blocks until every task finishes, then combines the results with AnySuccess. If
                // the combined result is a failure, the response becomes 500 and lists its errors
                // joined by commas.
                var aggregatedResult = Task.WhenAll(licensingUpdateMap.Values)
                                           .ConfigureAwait(false)
                                           .GetAwaiter()
                                           .GetResult()
                                           .AnySuccess("Unable to update any license file");
                if (!aggregatedResult.Success)
                {
                    response.ResponseCode = 500;
                    response.ResponseStatus = $"Unable to update licenses. Errors: {string.Join(',', aggregatedResult.Errors)}";
                }
            }

            // Update licensing state
            m_Logger.LogDebug($"Updating resolver.");
            // The resolver is refreshed whatever the update outcome, even when every update
            // failed.
            var updateResolverResult = m_EntitlementResolverProvider.UpdateResolver(source: UpdateResolverSource.UpdateLicenseOperation);
            m_Logger.LogDebug($"Resolver updated");

            foreach (var (licenseType, updateResult) in licensingUpdateMap)
            {
                // Reading Result does not block here, because every task was already awaited in
                // one of the branches above.
                if (!updateResult.Result.Success)
                {
                    m_Logger.LogError("{LicenseType} update failed. Details: {Error}", licenseType, updateResult.Result.Error);
                }
            }

            // A resolver failure is only logged; the response code and status set above are
            // returned unchanged.
            if (!updateResolverResult.Success)
            {
                m_Logger.LogError("Unable to update licensing resolver. Details: {Error}", updateResolverResult.Error);
            }

            return response;
        }

        /// <summary>
        /// Adapts the orchestrator's floating update, which works from the pipe context, to the
        /// shared result shape, with a fixed success value and the codes 200 and 500.
        /// </summary>
        private async Task<ResultWithCode<string>> UpdateFloatingLicenseFile(CancellationToken ct = default)
            => (await m_Orchestrator.UpdateFloatingLicense(m_PipeContext, ct))
                                    .WithValue("Successfully updated floating license").WithCode(200, 500);

        private async Task<ResultWithCode<string>> UpdateEntitlementLicenseFile(CancellationToken ct = default)
            => await m_GenesisLicensingService.UpdateEntitlementLicenseFile(ct);

        /// <summary>
        /// When no ULF license file exists, the service is not called and the task fails with code
        /// 1404.
        /// </summary>
        private async Task<ResultWithCode<string>> UpdateUlfLicenseFile(CancellationToken ct = default)
            => File.Exists(UnityPaths.UlfLicensePath)
                   ? await m_GenesisLicensingService.UpdateUlfLicense(ct)
                   : Result.Fail<string>(1404, "No ULF license found.");
    }
}
