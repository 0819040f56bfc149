/*
 * Static entry point for client analytics. Factory methods create span objects that callers then
 * fill in. The Send methods build one-off events and send them at once. Errors go out as
 * ClientErrorEvent; SendBindingErrors, SendConfigurationError, SendTopApplicationError and
 * SendIpcError each fix the error type and extra data for their case. The constants name
 * environment variables, configuration keys and field names common to events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using System.IO;

namespace Unity.Licensing.Client.Analytics
{
 public static class LicensingClientAnalytics
 {
     /// <summary>
     /// Of these names, only UserAgentBokkenEnvironmentVariable is read in this class, by
     /// IsBuildCi.
     /// </summary>
     public const string UserAgentEnvironmentVariable = "UNITY_LICENSING_USER_AGENT";
     public const string UserAgentBokkenEnvironmentVariable = "UNITY_THISISABUILDMACHINE";
     public const string LicensingClientDisableAnalyticsConfigKey = "licensingDisableAnalytics";
     public const string AnalyticsOptOutStatusCacheConfigKey = "optOutAnalyticsCache";

     /// <summary>
     /// Field names shared across events. They equal the ts, eventId, parentId, productAgent,
     /// operation and externalCorrelationId entries of the event schemas.
     /// </summary>
     public const string CommonFieldTs = "ts";
     public const string CommonFieldEventId = "eventId";
     public const string CommonFieldParentId = "parentId";
     public const string TraceContextProductAgentKey = "productAgent";
     public const string TraceContextSessionKey = "session";
     public const string TraceContextOperationKey = "operation";
     public const string TraceContextTransactionIdKey = "transactionId";
     public const string TraceContextExternalCorrelationIdKey = "externalCorrelationId";

     /// <summary>
     /// Only creates the span; nothing is sent here.
     /// </summary>
     public static ClientProcessSpan ClientProcessSpanStart()
     {
         return new ClientProcessSpan();
     }

     /// <summary>
     /// True only when the variable's value is "1". An unset variable or any other value, "true"
     /// included, gives false.
     /// </summary>
     public static bool IsBuildCi => Environment.GetEnvironmentVariable(UserAgentBokkenEnvironmentVariable)?.Equals("1", StringComparison.OrdinalIgnoreCase) ?? false;

     /// <summary>
     /// The event is sent before it is returned, so the caller receives an event that has already
     /// gone out.
     /// </summary>
     public static ClientStartEvent SendClientStartEvent(
         IEnumerable<string> args,
         IEnumerable<KeyValuePair<string, string>> configurations)
     {
         var clientStartEvent = new ClientStartEvent(args, configurations);
         clientStartEvent.Send();
         return clientStartEvent;
     }

     public static void SendIpcStartListeningEvent(string ipcServerType, bool isPrimary)
     {
         new IpcStartListeningEvent(ipcServerType, isPrimary).Send();
     }

     public static void SendEntitlementGroupLoadedEvent(IEntitlementGroup entitlementGroup, EntitlementGroupChangeReason reason)
     {
         // A null group sends nothing.
         if (entitlementGroup == null)
             return;

         // Keeps only the file name: a group loaded from /licenses/x.ulf reports "x.ulf". A null
         // or empty Path makes FileInfo throw.
         var licenseFileName = new FileInfo(entitlementGroup.Path).Name;
         // The organization id is passed empty and itemComponentKey keeps its default, so neither
         // key appears in this event. Null validation errors are replaced by an empty sequence,
         // because the event turns them into an array.
         new EntitlementGroupLoadedEvent(
             licenseFileName,
             entitlementGroup.Identifier,
             entitlementGroup.ValidationErrors ?? Enumerable.Empty<EntitlementGroupError>(),
             entitlementGroup.ValidFrom,
             entitlementGroup.ValidTo,
             entitlementGroup.LicenseType,
             entitlementGroup.ProductName,
             reason,
             string.Empty,
             entitlementGroup.UpdateDate).Send();
     }

     /// <summary>
     /// These factory methods only construct spans; the caller fills them in.
     /// </summary>
     public static ClientCliCommandSpan ClientCliCommandSpan(string command)
     {
         return new ClientCliCommandSpan(command);
     }

     public static BackgroundProcessSpan BackgroundProcessSpan(string processName, string operation)
     {
         return new BackgroundProcessSpan(processName, operation);
     }

     public static IpcConnectionSpan IpcConnectionSpan(int connectionCount, string sessionId, string ipcServerType)
     {
         return new IpcConnectionSpan(connectionCount, sessionId, ipcServerType);
     }

     public static IpcRequestSpan IpcRequestSpan()
     {
         return new IpcRequestSpan();
     }

     public static void SendNewEntitlementGrants(EntitlementGrantCache entitlementGrantCache, IEnumerable<Audit.AuditItem> auditItems)
     {
         // A null cache sends nothing. Otherwise the audit items go to the cache method, and an
         // event is sent only when that method returns at least one grant.
         if (entitlementGrantCache == null)
             return;
         var newGrants = entitlementGrantCache.GetNewGrantSinceLastAuditAndUpdateCache(auditItems);
         if (newGrants.Any())
             new EntitlementGrantEvent(newGrants).Send();
     }

     /// <summary>
     /// Base error types passed as errorType to ClientErrorEvent.
     /// </summary>
     public const string ErrorBindingValidation = "BindingValidation";
     public const string ErrorTopHandler = "TopApplicationError";
     public const string ErrorConfiguration = "ConfigurationFileLoad";
     public const string ErrorIpcError = "IpcError";

     public static void SendError(string errorType, string errorMessage, IDictionary<string, object> additionalData)
     {
         new ClientErrorEvent(errorType, errorMessage, additionalData).Send();
     }

     public static void SendBindingErrors(ContextValidation contextValidation)
     {
         // True when either of the two flags is set whose cases below carry the message "Skipped
         // validation check".
         var skippedContext = contextValidation.NoKeyInLicenseContext || contextValidation.NoLicenseContextKeySupported;
         // Arms are tried top to bottom and the first match wins. NoKeyInLicenseContext with a
         // Feature license yields UlfNoHardwareCheck, and the same flag with any other license
         // type yields NoKeyInLicenseContext. When no flag is set, both parts are empty.
         var (errorType, errorValue) = contextValidation switch
         {
             { NoKeyInLicenseContext: true, LicenseType: LicenseType.Feature } => ("UlfNoHardwareCheck", "Skipped validation check"),
             { NoKeyInLicenseContext: true } => ("NoKeyInLicenseContext", "Skipped validation check"),
             { NoLicenseContextKeySupported: true } => ("NoLicenseContextKeySupported", "Skipped validation check"),
             { IsLegacyMachineBindingFailedValidation: true } => ("IsLegacyMachineBindingFailedValidation", string.Empty),
             { IsNonLegacyMachineBindingRelatedFailedValidation: true } => ("IsNonLegacyMachineBindingRelatedFailedValidation", string.Empty),
             _ => ("", "")
         };

         // Every flag is sent, including those that did not decide the error type. bindings is
         // passed as an object and serialized into the JSON string that ClientErrorEvent builds.
         var additionalData = new Dictionary<string, object>
         {
             {"licenseType", contextValidation.LicenseType?.ToString("G")},
             {"isServerLicense", contextValidation.IsServerLicense},
             {"skippedContext", skippedContext},
             {"noLicenseContextKeySupported", contextValidation.NoLicenseContextKeySupported},
             {"noKeyInLicenseContext", contextValidation.NoKeyInLicenseContext},
             {"isLegacyFail", contextValidation.IsLegacyMachineBindingFailedValidation},
             {"isNonLegacyFail", contextValidation.IsNonLegacyMachineBindingRelatedFailedValidation},
             {"bindings", contextValidation.BindingMismatches},
         };

         // UlfNoHardwareCheck becomes "BindingValidation.UlfNoHardwareCheck". An empty type leaves
         // plain "BindingValidation", sent with an empty message.
         var eventType = string.IsNullOrEmpty(errorType) ? ErrorBindingValidation : $"{ErrorBindingValidation}.{errorType}";
         SendError(eventType, errorValue, additionalData);
     }

     public static void SendConfigurationError(string configFileName, string exceptionMessage)
     {
         // Builds the event directly rather than through SendError, with the file name as its only
         // extra data.
         new ClientErrorEvent(
             ErrorConfiguration,
             exceptionMessage,
             new Dictionary<string, object>
             {
                 { "configFileName", configFileName },
             }).Send();
     }

     public static void SendTopApplicationError(string errorMessage)
     {
         // No extra data is given, so additionalData is stored as an empty string.
         SendError(ErrorTopHandler, errorMessage, null);
     }

     /// <summary>
     /// additionalData is optional; when it is omitted, the stored additionalData is an empty
     /// string.
     /// </summary>
     public static void SendIpcError(string errorMessage, IDictionary<string, object> additionalData = null)
     {
         SendError(ErrorIpcError, errorMessage, additionalData);
     }
 }
}
