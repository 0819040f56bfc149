/*
 * Refreshes the ULF, entitlement and floating licenses named in a request and reports one status
 * per license type. HandleRequest settles which types to update, then either starts Execute in the
 * background and answers 202 at once, or waits for Execute and returns its response. Execute gets
 * one update task per type from a TaskCache keyed by license type. It holds the entitlement
 * file-watcher lock while the tasks run, records a SubStatus for each type, and finally rebuilds
 * the entitlement resolver.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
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
    class UpdateLicenseControllerV2 : Controller<UpdateLicenseRequestV2>
    {
        /// <summary>
        /// Used when the constructor gets no cacheLifespan, so by default the task cache is given a
        /// lifespan of zero seconds.
        /// </summary>
        readonly TimeSpan kDefaultCacheLifespan = TimeSpan.FromSeconds(0);
        readonly ILicensingOrchestrator m_Orchestrator;
        readonly IPipeContext m_PipeContext;
        readonly ILogger<UpdateLicenseControllerV2> m_Logger;
        readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        readonly IGenesisLicensingService m_GenesisLicensingService;
        readonly IFileSystem m_FileSystem;

        /// <summary>
        /// Keyed by license type, so each type has its own cached update task; its lifespan is
        /// fixed once, in the constructor.
        /// </summary>
        readonly TaskCache<LicenseTypes, ResultWithCode<string>> m_TaskCache;

        public UpdateLicenseControllerV2(
            ILogger<UpdateLicenseControllerV2> logger,
            IPipeContext pipeContext,
            ILicensingOrchestrator orchestrator,
            IEntitlementResolverProvider entitlementResolverProvider,
            IGenesisLicensingService genesisLicensingService,
            IFileSystem fileSystem,
            TimeSpan? cacheLifespan = null)
        {
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_GenesisLicensingService = genesisLicensingService;
            m_Logger = logger;
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
            m_FileSystem = fileSystem;
            // A null cacheLifespan falls back to kDefaultCacheLifespan; any value passed in is
            // used as it is.
            m_TaskCache = new TaskCache<LicenseTypes, ResultWithCode<string>>()
            {
                CacheLifespan = cacheLifespan ?? kDefaultCacheLifespan
            };
        }

        public override Response? HandleRequest(UpdateLicenseRequestV2 request, CancellationToken ct = default)
        {
            // The set is built before branching, so the async and sync paths work from the same
            // list, with duplicates already removed.
            var licenseTypesSet = GetLicenseTypes(request);

            if (request.IsAsync)
            {
                // Execute runs with the same token, but its response is discarded; the second
                // delegate logs any exception under the request's name.
                TaskEx.RunAndForget(
                    () => Execute(licenseTypesSet, ct),
                    ex =>
                        m_Logger.LogError(
                            ex,
                            "An error occurred while processing async request of UpdateLicenseRequestV2"));

                // One accepted sub-status per requested type, with an Id that is the enum name in
                // lower case, for example LicenseTypes.Floating gives "floating".
                return new UpdateLicenseResponseV2()
                {
                    ResponseCode = 202,
                    ResponseStatus = "Request accepted.",
                    Results = licenseTypesSet.Select(
                            x => new SubStatus()
                            {
                                Id = x.ToString("G").ToLowerInvariant(),
                                StatusCode = 202,
                                Message = "Request accepted."
                            })
                        .ToList()
                };
            }

            // The synchronous path blocks the calling thread until every update task has finished
            // and the resolver has been rebuilt.
            return Execute(licenseTypesSet, ct).GetAwaiter().GetResult();
        }

        static HashSet<LicenseTypes> GetLicenseTypes(UpdateLicenseRequestV2 request)
        {
            // A null or empty list means all three types; otherwise duplicates collapse, so [Ulf,
            // Ulf, Floating] becomes {Ulf, Floating}.
            return request.LicenseTypes == null || !request.LicenseTypes.Any()
                ?
                new()
                {
                    LicenseTypes.Ulf, LicenseTypes.Entitlement, LicenseTypes.Floating
                }
                :
                request.LicenseTypes.ToHashSet();
        }

        async Task<UpdateLicenseResponseV2?> Execute(
            HashSet<LicenseTypes> licensesToBeUpdated,
            CancellationToken ct = default)
        {
            // The early 400 applies only when Floating is the sole requested type, and that
            // response carries no Results. In a mixed request, Floating instead gets a 415
            // sub-status from UpdateFloatingLicenseFile.
            if (m_Orchestrator.IsFloatingLicensingEnabled == false &&
                licensesToBeUpdated.Count == 1 &&
                licensesToBeUpdated.Single() == LicenseTypes.Floating)
            {
                return new UpdateLicenseResponseV2()
                {
                    ResponseCode = 400,
                    ResponseStatus = "Unable to update floating licenses because the floating licensing is not enabled"
                };
            }

            // The lock is released when Execute returns, so it covers the update tasks and also
            // the UpdateResolver call at the end.
            using var _ = m_EntitlementResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown);

            // Keys are the same lower-case enum names used in the 202 response. The default arm
            // gives a 415 result, without the cache, for any value other than the three known
            // types.
            var updateTasks = licensesToBeUpdated.ToDictionary(
                licenseType => licenseType.ToString("G").ToLowerInvariant(),
                licenseType =>
                    licenseType switch
                    {
                        LicenseTypes.Floating => m_TaskCache.GetOrCreateAsync(
                            licenseType,
                            async () => await UpdateFloatingLicenseFile(ct),
                            ct),
                        LicenseTypes.Entitlement => m_TaskCache.GetOrCreateAsync(
                            licenseType,
                            async () => await UpdateEntitlementLicenseFile(ct),
                            ct),
                        LicenseTypes.Ulf => m_TaskCache.GetOrCreateAsync(
                            licenseType,
                            async () => await UpdateUlfLicenseFile(ct),
                            ct),
                        _ => Task.FromResult(Result.Fail<string>(415,
                            "Unknown license type"))
                    });

            var results = new List<SubStatus>();
            // The overall code is 207 whatever the single outcomes are. The response holds the
            // results list by reference, so entries added below still show up in it.
            var response = new UpdateLicenseResponseV2()
            {
                ResponseCode = 207,
                ResponseStatus = "Licenses updated.",
                Results = results
            };

            try
            {
                // WhenAll throws if any task faults or is canceled. The catch only logs, so the
                // loop below can still report a status for every task, including the ones that
                // succeeded.
                await Task.WhenAll(updateTasks.Values);
            }
            catch (Exception e)
            {
                m_Logger.LogError("Update failed. Details: {Error}", e.Message);
            }

            foreach (var (updateTaskKey, updateTask) in updateTasks)
            {
                // A faulted or canceled task has no Result to read, so it gets a 1500 sub-status
                // carrying the exception message and skips the normal path.
                if (!updateTask.IsCompletedSuccessfully)
                {
                    m_Logger.LogError(
                        "An exception occurred while performing update for {LicenseType} license. {Message}",
                        updateTaskKey,
                        updateTask.Exception?.Message);
                    results.Add(new SubStatus()
                    {
                        StatusCode = 1500,
                        Message = $"An exception occurred while performing update for {updateTaskKey} license. {updateTask.Exception?.Message}",
                        Id = updateTaskKey
                    });
                    continue;
                }

                // A failed result is logged but still added below with its own code and error,
                // just like a success.
                if (updateTask.Result.Success == false)
                {
                    m_Logger.LogError(
                        "{LicenseType} update failed. Details: {Error}",
                        updateTaskKey,
                        updateTask.Result.Error);
                }

                results.Add(new SubStatus()
                {
                    StatusCode = updateTask.Result.Code,
                    Message = updateTask.Result.Error,
                    Id = updateTaskKey
                });
            }

            // The resolver is rebuilt after every type has been handled, even when some updates
            // failed. A failure here is only logged and does not change the response.
            var entitlementResolverUpdateResult = m_EntitlementResolverProvider.UpdateResolver(
                null,
                null,
                UpdateResolverSource.UpdateLicenseOperation);

            if (entitlementResolverUpdateResult.Success == false)
            {
                m_Logger.LogError(
                    "Unable to update licensing resolver. Details: {Error}",
                    entitlementResolverUpdateResult.Error);
            }

            return response;
        }

        async Task<ResultWithCode<string>> UpdateFloatingLicenseFile(CancellationToken ct = default)
        {
            // The same check as in Execute. It is needed here because Execute returns early only
            // when Floating is the single type requested.
            if (m_Orchestrator.IsFloatingLicensingEnabled == false)
            {
                return Result
                    .Fail<string>(
                        415,
                        "Unable to update floating licenses because the floating licensing is not enabled");
            }

            var updateFloatingLicenseResult = await m_Orchestrator.UpdateFloatingLicense(m_PipeContext, ct);
            // The orchestrator's result is given the success message as its value, and WithCode is
            // passed the codes 200 and 500.
            return updateFloatingLicenseResult
                .WithValue("Successfully updated floating license")
                .WithCode(200, 500);
        }

        async Task<ResultWithCode<string>> UpdateEntitlementLicenseFile(CancellationToken ct = default)
        {
            return await m_GenesisLicensingService.UpdateEntitlementLicenseFile(ct);
        }

        async Task<ResultWithCode<string>> UpdateUlfLicenseFile(CancellationToken ct = default)
        {
            // The service is called only if a ULF file exists at UnityPaths.UlfLicensePath;
            // otherwise the type gets a 1404 status and no update is attempted.
            if (m_FileSystem.FileExists(UnityPaths.UlfLicensePath))
            {
                return await m_GenesisLicensingService.UpdateUlfLicense(ct);
            }

            return Result.Fail<string>(1404, "No ULF license found.");
        }
    }
}
