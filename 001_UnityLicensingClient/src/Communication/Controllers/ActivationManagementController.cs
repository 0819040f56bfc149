/*
 * Turns an IPC activation-management request into the licensing service's seat activate/deactivate
 * call, maps the per-seat results back into IPC results, then refreshes the entitlement license
 * file. Each side of the request starts as an empty seat selection, which counts as no selection;
 * a present side picks every seat when All is set, or else its listed Ids. Personal seats are left
 * out whenever the license service is enabled. The async service calls are waited on
 * synchronously, inside a file-watcher lock taken from the resolver provider, and the license file
 * refresh takes a second, nested lock of its own.
 */
using System;
using System.Linq;
using System.Threading;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Ipc.Messages;
using ActivationManagementRequest = Unity.Licensing.Ipc.Messages.ActivationManagementRequest;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class ActivationManagementController : Controller<ActivationManagementRequest>
    {
        private readonly IGenesisLicensingService m_GenesisLicensingService;
        private readonly IEntitlementResolverProvider m_ResolverProvider;
        private readonly LicensingServiceConfiguration m_LicensingConfiguration;

        public ActivationManagementController(IGenesisLicensingService genesisLicensingService, IEntitlementResolverProvider resolverProvider, LicensingServiceConfiguration licensingConfiguration)
        {
            m_GenesisLicensingService = genesisLicensingService;
            m_ResolverProvider = resolverProvider;
            m_LicensingConfiguration = licensingConfiguration;
        }

        public override Response HandleRequest(ActivationManagementRequest request, CancellationToken ct = default)
        {
            SeatSelection activationSeatSelection = SeatSelection.FromSeats(Array.Empty<string>()); //Empty collection is considered no selection
            if(request.Activate != null)
            {
                activationSeatSelection = !request.Activate.All ? SeatSelection.FromSeats(request.Activate.Ids?.ToArray()) : SeatSelection.AllSeats();
                // With the license service enabled, IncludePersonal is forced to false whatever
                // the client asked; otherwise the request's flag is passed through.
                activationSeatSelection.IncludePersonal = m_LicensingConfiguration.IsLicenseServiceEnabled ? false : request.Activate.IncludePersonal;
            }

            SeatSelection deactivationSeatSelection = SeatSelection.FromSeats(Array.Empty<string>()); //Empty collection is considered no selection
            if(request.Deactivate != null)
            {
                deactivationSeatSelection = !request.Deactivate.All ? SeatSelection.FromSeats(request.Deactivate.Ids?.ToArray()) : SeatSelection.AllSeats();
                deactivationSeatSelection.IncludePersonal = m_LicensingConfiguration.IsLicenseServiceEnabled ? false : request.Deactivate.IncludePersonal;
            }

            var genesisRequest = new Genesis.Models.ActivationManagementRequest
            {
                Activate = activationSeatSelection,
                Deactivate = deactivationSeatSelection
            };

            // The scope returned by LockFileWatcher stays open until the response is returned, so
            // it covers both the activation call and the license file refresh below.
            using (m_ResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown))
            {
                var updateActivationsTask = m_GenesisLicensingService.UpdateActivations(genesisRequest, ct);
                // Blocks the calling thread until the service answers; ConfigureAwait(false) keeps
                // the continuation off any captured context.
                var result = updateActivationsTask.ConfigureAwait(false).GetAwaiter().GetResult();
                // On failure Results is an empty list; on success both Id and SeatId carry the
                // service's SeatId.
                var results = result.Success ? result.Value.Results.Select(seatManagementResult => new Ipc.Messages.SeatManagementResult()
                {
                    Id = seatManagementResult.SeatId,
                    Message = seatManagementResult.Message,
                    SeatId = seatManagementResult.SeatId,
                    StatusCode = seatManagementResult.StatusCode
                }).ToList() : new();

                // ResponseCode is the service's code in both cases, and the status is either the
                // fixed success text or the service's error text.
                var response = new Ipc.Messages.ActivationManagementResponse
                {
                    Results = results,
                    ResponseStatus = result.Success
                        ? "Successfully processed activation management call"
                        : result.Error,
                    ResponseCode = result.Code
                };

                // The refresh runs whether or not the activation call succeeded, and its outcome
                // does not change the response.
                UpdateEntitlementLicenseFile(ct);

                return response;
            }
        }

        /// <summary>
        /// Fetches a fresh entitlement license file and, on success or on code 404005, which is
        /// treated the same way, rebuilds the resolver with null arguments tagged as a
        /// license-update source. Any other failure leaves the resolver unchanged.
        /// </summary>
        private void UpdateEntitlementLicenseFile(CancellationToken ct)
        {
            using (m_ResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown))
            {
                var updateLicenseFileTask = m_GenesisLicensingService.UpdateEntitlementLicenseFile(ct);
                var result = updateLicenseFileTask.ConfigureAwait(false).GetAwaiter().GetResult();
                // Skip checking for update - force refresh

            if (result.Success || result.Code == 404005)
                {
                    m_ResolverProvider.UpdateResolver(null, null, UpdateResolverSource.UpdateLicenseOperation);
                }
            }
        }
    }
}
