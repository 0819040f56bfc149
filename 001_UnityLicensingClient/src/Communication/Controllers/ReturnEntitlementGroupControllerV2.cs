/*
 * Handles a request to return a set of entitlement groups. It passes the request's group ids to
 * the return service, waits for the service to finish, and turns each per-group result into a
 * sub-status. The response always carries code 207 and one sub-status per returned result. Only
 * the overall status text changes, to the service's error, when the service reports overall
 * failure, and that error is also logged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// This controller is called when "ReturnEntitlementGroupRequestV2" is sent to licensing-client
    /// </summary>
    internal class ReturnEntitlementGroupControllerV2 : Controller<ReturnEntitlementGroupRequestV2>
    {
        private readonly IReturnEntitlementGroupService m_ReturnEntitlementGroupService;
        private readonly ILogger<ReturnEntitlementGroupControllerV2> m_Logger;

        public ReturnEntitlementGroupControllerV2(
            IReturnEntitlementGroupService returnEntitlementGroupService,
            ILogger<ReturnEntitlementGroupControllerV2> logger
        ) {
            m_ReturnEntitlementGroupService = returnEntitlementGroupService;
            m_Logger = logger;
        }
        
        public override Response HandleRequest(ReturnEntitlementGroupRequestV2 request, CancellationToken ct = default)
        {
            // HandleRequest is synchronous, so the asynchronous service call is completed by
            // blocking the calling thread. ToList materializes the request's ids before the call.
            var groupReturns = m_ReturnEntitlementGroupService.ReturnEntitlementGroups(request.EntitlementGroupIds.ToList(), ct)
                                                            .ConfigureAwait(false)
                                                            .GetAwaiter()
                                                            .GetResult();
            var response = new ReturnEntitlementGroupResponseV2
            {
                ResponseCode = 207,
                ResponseStatus = "Success",
                Results = FromResultWithCode(groupReturns.ResultsWithCode).ToList()
            };

            // The code stays 207 either way, so callers read the individual outcomes from Results.
            if (groupReturns is not null && !groupReturns.Success)
            {
                m_Logger.LogError(groupReturns.Error);
                response.ResponseStatus = groupReturns.Error;
            }

            return response;
        }

        private static IEnumerable<SubStatus> FromResultWithCode(IEnumerable<ResultWithCode<string>> returns)
        {
            // Maps fields one to one: Error becomes Message, Code becomes StatusCode and Value
            // becomes Id. The projection is deferred until ToList runs in HandleRequest.
            return returns.Select(x => new SubStatus
            {
                Message = x.Error,
                StatusCode = x.Code,
                Id = x.Value
            });
        }
    }
}
