/*
 * Wraps OpenTelemetry tracing for the licensing client. The constructor builds a tracer provider
 * that listens to a static ActivitySource named after the entry assembly, and it forces W3C
 * activity IDs for the whole process. StartTrace opens an internal activity for each request and
 * stores product agent and session as baggage, unless an enclosing activity already carries them.
 * Disposing the returned object ends that activity. GetCurrentTraceData reads the ambient
 * Activity.Current back into TraceData, so code deeper in the same flow can recover the request
 * name, agent and session.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics
{
    public sealed class TraceRequestService : ITraceRequestService, IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(TraceRequestService));

        private static string s_LicensingClientProductName = GetProductAndVersionFromAssembly().productName;
        private static string s_LicensingClientVersion = GetProductAndVersionFromAssembly().version;

        private const string k_ProductAgentKey = "productAgent";
        private const string k_SessionKey = "session";

        /// <summary>
        /// The constructor subscribes the tracer provider to this source by name; without a
        /// listener, StartActivity returns null.
        /// </summary>
        private static ActivitySource s_Source = new ActivitySource(s_LicensingClientProductName, s_LicensingClientVersion);
        private TracerProvider m_TracerProvider;

        public TraceRequestService()
        {
            m_TracerProvider = Sdk.CreateTracerProviderBuilder()
                .SetResourceBuilder(ResourceBuilder.CreateDefault().AddService("TraceRequestService"))
                .AddSource(s_Source.Name)
                .Build();

            // These are process-wide static settings, so every Activity created afterwards in the
            // process uses W3C IDs, including those with hierarchical parents.
            Activity.DefaultIdFormat = ActivityIdFormat.W3C;
            Activity.ForceDefaultIdFormat = true;
        }

        public IDisposable StartTrace(TraceData data)
        {
            // The activity may be null when nothing samples it, which is why every later use goes
            // through ?. and a null can be returned.
            var activity = s_Source.StartActivity(data.RequestName, ActivityKind.Internal);

            try
            {
                if (!string.IsNullOrEmpty(data.ProductAgent))
                {
                    // GetBaggageItem also searches parent activities, so a nested trace keeps the
                    // outer agent instead of adding a second value.
                    if (activity?.GetBaggageItem(k_ProductAgentKey) == null)
                    {
                        activity?.AddBaggage(k_ProductAgentKey, data.ProductAgent);
                    }
                }

                if (!string.IsNullOrEmpty(data.Session))
                {
                    if (activity?.GetBaggageItem(k_SessionKey) == null)
                    {
                        activity?.AddBaggage(k_SessionKey, data.Session);
                    }
                }
            }
            catch (Exception e)
            {
                k_Log.Error(e.Message, e);
            }
            return activity;
        }

        public Result<TraceData> GetCurrentTraceData()
        {
            // Baggage includes inherited items, and FirstOrDefault on a missing key yields a
            // default pair, so ProductAgent or Session is null when absent.
            return Activity.Current != null ? 
                Result.Ok(new TraceData()
                {
                    RequestName = Activity.Current.OperationName,
                    ProductAgent = Activity.Current.Baggage.FirstOrDefault(x => x.Key == k_ProductAgentKey).Value,
                    Session = Activity.Current.Baggage.FirstOrDefault(x => x.Key == k_SessionKey).Value
                })
                : Result.Fail<TraceData>("no activity", null);
        }

        public void Dispose()
        {
            m_TracerProvider?.Dispose();
        }

        /// <summary>
        /// Both static fields call this separately, each reading the entry assembly's name and its
        /// file ProductVersion.
        /// </summary>
        static (string productName, string version) GetProductAndVersionFromAssembly()
        {
            var assembly = Assembly.GetEntryAssembly();
            var productVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            return (assembly.GetName().Name, productVersion);
        }
    }
}
