/*
 * Carries the reason for revoking a lease; the private parameterless constructor sets it to "N/A".
 */
namespace Unity.Licensing.Server.Shared.Contracts
{
    public class LeaseRevocationRequest
    {
        public LeaseRevocationRequest(string reason)
        {
            Reason = reason;
        }

        LeaseRevocationRequest()
        {
            Reason = "N/A";
        }

        public string Reason { get; set; }
    }
}
