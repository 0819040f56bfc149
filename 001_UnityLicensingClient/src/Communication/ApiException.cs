/*
 * An exception whose message is the response status and which also carries a prebuilt Response
 * with the same code and status. That lets a caught failure go back to the peer as an ordinary
 * reply instead of ending the exchange.
 */
using System;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiException : Exception
    {
        /// <summary>
        /// JsonSerializer maps this type name to the plain Response class, so an error reply
        /// deserializes like any other response.
        /// </summary>
        public const string MessageType = "ApiErrorResponse";

        public Response ErrorResponse { get; }

        public ApiException(int responseCode, string responseStatus) : base(responseStatus)
        {
            ErrorResponse = CreateResponse(responseCode, responseStatus);
        }

        public ApiException(int responseCode, string responseStatus, Exception innerException) :
            base(responseStatus, innerException)
        {
            ErrorResponse = CreateResponse(responseCode, responseStatus);
        }

        private static Response CreateResponse(int responseCode, string responseStatus)
        {
            return new Response
            {
                MessageType = MessageType,
                ResponseCode = responseCode,
                ResponseStatus = responseStatus
            };
        }
    }
}
