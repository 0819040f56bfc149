using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Create a global process wide mutex to share with other processes using the same lock file path
    /// </summary>
    internal class GlobalMutex : IDisposable
    {
        /// <summary>
        /// True only if this process created the named mutex and now owns it; it stays false once
        /// construction returns otherwise.
        /// </summary>
        public bool MutexAcquired => m_MutexAcquired;

        internal const string GlobalUnityLicensingClientMutexPrefix = "Unity.Licensing.Client.Pipe.";

        private readonly ILogger m_Logger;
        private readonly string m_PipeName;
        private ManualResetEvent m_ThreadStarted = new ManualResetEvent(false);
        private ManualResetEvent m_ResumeThread = new ManualResetEvent(false);
        private Thread m_AcquireMutexThread;
        private bool m_MutexAcquired = false;

        public GlobalMutex(ILogger logger, string pipeName)
        {
            m_Logger = logger;
            m_PipeName = pipeName;

            // Create the thread to try to acquire the mutex on
            m_AcquireMutexThread = new Thread(AcquireMutex);
            m_AcquireMutexThread.Start();

            // Waiting here guarantees m_MutexAcquired is already set when the constructor returns,
            // so callers can read MutexAcquired straight away.
            m_ThreadStarted.WaitOne(); // Do not exit this function until the thread has started
        }

        private void AcquireMutex()
        {
            var lockFilePath = UnityPaths.GetMutexPath(GlobalUnityLicensingClientMutexPrefix + m_PipeName);
            // A Mutex is owned by the thread that acquired it and must be released on that same
            // thread, so one dedicated thread holds it until Dispose.
            using (Mutex mutex = new(true, lockFilePath, out m_MutexAcquired))
            {
                m_Logger.LogInformation($"GlobalMutex {m_PipeName} created (on thread: {Thread.CurrentThread.ManagedThreadId})");
                // Signal only after the out parameter has been written, so the waiting constructor
                // sees the final ownership result.
                m_ThreadStarted.Set();

                // Caller did not acquire mutex, so we can exit this thread
                if (!m_MutexAcquired)
                {
                    return;
                }

                // Blocks the owning thread until Dispose sets the event, keeping the mutex held
                // for the object's lifetime.
                m_ResumeThread.WaitOne();

                try
                {
                    m_Logger.LogInformation("Releasing mutex {PipeName} (thread: {ManagedThreadId})", m_PipeName,
                        Thread.CurrentThread.ManagedThreadId);
                    mutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    m_Logger.LogError("Unable to release mutex {PipeName} (thread: {ManagedThreadId})", m_PipeName,
                        Thread.CurrentThread.ManagedThreadId);
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex; it is logged and rethrown.
                    throw;
                }
            }
        }

        /// <summary>
        /// Release the mutex and dispose resources
        /// </summary>
        public void Dispose()
        {
            m_ThreadStarted.Dispose();

            // If there is no one waiting for mutex (we didn't acquire it), then Set() is a no-op
            m_ResumeThread.Set();

            // Wait for thread to exit if we managed to acquire mutex
            m_AcquireMutexThread.Join();
            m_ResumeThread.Dispose();
        }
    }
}
