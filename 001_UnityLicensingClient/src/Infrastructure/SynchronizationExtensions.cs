using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Infrastructure
{
    public static class SynchronizationExtensions
    {
        /// <summary>
        /// Enters the semaphore and returns an object that releases it on Dispose.
        /// </summary>
        public static IDisposable Lock(this SemaphoreSlim semaphore, CancellationToken ct = default)
        {
            semaphore.Wait(ct);
            return DisposableHelper.Disposable(() => semaphore.Release());
        }

        /// <summary>
        /// Blocks until the task completes; its exception is rethrown as is, not wrapped.
        /// </summary>
        public static void WaitSync(this Task task)
        {
            task.ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
