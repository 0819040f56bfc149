using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Platform
{
    /// <summary>
    /// Queue of processes on one named system mutex. Each member holds a ticket file (locked while
    /// the process lives) in a folder of the queue, so members can tell whether others still
    /// wait; the member that gets the mutex is told through <see cref="OnMutexAcquired"/>.
    /// A mutex belongs to the thread that took it, so one dedicated thread waits for it, holds it
    /// and releases it.
    /// </summary>
    public class MutexWaitingQueue : IDisposable
    {
        const string k_QueueFolderName = "licensing-mutex-queues";
        static readonly TimeSpan k_WaitStep = TimeSpan.FromMilliseconds(200);

        readonly string m_Name;
        readonly ILogger m_Logger;
        readonly ManualResetEventSlim m_Quit = new ManualResetEventSlim(false);
        readonly object m_Lock = new object();
        FileStream m_Ticket;
        Thread m_Thread;
        volatile bool m_IsHoldingMutex;

        public event EventHandler OnMutexAcquired;

        public MutexWaitingQueue(string name, ILogger logger)
        {
            m_Name = name;
            m_Logger = logger;
        }

        public bool IsHoldingMutex => m_IsHoldingMutex;

        /// <summary>
        /// Joins the queue; returns at once, the event fires when this process gets the mutex.
        /// </summary>
        public void GetInQueue()
        {
            lock (m_Lock)
            {
                if (m_Thread != null)
                {
                    return;
                }

                m_Ticket = CreateTicket(m_Name);
                m_Thread = new Thread(WaitAndHoldMutex) { IsBackground = true, Name = "MutexWaitingQueue" };
                m_Thread.Start();
            }
        }

        /// <summary>
        /// True while some process is in the queue of the name (holding or waiting for the mutex).
        /// </summary>
        public static bool IsUsed(string name)
        {
            return CountLiveTickets(name) > 0;
        }

        /// <summary>
        /// Leaves the queue (releasing the mutex if held) and tells whether no other process is
        /// still in it.
        /// </summary>
        public bool QuitAndCheckIfLast()
        {
            Quit();
            return !IsUsed(m_Name);
        }

        public void Dispose()
        {
            Quit();
            m_Quit.Dispose();
        }

        void Quit()
        {
            Thread thread;
            lock (m_Lock)
            {
                thread = m_Thread;
                m_Thread = null;
                m_Quit.Set();
            }

            thread?.Join();

            lock (m_Lock)
            {
                m_Ticket?.Dispose();
                m_Ticket = null;
            }
        }

        void WaitAndHoldMutex()
        {
            try
            {
                using var mutex = new Mutex(false, UnityPaths.GetMutexPath(m_Name));
                if (!WaitForMutex(mutex))
                {
                    return;
                }

                m_IsHoldingMutex = true;
                m_Logger.LogInformation("Mutex acquired for queue {Name}", m_Name);
                try
                {
                    OnMutexAcquired?.Invoke(this, EventArgs.Empty);
                    m_Quit.Wait();
                }
                finally
                {
                    m_IsHoldingMutex = false;
                    mutex.ReleaseMutex();
                    m_Logger.LogInformation("Mutex released for queue {Name}", m_Name);
                }
            }
            catch (Exception e)
            {
                m_Logger.LogError(e, "Error in mutex waiting queue {Name}", m_Name);
            }
        }

        /// <summary>
        /// Waits in short steps so that leaving the queue is seen while waiting.
        /// </summary>
        bool WaitForMutex(Mutex mutex)
        {
            while (!m_Quit.IsSet)
            {
                try
                {
                    if (mutex.WaitOne(k_WaitStep))
                    {
                        return true;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The previous holder ended without releasing it; the mutex is now ours.
                    m_Logger.LogWarning("Mutex of queue {Name} was abandoned by its previous holder", m_Name);
                    return true;
                }
            }

            return false;
        }

        static string GetQueueDirectory(string name)
        {
            var folderName = UnityPaths.GetMutexPath(name).Replace('\\', '_');
            return Path.Combine(Path.GetTempPath(), k_QueueFolderName, folderName);
        }

        static FileStream CreateTicket(string name)
        {
            var directory = GetQueueDirectory(name);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"{Environment.ProcessId}-{Guid.NewGuid():N}.ticket");
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Tickets that another open handle still locks; tickets left by ended processes are removed.
        /// </summary>
        static int CountLiveTickets(string name)
        {
            var directory = GetQueueDirectory(name);
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            var live = 0;
            foreach (var ticket in Directory.EnumerateFiles(directory, "*.ticket"))
            {
                try
                {
                    using (new FileStream(ticket, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    live++;
                }
            }

            return live;
        }
    }
}
