/*
 * Seeds each span the same way as the client event base: the current Activity's id, parent id and
 * start time in Unix milliseconds, all null without an Activity. Its write-only properties store
 * their values as span context under fixed keys.
 */
using System.Diagnostics;
using Unity.Licensing.Analytics;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics;

public class ClientSpanBase : AnalyticSpanBase
{
    public ClientSpanBase(string name) : base(name, false)
    {
        AddData("eventId", Activity.Current?.Id);
        AddData("parentId", Activity.Current?.ParentId);
        AddData("ts", Activity.Current?.StartTimeUtc.ToUnixTimeMilliseconds());
    }

    public string? ProductAgent { set => AddContext("productAgent", value); }
    public string? Operation { set => AddContext("operation", value); }
    public string? ExternalCorrelationId { set => AddContext("externalCorrelationId", value); }
    public string? TransactionId { set => AddContext("transactionId", value); }
}
