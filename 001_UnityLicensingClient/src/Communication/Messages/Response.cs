/*
 * Base reply with a numeric code and status. The parameterless constructor names the message after
 * its class, and the other sets the name explicitly.
 */
#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class Response : Message
    {
        public int ResponseCode { get; set; }
        public string ResponseStatus { get; set; }

        public Response()
        {
        }

        public Response(string messageType) : base(messageType)
        {
        }
    }
}
