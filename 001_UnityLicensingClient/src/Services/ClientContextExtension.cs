/*
 * Logs, at information level, which context keys the provider holds. It leaves out eight device
 * and operating-system keys and any key whose value is null, empty or whitespace.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Services
{
    public static class ClientContextExtension
    {
        public static void LogContextItems(this IContextProvider provider, ILogger log)
        {
            // A null provider logs nothing.
            if (provider == null)
                return;
            
            var contextItems = provider.Keys
                .Where(key => key != "DeviceModel"
                              && key != "DeviceName"
                              && key != "OperatingSystem"
                              && key != "ProcessorCount"
                              && key != "ProcessorType"
                              && key != "OperatingSystemNumeric"
                              && key != "PhysicalMemoryMB"
                              && key != "SystemLanguageISO"
                              && !string.IsNullOrWhiteSpace(provider.GetValue(key))); // Filter null/empty/whitespace values
            
            // Only key names are joined, never values, and invariant formatting keeps the text
            // independent of culture. With KeyA set to "x", DeviceName to "pc" and KeyB to "", the
            // log reads "context item: KeyA".
            log.LogInformation(FormattableString.Invariant($"context item: {string.Join(", ", contextItems)}"));
        }
    }
}
