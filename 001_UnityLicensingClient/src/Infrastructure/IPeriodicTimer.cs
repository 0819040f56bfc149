using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Infrastructure
{
    /// <summary>
    /// Timer that ticks at a fixed period, awaited in a loop.
    /// </summary>
    public interface IPeriodicTimer : IDisposable
    {
        /// <summary>
        /// Completes with true at the next tick, with false once the timer is disposed.
        /// </summary>
        ValueTask<bool> WaitForNextTickAsync(CancellationToken token);
    }

    public interface IPeriodicTimerFactory
    {
        IPeriodicTimer Create(TimeSpan period);
    }
}
