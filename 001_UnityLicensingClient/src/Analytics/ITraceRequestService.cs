/*
 * Starts disposable trace scopes and reads back the current trace's data.
 */
using System;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics
{
    public interface ITraceRequestService
    {
        IDisposable StartTrace(TraceData data);

        Result<TraceData> GetCurrentTraceData();
    }
}
