/*
 * Fetches an organization's seats from the Genesis service and marks which of them are already
 * activated on this machine. HandleRequest copies orgId into the Genesis request model, waits
 * synchronously for GetSeats, and on success converts each seat with FromGenesisSeat. That
 * conversion checks the seat's SeatId against the entitlement group ids the current resolver
 * knows. The response code is always the Genesis result's code; on failure the seat list is empty
 * and the status carries the Genesis error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller able to handle requests to get seats
/// </summary>
internal class GetSeatsController : Controller<GetSeatsRequest>
{
    private readonly IGenesisLicensingService m_GenesisLicensingService;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="genesisLicensingService">Service used to get seats from Genesis</param>
    /// <param name="entitlementResolverProvider">Entitlement resolver provider</param>
    public GetSeatsController(IGenesisLicensingService genesisLicensingService, IEntitlementResolverProvider entitlementResolverProvider)
    {
        m_GenesisLicensingService = genesisLicensingService;
        m_EntitlementResolverProvider = entitlementResolverProvider;
    }

    /// <inheritdoc />
    public override Response HandleRequest(GetSeatsRequest request, CancellationToken ct = default)
    {
        var getSeatsRequest = new global::Unity.Licensing.Genesis.Models.GetSeatsRequest
        {
            orgId = request.orgId
        };

        var result = m_GenesisLicensingService.GetSeats(getSeatsRequest, ct).ConfigureAwait(false).GetAwaiter().GetResult();

        var seats = new List<Seat>();
        if (result.Success)
        {
            var resolver = m_EntitlementResolverProvider.Resolver;
            // The ids are collected into a list once and shared by every seat's lookup. With no
            // local groups, every seat gets IsActivatedOnThisMachine false.
            var seatIdsOnCurrentMachine = resolver.GetAllEntitlementGroupIds().ToList();
            seats.AddRange(result.Value.Seats.Select(seat => FromGenesisSeat(seat, seatIdsOnCurrentMachine)));
        }

        return new GetSeatsResponse
        {
            Seats = seats,
            ResponseCode = result.Code,
            ResponseStatus = result.Success ? "Successfully processed get seats call" : result.Error
        };
    }

    /// <summary>
    /// The fields are copied one for one, and only IsActivatedOnThisMachine is computed. For
    /// example, a seat with SeatId "A" is true only if "A" is among the local ids, compared with
    /// List's default case-sensitive string equality.
    /// </summary>
    private static Seat FromGenesisSeat(global::Unity.Licensing.Genesis.Models.Seat seat, ICollection<string> seatIdsOnCurrentMachine)
    {
        return new Seat
        {
            OrganizationId = seat.OrganizationId,
            OrganizationName = seat.OrganizationName,
            SubscriptionName = seat.SubscriptionName,
            SeatId = seat.SeatId,
            StartDate = seat.StartDate,
            EndDate = seat.EndDate,
            ActivationsLeft = seat.ActivationsLeft,
            IsActivatedOnThisMachine = seatIdsOnCurrentMachine.Contains(seat.SeatId)
        };
    }
}
