using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Infrastructure
{
    [ExcludeFromCodeCoverage]
    public class PeriodicTimerFactory : IPeriodicTimerFactory
    {
        /// <summary>
        /// Create a periodic timer
        /// </summary>
        /// <param name="period"></param>
        /// <returns>Returns a period timer that can be used in place of while loop and Task.Delay combination.</returns>
        public IPeriodicTimer Create(TimeSpan period)
        {
            return new LicensingPeriodicTimer(period);
        }
    }

    /// <summary>
    /// Thin wrapper over PeriodicTimer so refresh loops can be tested against IPeriodicTimer.
    /// </summary>
    public class LicensingPeriodicTimer : IPeriodicTimer, IDisposable
    {
        readonly PeriodicTimer m_Timer;

        public LicensingPeriodicTimer(TimeSpan period)
        {
            m_Timer = new PeriodicTimer(period);
        }

        /// <summary>
        /// PeriodicTimer allows one waiter at a time; it returns false after disposal and throws
        /// when the token is cancelled.
        /// </summary>
        public ValueTask<bool> WaitForNextTickAsync(CancellationToken token)
        {
            return m_Timer.WaitForNextTickAsync(token);
        }

        public void Dispose()
        {
            m_Timer.Dispose();
        }
    }

    /// <summary>
    /// Used only to be utilized in unit tests when testing Periodic functions
    /// for e.g. <see cref="Services.PeriodicBorrowFeatureStatusService"/>
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class TestPeriodicTimer : IPeriodicTimer, IDisposable
    {
        TaskCompletionSource<bool> m_Tcs = new TaskCompletionSource<bool>();

        /// <summary>
        /// This waits for the task to complete before completing
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken token)
        {
            await m_Tcs.Task;
            // A fresh source is created after each tick so the next wait blocks until the next
            // AdvanceTick. An AdvanceTick called before anyone waits lets the next wait pass at
            // once.
            m_Tcs = new TaskCompletionSource<bool>(false);
            return true;
        }

        /// <summary>
        /// This ends the current running task allowing the tick to continue on within the tests.
        /// </summary>
        public void AdvanceTick()
        {
            // TrySetResult makes repeated calls before a wait harmless; only one tick is released.
            m_Tcs.TrySetResult(true);
        }

        public void Dispose()
        {
        }
    }
}
