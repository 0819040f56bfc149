using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a GetSeatsRequest.
    /// </summary>
    public class GetSeatsResponse : Response
    {
        public List<Seat> Seats { get; set; }
    }
}
