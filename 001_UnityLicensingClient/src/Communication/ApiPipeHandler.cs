/*
 * Serves each message that arrives on a pipe connection. The raw bytes are deserialized and routed
 * by message type to a controller, and the controller's response is serialized and written back.
 * HandleRequest drives this path: InvokeControllerHandleRequest picks the controller and its
 * cancellation deadline, and SendResponse serializes, logs and sends the reply. One analytics span
 * per request is passed through to SendResponse, which records the final response on it and
 * disposes it. Failures at each stage become error responses built by CreateErrorResponse, so the
 * client still gets a reply unless sending itself fails, which is rethrown as an IOException.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiPipeHandler : PipeHandler
    {
        readonly ISerializer m_Serializer;
        readonly IControllerMapper m_ControllerMapper;
        // We only allocate timeouts from the configuration:
        readonly ILicensingClientConfiguration m_LicensingClientConfiguration;
        // Timeout measured from client doesn't include inter-process-communication time. We must construct timeout so that things are reported to the API.
        // We add a grace window to try to avoid race condition with a request that might be close to timeout.
        const float k_timeoutGraceSec = 0.2f;

        /// <summary>
        /// Only the serializer is checked for null here; the controller mapper and configuration
        /// are stored as given.
        /// </summary>
        public ApiPipeHandler(ILogger logger, Stream pipeStream, ISerializer serializer, IControllerMapper controllerMapper, ILicensingClientConfiguration licensingClientConfiguration) : base(logger, pipeStream)
        {
            m_Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            m_ControllerMapper = controllerMapper;
            m_LicensingClientConfiguration = licensingClientConfiguration;
        }

        public override void HandleRequest(byte[] messageBytes)
        {
            // The span is opened before parsing, so requests whose bytes cannot be parsed are
            // still measured and reported under the name UnknownRequest.
            using var ipcRequestSpan = LicensingClientAnalytics.IpcRequestSpan();
            object requestObject;

            try
            {
                requestObject = m_Serializer.Deserialize(messageBytes, 0, messageBytes.Length);
            }
            catch (Exception e) // We failed to parse the content.
            {
                // The raw bytes are decoded as UTF-8 only to echo them in the error status and the
                // log, because no request type is known at this point.
                var parseFailure = "Unable to parse request message: " + Encoding.UTF8.GetString(messageBytes);
                var response = CreateErrorResponse(IpcResponseCode.UnsupportedMediaType, parseFailure, e);
                SendResponse("UnknownRequest", response, ipcRequestSpan);
                return;
            }

            // Deserialization can succeed and still yield an object that is not a Message; that
            // case gets the same UnsupportedMediaType code but without the raw content in the
            // status.
            if (requestObject is Message message)
            {
                // The level check skips gathering the debug arguments when debug logging is off.
                if (m_Log.IsEnabled(LogLevel.Debug))
                    m_Log.LogDebug("REQ-{RequestNumber} | ID-{Id} | Received {RequestType} from {UserAgent}", RequestNumber, message.Id, message.MessageType, PipeContext.UserAgent);

                ipcRequestSpan.SetRequestName(message.MessageType);
                var responseMessage = InvokeControllerHandleRequest(message);
                // The request's Id is copied onto whatever response came back, including error
                // responses from the controller path, so the client can pair the reply with its
                // request.
                responseMessage.Id = message.Id;

                SendResponse(message, responseMessage, ipcRequestSpan);
            }
            else // Invalid request.
            {
                var response = CreateErrorResponse(IpcResponseCode.UnsupportedMediaType, "Unable to parse request message");
                SendResponse("UnknownRequest", response, ipcRequestSpan);
            }
        }

        void SendResponse(Message message, Response response, IpcRequestSpan ipcRequestSpan)
        {
            SendResponse(message.MessageType, response, ipcRequestSpan);
        }

        void SendResponse(string requestType, Response response, IpcRequestSpan ipcRequestSpan)
        {
            byte[] bytes;
            // The code is kept in its own variable so that the log line below reports the code of
            // the response actually sent, which changes when a serialization error replaces the
            // original response.
            var responseCode = response.ResponseCode;

            // Verify the response can be serialized
            try
            {
                bytes = m_Serializer.Serialize(response);
            }
            catch (Exception e)
            {
                var statusMessage = $"An unexpected error occurred while serializing the {requestType} response ([{responseCode}] {response.ResponseStatus})";
                // When the controller's response cannot be serialized, a small error response with
                // only a code and status is serialized in its place.
                response = CreateErrorResponse(IpcResponseCode.InternalServerError_OnSerialize, statusMessage, e);
                responseCode = response.ResponseCode;
                bytes = m_Serializer.Serialize(response);
            }

            m_Log.LogInformation("REQ-{RequestNumber} | Sending {response.MessageType} for request {RequestType} from {PipeContext.UserAgent} (LocalIPC/{PipeContext.ProtocolVersion}) [{ResponseCode}]:  {ResponseStatus}",
                RequestNumber, response.MessageType, requestType, PipeContext.UserAgent, PipeContext.ProtocolVersion, responseCode, response.ResponseStatus);

            // Send Response to client
            try
            {
                // SendMessage comes from the PipeHandler base class; any exception it throws is
                // wrapped in an IOException that carries the request type and the original status.
                SendMessage(bytes, 0);
            }
            catch (Exception e)
            {
                var statusMessage = $"An unexpected error occurred while sending the {requestType} response ([{responseCode}] {response.ResponseStatus})";
                // This error response is not sent; it only becomes the response recorded on the
                // analytics span in the finally block.
                response = CreateErrorResponse(IpcResponseCode.InternalServerError_OnSend, statusMessage, e);

                throw new IOException(statusMessage, e);
            }
            finally
            {
                // The finally block runs on success and on send failure, so the span records a
                // response and is closed in both cases.
                ipcRequestSpan.SetResponse(response);
                ipcRequestSpan.Dispose();
            }
        }

        /// <summary>
        /// Returns a Response in every handled case: a blank type gives BadRequest, a null
        /// controller gives NotImplemented, cancellation gives RequestTimeout, an ApiException
        /// gives its own ErrorResponse, and any other exception gives InternalServerError.
        /// </summary>
        internal Response InvokeControllerHandleRequest<TMessage>(TMessage requestMessage) where TMessage : Message
        {
            var requestMessageType = requestMessage.MessageType;
            if (string.IsNullOrWhiteSpace(requestMessageType))
            {
                return CreateErrorResponse(IpcResponseCode.BadRequest, "Invalid request type: " + requestMessageType);
            }

            try
            {
                // The mapper gets the connection's PipeContext as well as the type, so which
                // controller is returned can depend on the connected client.
                var controller = m_ControllerMapper.GetController(requestMessageType, PipeContext);
                if (controller == null)
                {
                    return CreateErrorResponse(IpcResponseCode.NotImplemented, "No controller found for processing request of type: " + requestMessageType);
                }

                // The message type selects the deadline: the first group uses
                // EditorUpdateLicenseTimeout, the second uses EditorResolveEntitlementsTimeout,
                // each minus the grace window, and any other type runs with no cancellation at
                // all.
                switch (requestMessageType)
                {
                    case "BorrowLicenseRequest":
                    case "FeatureStatusRequest":
                    case "ReturnLicenseRequest":
                    case "ULFActivationRequest":
                    case "UpdateLicenseRequest":
                    case "ActivationManagementRequest":
                    case "GetSeatsRequest":
                    case "ReturnBorrowRequest":
                    case "ReturnEntitlementGroupRequest":
                    case "SerialNumberValidationRequest":
                    case "ReturnEntitlementGroupRequestV2":
                    case "UpdateLicenseRequestV2":
                    {
                        // The using block disposes the token source once HandleRequest returns; a
                        // controller that observes the token and is cancelled throws
                        // OperationCanceledException, which is caught below.
                        using (var timeoutSource = new CancellationTokenSource(m_LicensingClientConfiguration.EditorUpdateLicenseTimeout - TimeSpan.FromSeconds(k_timeoutGraceSec)))
                        {
                            return controller.HandleRequest(requestMessage, timeoutSource.Token);
                        }
                    }
                    case "AlfGenerationRequest":
                    case "LicenseImportRequest":
                    case "EntitlementsRequest":
                    case "EntitlementGroupsDetailsRequest":
                    case "AccessTokenRequest":
                    case "EntitlementDetailsRequest":
                    case "HandshakeRequest":
                    case "ManualLicenseActivationRequest":
                    {
                        using (var timeoutSource = new CancellationTokenSource(m_LicensingClientConfiguration.EditorResolveEntitlementsTimeout - TimeSpan.FromSeconds(k_timeoutGraceSec)))
                        {
                            return controller.HandleRequest(requestMessage, timeoutSource.Token);
                        }
                    }
                    default:
                    {
                        return controller.HandleRequest(requestMessage, cancellationToken: default);
                    }
                }
            }
            catch (OperationCanceledException ocex)
            {
                // This catch comes before the general one, so a cancelled token is reported as
                // RequestTimeout rather than InternalServerError.
                return CreateErrorResponse(IpcResponseCode.RequestTimeout, "Request timed out", ocex);
            }
            catch (ApiException ex)
            {
                // An ApiException already carries a ready Response, which is returned as is;
                // HandleRequest then sets its Id.
                return ex.ErrorResponse;
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(IpcResponseCode.InternalServerError, "An unexpected error occurred while processing the request", ex);
            }
        }

        /// <summary>
        /// Every error response is logged at error level with the request number and client
        /// details, with the code written both as a number (D) and as its enum name (G); all error
        /// replies share ApiException.MessageType as their message type.
        /// </summary>
        Response CreateErrorResponse(IpcResponseCode responseCode, string responseStatus, Exception exception = null)
        {
            m_Log.LogError(exception, "REQ-{RequestNumber} | Unable to process IPC message from {PipeContext.UserAgent} (Protocol {PipeContext.ProtocolVersion}): [{ResponseCode:D} {ResponseCodeText:G}] {ResponseStatus}",
                RequestNumber, PipeContext.UserAgent, PipeContext.ProtocolVersion, responseCode, responseCode, responseStatus);

            return new Response(ApiException.MessageType)
            {
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus
            };
        }
    }
}
