/*
 * Owns process-wide analytics state: the static ActivitySource, the correlation trace ID, and the
 * activities captured before initialization. SetupCaptureActivitiesBeforeInit can run first so
 * that early events are kept. The constructor then builds the tracer provider, marks the service
 * initialized, and exports any captured activities that have stopped. Event and span classes start
 * activities through the static StartActivity. Dispose flushes, shuts down and resets all static
 * state so a later setup starts fresh.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Trace;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Analytics
{
    public class AnalyticService : IDisposable
    {
        static Version s_AnalyticVersion = new Version("1.0");

        static bool s_IsInitialized = false;
        static ActivitySource Source { get; set; }
        static ActivityTraceId CorrelationId { get; set; }
        /// <summary>
        /// Keyed by activity ID. It is filled only while s_IsInitialized is false and is drained by
        /// SendPreInitAnalytics.
        /// </summary>
        static readonly ConcurrentDictionary<string, Activity> s_AccumulatedActivities = new ConcurrentDictionary<string, Activity>();

        TracerProvider m_TracerProvider;
        static ActivityListener s_ActivityListener;
        readonly IList<BaseExporter<Activity>> m_Exporters;
        readonly EventHandler m_ProcessExitHandler;
        bool m_Disposed;

        public static void SetupCaptureActivitiesBeforeInit(string sourceName, ActivityTraceId correlationId)
        {
            // Only one capture listener may exist; later calls keep the first source name and
            // correlation ID.
            if (s_ActivityListener != null)
            {
                return;
            }

            CorrelationId = correlationId;
            if (Source == null)
            {
                Source = new ActivitySource(sourceName, s_AnalyticVersion.ToString());
            }

            s_ActivityListener = new ActivityListener()
            {
                ShouldListenTo = (activitySource) => activitySource.Name == sourceName,
                Sample = (ref ActivityCreationOptions<ActivityContext> options) => ActivitySamplingResult.AllData,
                ActivityStarted = activity =>
                {
                    // Captures stop once the constructor sets s_IsInitialized, but the listener
                    // itself stays registered until Dispose.
                    if (!s_IsInitialized && !string.IsNullOrEmpty(activity.Id))
                    {
                        // A restarted ID replaces the earlier entry, so each ID is kept once.
                        s_AccumulatedActivities.AddOrUpdate(activity.Id, activity, (key, existingValue) => activity);
                    }
                },
                ActivityStopped = activity => { }
            };

            ActivitySource.AddActivityListener(s_ActivityListener);
        }

        public AnalyticService(TracerProviderBuilder tracerProviderBuilder, IList<BaseExporter<Activity>> exporters, string sourceName, ActivityTraceId correlationId = default)
        {
            // Replaces any source created during pre-init capture; the builder's AddSource uses
            // the same name, so the provider listens to it.
            Source = new ActivitySource(sourceName, s_AnalyticVersion.ToString());
            m_Exporters = exporters;
            CorrelationId = correlationId;
            // Flushes on process exit so that queued batches are not lost; Dispose removes it.
            m_ProcessExitHandler = (_, __) =>
            {
                FlushAndShutDown();
            };
            AppDomain.CurrentDomain.ProcessExit += m_ProcessExitHandler;
            // A null builder (analytics disabled) leaves m_TracerProvider null.
            m_TracerProvider = tracerProviderBuilder?.Build();
            s_IsInitialized = true;

            //send any pending events if we are initializing this package later
            SendPreInitAnalytics();
        }

        /// <summary>
        /// For each exporter, it takes the captured activities that have already stopped, removes
        /// them from the dictionary and exports them as one batch. It returns once the dictionary
        /// is empty. Activities still running stay captured.
        /// </summary>
        void SendPreInitAnalytics()
        {
            foreach (var exporter in m_Exporters)
            {
                if (s_AccumulatedActivities == null)
                {
                    break;
                }

                if (s_AccumulatedActivities.Count == 0)
                {
                    return;
                }

                var finishedActivities = s_AccumulatedActivities.Values.Where(x => x.IsStopped).ToArray();
                var batch = new Batch<Activity>(finishedActivities, finishedActivities.Length);

                foreach (var item in finishedActivities)
                {
                    s_AccumulatedActivities.TryRemove(item.Id, out _);
                }

                if (batch.Count > 0)
                {
                    exporter.Export(batch);
                }
            }
        }

        /// <summary>
        /// Returns null if no source exists (before setup or after Dispose) or if no listener
        /// samples the source.
        /// </summary>
        public static Activity StartActivity(string name, bool forceNewSpan = false)
        {
            if (Source == null)
            {
                return null;
            }

            // A new trace is used when there is no ambient activity or when the caller forces one.
            var shouldStartNewTrace = Activity.Current == null || forceNewSpan;
            Activity activity;
            if (shouldStartNewTrace && CorrelationId != default)
            {
                // Using CorrelationId as the parent trace ID with a default span ID makes every
                // root activity share that trace ID, so their RootId equals the correlation ID.
                activity = Source.StartActivity(name, ActivityKind.Internal, new ActivityContext(CorrelationId, default, ActivityTraceFlags.Recorded));
            }
            else
            {
                // This becomes a child of Activity.Current when one exists, which inherits its
                // trace ID.
                activity = Source.StartActivity(name);
            }
            return activity;
        }

        public static void SetTraceContext(Activity activity, string key, string value)
        {
            if (value == null)
            {
                return;
            }

            // GetBaggageItem also searches parent activities, so a key already set on an ancestor
            // is not added again.
            if (activity?.GetBaggageItem(key) == null)
            {
                activity?.AddBaggage(key, value);
            }
        }

        public Task<bool> ForceFlush(int timeoutMilliseconds = -1)
        {
            // Runs on the thread pool; without a provider the result is true.
            return Task.Run(() => m_TracerProvider?.ForceFlush(timeoutMilliseconds) ?? true);
        }

        public bool ShutDown(int timeoutMilliseconds = -1)
        {
            return FlushAndShutDown(timeoutMilliseconds);
        }

        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }

            try
            {
                // Unsubscribing first keeps the exit handler from flushing after teardown.
                AppDomain.CurrentDomain.ProcessExit -= m_ProcessExitHandler;
                FlushAndShutDown();
                using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                try
                {
                    // Waits at most 500 ms for the provider to dispose; on timeout, only the wait
                    // is cancelled and the task keeps running.
                    Task.Run(() =>
                    {
                        m_TracerProvider?.Dispose();
                    }).Wait(timeoutCancellationTokenSource.Token);
                }
                catch (OperationCanceledException) { }

                if (s_ActivityListener != null)
                {
                    s_ActivityListener.Dispose();
                    s_ActivityListener = null;
                }
                m_TracerProvider?.Dispose();
                Source?.Dispose();
                Source = null;
                s_AccumulatedActivities?.Clear();
                m_Exporters?.Clear();
                s_IsInitialized = false;
                CorrelationId = default;
            }
            finally
            {
                // Set in finally, so a failure during teardown still blocks a second run.
                m_Disposed = true;
            }
        }

        bool FlushAndShutDown(int timeoutMilliseconds = -1)
        {
            // Disposing the current activity stops it, so it is exported by the flush below.
            Activity.Current?.Dispose();
            m_TracerProvider?.ForceFlush(timeoutMilliseconds);
            return m_TracerProvider?.Shutdown(timeoutMilliseconds) ?? true;
        }
    }
}
