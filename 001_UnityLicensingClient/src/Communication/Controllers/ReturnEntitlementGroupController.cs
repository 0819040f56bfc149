/*
 * Returns several entitlement groups through IReturnEntitlementGroupService and reports the
 * outcome for each group. HandleRequest waits for the service and always answers 207, with one
 * ReturnEntitlementGroupResult per entry in ResultsWithCode. When the batch as a whole failed, the
 * overall error is logged and replaces the "Success" status text. ToIpcResult maps each entry's
 * Value, Code and Error to the group id, status code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller that handles a request to return an entitlement group
/// </summary>
[Obsolete("This class is obsolete. Use  ReturnEntitlementGroupControllerV2 instead.")]
internal class ReturnEntitlementGroupController : Controller<ReturnEntitlementGroupRequest>
{
    private readonly IReturnEntitlementGroupService m_ReturnEntitlementGroupService;
    private readonly ILogger<ReturnEntitlementGroupController> m_Logger;

    public ReturnEntitlementGroupController(IReturnEntitlementGroupService returnEntitlementGroupService, ILogger<ReturnEntitlementGroupController> logger)
    {
        m_ReturnEntitlementGroupService = returnEntitlementGroupService;
        m_Logger = logger;
    }

    /// <inheritdoc />
    public override Response HandleRequest(ReturnEntitlementGroupRequest request, CancellationToken ct = default)
    {
        var result = m_ReturnEntitlementGroupService.ReturnEntitlementGroups(request.EntitlementGroupIds.ToList(), ct)
            .ConfigureAwait(false).GetAwaiter().GetResult();

        var response = new ReturnEntitlementGroupResponse
        {
            ResponseCode = 207, // Multi-Status
            ResponseStatus = "Success",
            ReturnEntitlementGroupResults = ToIpcResult(result.ResultsWithCode).ToList()
        };

        // The top-level code stays 207 even on failure; callers must read each entry's StatusCode,
        // and the overall error changes only the status text.
        if (result is { Success: false })
        {
            m_Logger.LogError(result.Error);
            response.ResponseStatus = result.Error;
        }

        return response;
    }

    public static IEnumerable<ReturnEntitlementGroupResult> ToIpcResult(IEnumerable<ResultWithCode<string>> returns)
    {
        // Select is lazy; the ToList in HandleRequest runs it once, so the response holds a fixed
        // list.
        return returns.Select(x => new ReturnEntitlementGroupResult
        {
            Message = x.Error,
            StatusCode = x.Code,
            EntitlementGroupId = x.Value
        });
    }
}
