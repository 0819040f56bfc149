using System;
using System.Threading.Tasks;

namespace Unity.Licensing.Infrastructure
{
    public static class TaskEx
    {
        /// <summary>
        /// Starts the action without awaiting it; any exception, also one thrown synchronously,
        /// goes to <paramref name="onError"/>.
        /// </summary>
        public static void RunAndForget(Func<Task> action, Action<Exception> onError)
        {
            _ = RunAsync(action, onError);
        }

        static async Task RunAsync(Func<Task> action, Action<Exception> onError)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }
    }
}
