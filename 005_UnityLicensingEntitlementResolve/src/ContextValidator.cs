/*
 * Decides whether an entitlement group's required context matches the current machine, as exposed
 * by a context provider, and turns date and binding checks into errors on the group.
 * IsValidInContext walks each required key, skips keys the provider does not know, and compares
 * the rest with a comparer that treats null and empty as equal. Legacy machine-binding mismatches
 * are judged per platform, sometimes by finding a MAC address in the machine's list, and set a
 * legacy failure; other mismatches set a general failure. GetContextValidation and
 * ComputeValidationErrors both drive this walk, the first recording details and the second only
 * using the boolean.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementResolver
{
    public class ContextValidator : IContextValidator
    {
        private readonly ILogger<ContextValidator> m_Logger;
        private readonly IContextProvider m_ContextProvider;

        public ContextValidator(ILogger<ContextValidator> logger, IContextProvider contextProvider)
        {
            m_Logger = logger;
            m_ContextProvider = contextProvider;
        }

        /// <summary>
        /// Validates the context associated with a license and provides information about
        /// why the context is not deemed valid.
        /// </summary>
        /// <param name="contextBoundData">The entity to check against</param>
        /// <returns></returns>
        public ContextValidation GetContextValidation(IEntitlementGroup contextBoundData)
        {
            var contextValidation = new ContextValidation(contextBoundData);
            // The walk fills the passed object's mismatch list and flags. Its return value can be
            // dropped because IsValid is derived from the same flags the walk sets before
            // returning false.
            IsValidInContext(contextBoundData, contextValidation);
            return contextValidation;
        }

        public bool IsValidInContext(IContextBoundData contextBoundData, ContextValidation? contextValidation = null)
        {
            var reasons = new List<string>();

            var failWithLegacyMachineBindings = false;
            var failedValidation = false;
            // Cached across the MachineBinding1 and MachineBinding5 cases so the Windows MAC check
            // runs at most once per call; both cases check the same license MachineBinding5 value.
            bool? hasMacAddress = null;
            var contextSupported = m_ContextProvider.Keys.ToHashSet();
            // Counts required keys the provider knows. Zero at the end means nothing was enforced;
            // this is flagged, but the call still returns true.
            var validKeys = 0;

            // Copied into a dictionary so later cases can look up other required keys such as
            // MachineBinding5. A duplicate key in RequiredContext makes ToDictionary throw.
            var requiredCtx = contextBoundData.RequiredContext.ToDictionary(pair => pair.Key, pair => pair.Value);
            contextValidation?.SetNoKeyInLicenseContext(!requiredCtx.Any());

            foreach (var licenseContextKvp in requiredCtx)
            {
                var key = licenseContextKvp.Key;

                if (!contextSupported.Contains(key))
                {
                    m_Logger.LogWarning("Skipping enforcement for unknown context key: {LicenseContextKey}", key);
                    continue;
                }

                validKeys++;
                // A key fails when the provider has no value for it or the values differ. For
                // example, a license value of "" and a provider value of null count as equal and
                // are skipped.
                if (!m_ContextProvider.TryGetValue(key, out var machineContextValue) || !NullStringComparer.AreEqual(licenseContextKvp.Value, machineContextValue))
                {
                    switch (licenseContextKvp.Key)
                    {
                        // Note that legacy numbers are designed to overlap with 5.
                        case "Legacy.MachineBinding1":
                            // On Windows, a MachineBinding1 mismatch is forgiven when the
                            // license's MachineBinding5 address is in the machine list on Windows
                            // 10 or later. Without MachineBinding5, or on other platforms, it
                            // fails.
                            if (PlatformHelper.RuntimeInfo.IsWindows && requiredCtx.TryGetValue("Legacy.MachineBinding5", out var machineBinding5))
                            {
                                if (!hasMacAddress.HasValue)
                                    hasMacAddress = IsWindows10MachineBinding5Valid(machineBinding5);
                                failWithLegacyMachineBindings = failWithLegacyMachineBindings || !hasMacAddress.Value;
                            }
                            else
                            {
                                failWithLegacyMachineBindings = true;
                            }
                            break;
                        case "Legacy.MachineBinding2":
                            // The flipped-serial and empty-binding checks below only log; a
                            // MachineBinding2 mismatch fails on every platform.
                            if (PlatformHelper.RuntimeInfo.IsWindows && machineContextValue != null && licenseContextKvp.Value == EntitlementContext.LegacyLicense.WindowsLegacyMachineBindings.FlipAndCodeBytes(machineContextValue))
                            {
                                m_Logger.LogInformation("Hard disk serials flipped pairwise: {licenseContextKvp.Value} vs. {MachineContextValue}", licenseContextKvp.Value, machineContextValue);
                            }

                            if (PlatformHelper.RuntimeInfo.IsOSX && machineContextValue != null && machineContextValue.Length == 0
                                && requiredCtx.TryGetValue("Legacy.MachineBinding5", out var licenseMachineBinding5) && licenseMachineBinding5.Length != 0)
                            {
                                m_Logger.LogInformation("Machine binding 2 is empty");
                            }
                            failWithLegacyMachineBindings = true;
                            break;
                        case "Legacy.MachineBinding4":
                            // An empty license value matches a missing machine value and is not reported here.
                            if (PlatformHelper.RuntimeInfo.IsWindows)
                            {
                                failWithLegacyMachineBindings = true;
                            }
                            break;
                        case "Legacy.MachineBinding5":
                            // Uses the same cached Windows check as MachineBinding1. On macOS only
                            // the presence of the address matters, and on other platforms this
                            // mismatch does not fail.
                            if (PlatformHelper.RuntimeInfo.IsWindows)
                            {
                                if (!hasMacAddress.HasValue)
                                    hasMacAddress = IsWindows10MachineBinding5Valid(licenseContextKvp.Value);
                                failWithLegacyMachineBindings = failWithLegacyMachineBindings || !hasMacAddress.Value;
                            }
                            else if (PlatformHelper.RuntimeInfo.IsOSX)
                            {
                                failWithLegacyMachineBindings = failWithLegacyMachineBindings || !HasMacAddress(licenseContextKvp.Value);
                            }
                            break;
                        case "FirstPhysicalAddress":
                            // The value may include ":" separators, unlike MachineBinding5.
                            if (HasMacAddressFirstPhysicalAddress(licenseContextKvp.Value))
                            {
                                // continue skips the reason and error entries below, so a matching
                                // address leaves no record of the mismatch.
                                continue;
                            }
                            failedValidation = true;
                            break;
                        default:
                            failedValidation = true;
                            break;
                    }

                    // Every other mismatch, including forgiven legacy ones, is logged and
                    // recorded; null values print as NULL.
                    reasons.Add($"{licenseContextKvp.Key}: License value ({licenseContextKvp.Value ?? "NULL"}) != Current context ({machineContextValue ?? "NULL"})");
                    contextValidation?.AddError(licenseContextKvp.Key, machineContextValue, licenseContextKvp.Value);
                }
            }

            if (reasons.Any())
            {
                m_Logger.LogWarning("The following fields of your context don't match:\n\t" + string.Join("\n\t", reasons));
            }

            // Legacy failure is checked first, so when both kinds occur only the legacy flag is
            // set on the result.
            if (failWithLegacyMachineBindings)
            {
                m_Logger.LogError("Legacy MachineBinding validation failed");
                contextValidation?.SetLegacyFail();
                return false;
            }

            if (failedValidation)
            {
                m_Logger.LogError("Context validation failed");
                contextValidation?.SetNonLegacyFail();
                return false;
            }

            // Reached only when no failure was set. If, say, both required keys are unknown to the
            // provider, validKeys stays 0, the call returns true, and both keys are recorded with
            // the unknown-key placeholder.
            if (validKeys == 0)
            {
                m_Logger.LogWarning("License marked as valid without any known context keys");
                contextValidation?.SetNoLicenseContextKeySupported(requiredCtx);
            }

            return true;
        }

        private bool IsWindows10MachineBinding5Valid(string macAddress)
        {
            if (!PlatformHelper.RuntimeInfo.IsWindows)
            {
                return false;
            }

            var hasMacAddress = HasMacAddress(macAddress);
            if (!hasMacAddress)
            {
                m_Logger.LogInformation("MAC address {MacAddress} not found on system!", macAddress);
            }
            // Requires both Windows 10 or later and the address in the machine's list.
            return PlatformHelper.RuntimeInfo.IsWindows10OrGreater & hasMacAddress;
        }

        public void ComputeValidationErrors(IEntitlementGroup entitlementGroup)
        {
            // End-date expiry takes precedence; the offline-validity error is added only when the
            // end date has not passed.
            if (entitlementGroup.IsEndDateExpired())
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupIsExpired);
            }
            else if (entitlementGroup.IsUpdateDateExpired())
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupOfflineValidityPeriodIsExpired);
            }

            if (entitlementGroup.ValidFrom.HasValue && entitlementGroup.ValidFrom.Value > DateTime.UtcNow)
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupStartInFuture);
            }

            // Runs the context walk without a result object. ValidationErrors is a set, so
            // repeated calls do not duplicate an error.
            if (!IsValidInContext(entitlementGroup))
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseInvalidBindings);
            }
        }

        private bool HasMacAddress(string macAddress)
        {
            return m_ContextProvider.TryGetValue("Context.MacAddresses", out var macAddresses) && macAddresses.Contains(macAddress);
        }

        private bool HasMacAddressFirstPhysicalAddress(string macAddress)
        {
            // Matches the address either as listed or with ":" removed and in upper case.
            if (!m_ContextProvider.TryGetValue("Context.MacAddresses", out var macAddresses))
            {
                return false;
            }
            // Example: a list value of "aa:bb:cc" becomes "AABBCC", which matches a license value
            // "AABBCC" but not "aabbcc".
            return macAddresses.Contains(macAddress) || macAddresses.Replace(":", string.Empty).ToUpperInvariant().Contains(macAddress);
        }
    }

    internal static class NullStringComparer
    {
        /// <summary>
        /// Null and empty are the same value: AreEqual(null, "") and AreEqual("", null) are true,
        /// and AreEqual("x", null) is false. Otherwise the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        public static bool AreEqual(string? a, string? b)
        {
            if (string.IsNullOrEmpty(a))
            {
                return string.IsNullOrEmpty(b);
            }
            return string.Equals(a, b);
        }

    }
}
