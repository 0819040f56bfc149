using System;
using System.Threading;

namespace Unity.Licensing.Infrastructure
{
    public static class DisposableHelper
    {
        /// <summary>
        /// Returns an object that runs <paramref name="onDispose"/> once, on its first Dispose.
        /// </summary>
        public static IDisposable Disposable(Action onDispose)
        {
            return new ActionDisposable(onDispose);
        }

        sealed class ActionDisposable : IDisposable
        {
            Action m_OnDispose;

            public ActionDisposable(Action onDispose)
            {
                m_OnDispose = onDispose;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref m_OnDispose, null)?.Invoke();
            }
        }
    }
}
