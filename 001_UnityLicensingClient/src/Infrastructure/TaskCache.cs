using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Infrastructure
{
    /// <summary>
    /// Shares one running task per key between concurrent callers; a completed task is reused
    /// for <see cref="CacheLifespan"/> after it finished, a faulted or cancelled one is replaced.
    /// </summary>
    public class TaskCache<TKey, TValue>
    {
        readonly object m_Lock = new object();
        readonly Dictionary<TKey, Entry> m_Entries = new Dictionary<TKey, Entry>();

        public TimeSpan CacheLifespan { get; set; }

        public Task<TValue> GetOrCreateAsync(TKey key, Func<Task<TValue>> factory, CancellationToken ct)
        {
            Task<TValue> task;
            lock (m_Lock)
            {
                if (!m_Entries.TryGetValue(key, out var entry) || !IsReusable(entry))
                {
                    entry = new Entry();
                    entry.Task = RunAndStamp(factory, entry);
                    m_Entries[key] = entry;
                }

                task = entry.Task;
            }

            // The token cancels only this caller's wait, not the shared task.
            return task.WaitAsync(ct);
        }

        bool IsReusable(Entry entry)
        {
            if (!entry.Task.IsCompleted)
            {
                return true;
            }

            if (!entry.Task.IsCompletedSuccessfully)
            {
                return false;
            }

            return DateTime.UtcNow - entry.CompletedAtUtc < CacheLifespan;
        }

        static async Task<TValue> RunAndStamp(Func<Task<TValue>> factory, Entry entry)
        {
            try
            {
                return await Task.Run(factory).ConfigureAwait(false);
            }
            finally
            {
                entry.CompletedAtUtc = DateTime.UtcNow;
            }
        }

        class Entry
        {
            public Task<TValue> Task;
            public DateTime CompletedAtUtc;
        }
    }
}
