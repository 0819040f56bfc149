using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to an ActivationManagementRequest, with one result per seat.
    /// </summary>
    public class ActivationManagementResponse : Response, IMultiStatusResponse
    {
        public List<SeatManagementResult> Results { get; set; }

        public IEnumerable<SubStatus> GetSubStatuses() => Results ?? new List<SeatManagementResult>();
    }
}
