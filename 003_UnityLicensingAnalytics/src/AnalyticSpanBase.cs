/*
 * Base for timed analytics spans. It records the UTC start time when created and tags the span's
 * start, end and duration in milliseconds. Send stops and disposes the underlying activity.
 * Dispose calls Send, so a using block sends the span when it ends.
 */
using System;
using System.Diagnostics;

namespace Unity.Licensing.Analytics
{
    public abstract class AnalyticSpanBase : IDisposable
    {
        public const string SpanStartTimeKey = "spanStartTime";
        public const string SpanEndTimeKey = "spanEndTime";
        public const string DurationKey = "duration";
        long? m_Duration;
        /// <summary>
        /// The property initializer runs before the constructor body, so the start tag at
        /// construction already has this value.
        /// </summary>
        protected DateTime SpanStartTime { get; } = DateTime.UtcNow;
        public Activity Activity { get; }

        protected AnalyticSpanBase(string name, bool forceNewSpan = false)
        {
            // With forceNewSpan, a span started inside another activity still begins a trace on
            // the correlation ID.
            Activity = AnalyticService.StartActivity(name, forceNewSpan);
            AddData(SpanStartTimeKey, SpanStartTime);
        }

        public string CorrelationId => Activity?.RootId;

        public long? Duration
        {
            get => m_Duration;
            // Also writes the value as the duration tag, so the tag and property always agree.
            private set
            {
                m_Duration = value;
                AddData(DurationKey, value);
            }
        }

        protected void AddData(string key, object value)
        {
            Activity?.SetTag(key, value);
        }

        /// <summary>
        /// Unlike tags, baggage passes to child activities; null values and keys already present
        /// are ignored.
        /// </summary>
        protected void AddContext(string key, string value)
        {
            AnalyticService.SetTraceContext(Activity, key, value);
        }

        public virtual void Send()
        {
            var spanEndTimestamp = DateTime.UtcNow;
            AddData(SpanEndTimeKey, DateTime.UtcNow);
            // For example, a start at 10:00:00.000 and an end at 10:00:01.250 give 1250. Set
            // before Stop, so exporters see the duration.
            Duration = Convert.ToInt64((spanEndTimestamp - SpanStartTime).TotalMilliseconds);
            Activity?.Stop();

            Activity?.Dispose();
        }

        public void Dispose()
        {
            Send();
        }
    }
}
