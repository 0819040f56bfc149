/*
 * Gathers logging locations and settings: the log, log4net config, logging rules and audit file
 * paths, the audit line layout, and a logger factory that callers can set but only this class can
 * read.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    internal static class Logging
    {
        /// <summary>
        /// Each audit line starts with the UTC date and time to milliseconds, followed by the
        /// message and a newline.
        /// </summary>
        internal const string AuditPattern = "%utcdate{yyyy-MM-dd HH:mm:ss.fff} %message%newline";

        internal static string LogFilePath => Path.Combine(UnityPaths.LogfileDirectory, "Unity.Licensing.Client.log");
        internal static string Log4NetConfigFilePath => Path.Combine(UnityPaths.UnityUserDirectory, "config", "Unity.Licensing.Client.logging.config");
        internal static string LoggingRulesFilePath => Path.Combine(UnityPaths.UnityUserDirectory, "config", "Unity.Licensing.Client.logging.rules.json");
        internal static ILoggerFactory LoggerFactory { private get; set; }

        internal static string AuditFilePath => Path.Combine(UnityPaths.LogfileDirectory, "Unity.Entitlements.Audit.log");
        /// <summary>
        /// The audit repository name is taken from the namespace of LoggerAuditService when the
        /// class is initialized.
        /// </summary>
        internal static readonly string AuditRepositoryName = typeof(Unity.Licensing.Client.Audit.LoggerAuditService).Namespace;
    }
}
