/*
 * Base for single analytics events: it starts an activity at construction, collects tags and ends
 * the activity on Send.
 */
using System.Diagnostics;

namespace Unity.Licensing.Analytics
{
    public abstract class AnalyticEventBase
    {
        public Activity Activity { get; }

        public AnalyticEventBase(string name)
        {
            // Null when no source is set up or no listener samples it; every member below then
            // does nothing.
            Activity = AnalyticService.StartActivity(name);
        }

        public string CorrelationId => Activity?.RootId;

        protected void AddData(string key, object value)
        {
            Activity?.SetTag(key, value);
        }

        public virtual void Send()
        {
            Activity?.Stop();
            Activity?.Dispose();
        }
    }
}
