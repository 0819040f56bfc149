/*
 * Reports client start-up with three values. These are the time between process launch and
 * building the event, the long options that were passed, and which known configuration keys are
 * present. For configuration only the key names are recorded, never their values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Licensing.Analytics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class ClientStartEvent : ClientEventBase
    {
        public const string EventTypeName = "licensing.client.clientStarted.v1";

        private const string k_KeyTimeToStartProcess = "timeToStartProcess";
        private const string k_KeyServicesConfig = "servicesConfig";
        private const string k_KeyClientArgs = "clientArgs";

        /// <summary>
        /// Allow-list for servicesConfig: a configuration key is reported only if it matches an
        /// entry exactly, case-sensitively. The repeated entry changes nothing, because Intersect
        /// yields distinct keys.
        /// </summary>
        private readonly string[] SupportedClientConfigKeys = 
        {
            "licensingDisableAnalytics",
            "licensingServiceBaseUrl",
            "licensingServiceTimeoutSec",
            "toolset",
            "licenseUpdateMaxIntervalMinutes",
            "autoShutdownDelaySeconds",
            "enableProxyAutoconfig",
            "SERVER_BASE_URL",
            "configurationPollingPeriod",
            "servicesConfigBaseUrl",
            "packageAccessControlListBaseUrl",
            "packageAccessControlListUpdateRetryCount",
            "packageAccessControlListUpdateIntervalHours",
            "clientContextUserIdentifier",
            "clientContextMachineIdentifier",
            "useActiveDirectory",
            "useUserIdentity",
            "useLegacyMachineBindings",
            "entitlementCacheTimeoutInSeconds",
            "clientConnectTimeoutSec",
            "clientHandshakeTimeoutSec",
            "clientResolveEntitlementsTimeoutSec",
            "enableFloatingApi",
            "enableEntitlementLicensing",
            "replicationPeriod",
            "licenseStoreUrl",
            "replicationPeriod"
        };
        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("clientArgs")
                .With("eventId")
                .With("parentId")
                .With("servicesConfig")
                .With("timeToStartProcess")
                .With("ts");

         public ClientStartEvent(IEnumerable<string> commandLineOptions, IEnumerable<KeyValuePair<string, string>> configuration) : base(EventTypeName)
        {
            // Both sequences are required; a null one throws ArgumentNullException before any data
            // is added.
            if (commandLineOptions == null) throw new ArgumentNullException(nameof(commandLineOptions));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));

            // Wall time since the operating system started this process, with both times compared
            // in UTC. A start 1.5 s before this line gives 1500 after rounding to whole
            // milliseconds.
            var timeToStart = DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime();
            AddData(k_KeyTimeToStartProcess, Convert.ToInt64(timeToStart.TotalMilliseconds));
            // Keeps only arguments that begin with "--" and strips that prefix: "--verbose"
            // becomes "verbose" and "--mode=x" becomes "mode=x". Arguments such as "-v" and bare
            // values are dropped. The query is lazy, so AddData receives the query itself, not a
            // list built here.
            AddData(k_KeyClientArgs, commandLineOptions
                .Where(s => s.StartsWith("--"))
                .Select(s => s.Substring(2, s.Length - 2)));

            // Intersect keeps the order in which the configuration keys appear and drops duplicate
            // keys.
            var configKeysSent = configuration.Select(kv => kv.Key).Intersect(SupportedClientConfigKeys);
            AddData(k_KeyServicesConfig, configKeysSent);
        }

    }
}
