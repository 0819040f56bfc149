/*
 * Stamps each HTTP request passing through this delegating handler with a fixed User-Agent, the
 * runtime identifier and, when a System.Diagnostics Activity is current, tracing values taken from
 * that Activity. Both Send and SendAsync run AppendAnalyticHeaders before handing the request to
 * the inner handler. That method reads the Activity's root id, operation name and 'productAgent'
 * and 'session' baggage, using GetCurrentTraceData for the last three. TraceData carries those
 * three values and formats them for the debug log. Custom headers already on the request are left
 * as they are, but the User-Agent is always replaced.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics;

public class AnalyticHttpHandler<TConsumer> : DelegatingHandler
{
    public const string RequestHeaderUnityProduct = "X-Product-Agent";
    public const string RequestHeaderRequestName = "X-Operation";
    public const string RequestHeaderIpcSession = "X-IpcSession";
    public const string RequestHeaderClientCorrelationId = "X-LicensingCorrelationId";
    public const string RequestHeaderMachineId = "X-MachineId";
    public const string RequestHeaderPlatform = "X-Platform";
    
    /// <summary>
    /// Computed once per closed generic type and reused for every request.
    /// </summary>
    private static readonly string k_UserAgent = ClientConst.GetUserAgent();
    private readonly ILogger<AnalyticHttpHandler<TConsumer>> m_Logger;

    public AnalyticHttpHandler(ILogger<AnalyticHttpHandler<TConsumer>> logger)
    {
        m_Logger = logger;
    }

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        AppendAnalyticHeaders(request);
        return base.Send(request, cancellationToken);
    }

    protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        AppendAnalyticHeaders(request);
        return base.SendAsync(request, cancellationToken);
    }

    protected internal virtual void AppendAnalyticHeaders(HttpRequestMessage request)
    {
        // Clearing first means a User-Agent set by the caller is replaced rather than combined
        // with this one.
        request.Headers.UserAgent.Clear();
        request.Headers.UserAgent.TryParseAdd(k_UserAgent);
        AddFieldToHeader(request, RequestHeaderPlatform, RuntimeInformation.RuntimeIdentifier);
        if (Activity.Current != null)
        {
            // RootId is shared by the whole trace, so every request made under one top-level
            // activity carries the same correlation id.
            AddFieldToHeader(request, RequestHeaderClientCorrelationId, Activity.Current?.RootId);
        }
        var analyticHeaders = GetCurrentTraceData();
        
        if(analyticHeaders is { Success: true })
        {
            m_Logger.LogDebug("[ANALYTIC]: {TraceData}", analyticHeaders.Value);
            // Adding a header whose value the header collection rejects throws; the exception is
            // only logged, and the headers after it in this block are not added.
            try
            {
                AddFieldToHeader(request, RequestHeaderUnityProduct, analyticHeaders.Value.ProductAgent);
                AddFieldToHeader(request, RequestHeaderRequestName, analyticHeaders.Value.RequestName);
                AddFieldToHeader(request, RequestHeaderIpcSession, analyticHeaders.Value.Session);
            }
            catch (Exception e)
            {
                m_Logger.LogDebug(e, "Couldn't set analytic headers");
            }
        }
        else
        {
            m_Logger.LogDebug("[ANALYTIC]: No DATA");
        }
    }

    /// <summary>
    /// Adds the header only when the key is absent, so a value already present wins, whether the
    /// caller set it or an earlier step did.
    /// </summary>
    private protected static void AddFieldToHeader(HttpRequestMessage request, string key, string? value)
    {
        if (!request.Headers.Contains(key))
        {
            request.Headers.Add(key, value);
        }
    }

    /// <summary>
    /// Returns a failed result when there is no current Activity; a missing baggage key yields a
    /// null value, because FirstOrDefault returns a default pair.
    /// </summary>
    private static Result<TraceData> GetCurrentTraceData()
    {
        if (Activity.Current != null)
        {
            return Result.Ok(new TraceData
            {
                RequestName = Activity.Current.OperationName,
                ProductAgent = Activity.Current.Baggage.FirstOrDefault(x => x.Key == "productAgent").Value,
                Session = Activity.Current.Baggage.FirstOrDefault(x => x.Key == "session").Value
            });
        }

        return Result.Fail<TraceData>("no activity");
    }
}

public class TraceData
{
    public string? RequestName { get; set; }
    public string? ProductAgent { get; set; }
    public string? Session { get; set; }

    /// <summary>
    /// Only non-empty fields are listed, joined by ' | '; for example RequestName 'Login' with only
    /// Session 'abc' also set gives 'RequestName: Login | Session: abc'.
    /// </summary>
    public override string ToString()
    {
        var values = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(RequestName))
        {
            values.Add("RequestName: " + RequestName);
        }
        if (!string.IsNullOrEmpty(ProductAgent))
        {
            values.Add("ProductAgent: " + ProductAgent);
        }

        if (!string.IsNullOrEmpty(Session))
        {
            values.Add("Session: " + Session);
        }

        return string.Join(" | ", values);
    }
}
