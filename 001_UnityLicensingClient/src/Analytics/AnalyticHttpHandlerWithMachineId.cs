/*
 * Extends the analytic handler so each request also carries the machine id header, added after the
 * base headers; because the base helper skips keys already present, a machine id the caller set is
 * kept.
 */
using System.Net.Http;
using Unity.Licensing.Platform;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.Analytics;

public class AnalyticHttpHandlerWithMachineId<T> : AnalyticHttpHandler<T>
{
    private readonly MachineIdGenerator m_MachineIdGenerator;

    public AnalyticHttpHandlerWithMachineId(ILogger<AnalyticHttpHandler<T>> logger, MachineIdGenerator machineIdGenerator) : base(logger)
    {
        m_MachineIdGenerator = machineIdGenerator;
    }

    protected internal override void AppendAnalyticHeaders(HttpRequestMessage request)
    {
        base.AppendAnalyticHeaders(request);
        AddFieldToHeader(request, RequestHeaderMachineId, m_MachineIdGenerator.GetMachineId());
    }
}
