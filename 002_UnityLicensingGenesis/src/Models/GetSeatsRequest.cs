/*
 * Seats query; a null or empty orgId lists the seats of every organization of the user.
 */
namespace Unity.Licensing.Genesis.Models
{
    public class GetSeatsRequest
    {
        public string orgId { get; set; }
    }
}
