/*
 * Seeds every client analytic event with the current Activity's id, parent id and start time in
 * Unix milliseconds; with no current Activity all three are null.
 */
using System.Diagnostics;
using Unity.Licensing.Analytics;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics;

public abstract class ClientEventBase : AnalyticEventBase
{
    protected ClientEventBase(string name) : base(name)
    {
        AddData("eventId", Activity.Current?.Id);
        AddData("parentId", Activity.Current?.ParentId);
        AddData("ts", Activity.Current?.StartTimeUtc.ToUnixTimeMilliseconds());
    }
}
