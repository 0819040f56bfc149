/*
 * Checks an entitlement group's time window and the machine context it is bound to, and records
 * the results. IsValidInContext compares each required license key with the value the
 * IContextProvider reports for this machine, and sorts mismatches into legacy machine-binding
 * failures and other failures. Machine-binding mismatches get platform-specific tolerance before
 * they count. ContextValidation collects the mismatches and flags when a caller wants detail
 * rather than just a bool, as GetContextValidation does. ComputeValidationErrors combines the
 * expiry, start-date and context checks into the group's ValidationErrors list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using log4net;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementResolver
{
    public static class ContextBoundDataExtensions
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ContextBoundDataExtensions));

        /// <summary>
        /// Holds the outcome of one context check. IsValidInContext sets its flags and adds its
        /// mismatches. Callers then read IsValid and BindingMismatches.
        /// </summary>
        public class ContextValidation
        {
            private IEntitlementGroup m_EntitlementGroup;
            
            private const string LicensingServerFloatingEntitlementId = "com.unity.services.licensing.floating";
            private const string UnknownContextKey = "UnknownContextKey";
            
            public ContextValidation(IEntitlementGroup entitlementGroup)
            {
                m_EntitlementGroup = entitlementGroup;
            }
            
            public struct BindingMismatch
            {
                public BindingMismatch(string key, string contextValue, string licenseValue)
                {
                    Key = key;
                    ContextValue = contextValue;
                    LicenseValue = licenseValue;
                }

                public string Key { get; set; }
                public string ContextValue { get; set; }
                public string LicenseValue { get; set; }
            }
            
            /// <summary>
            /// True when any entitlement in the group has the floating licensing-server identifier.
            /// </summary>
            public bool IsServerLicense => m_EntitlementGroup.Entitlements.Any(x => x.Identifier == LicensingServerFloatingEntitlementId);
            public License.Xml.Schema.LicenseType? LicenseType => m_EntitlementGroup.LicenseType;
            public bool NoKeyInLicenseContext { get; set; }
            public bool NoLicenseContextKeySupported { get; set; }
            public bool IsLegacyMachineBindingFailedValidation { get; set; }
            public bool IsNonLegacyMachineBindingRelatedFailedValidation { get; set; }
            public IList<BindingMismatch> BindingMismatches { get; } = new List<BindingMismatch>();
            /// <summary>
            /// A legacy failure and a non-legacy failure each make this false on their own.
            /// Mismatches that were tolerated, such as a matching MAC address, appear in neither
            /// flag.
            /// </summary>
            public bool IsValid => !IsLegacyMachineBindingFailedValidation && !IsNonLegacyMachineBindingRelatedFailedValidation;

            public void AddError(string key, string contextValue, string licenseValue)
            {
                BindingMismatches.Add(new BindingMismatch(key, contextValue, licenseValue));
            }
            
            public void SetLegacyFail()
            {
                IsLegacyMachineBindingFailedValidation = true;
            }
            
            public void SetNonLegacyFail()
            {
                IsNonLegacyMachineBindingRelatedFailedValidation = true;
            }

            /// <summary>
            /// Called when none of the license's keys is known to the provider. Each license entry
            /// is recorded as a mismatch with the placeholder UnknownContextKey as its context
            /// value. If the license context is empty, only the flag is set.
            /// </summary>
            public void SetNoLicenseContextKeySupported(Dictionary<string, string> licenseContext)
            {
                NoLicenseContextKeySupported = true;
                foreach (var licenseContextKey in licenseContext)
                {
                    AddError(licenseContextKey.Key, UnknownContextKey, licenseContextKey.Value);
                }
            }
            
            public void SetNoKeyInLicenseContext(bool emptyContext)
            {
                NoKeyInLicenseContext = emptyContext;
            }
        }

        /// <summary>
        /// Runs the same check as IsValidInContext but returns the filled-in validation object
        /// instead of a bool. The result is always a new, non-null instance.
        /// </summary>
        [NotNull]
        public static ContextValidation GetContextValidation(
            this IEntitlementGroup contextBoundData,
            [NotNull] IContextProvider context)
        {
            var validation = new ContextValidation(contextBoundData);
            
            IsValidInContext(contextBoundData, context, validation);
            
            return validation;
        }

        /// <summary>
        /// Keys the provider doesn't know are skipped. Every other key must match, or a mismatch
        /// sets legacyContextMach1Or2Or4 or etherIdMatched. The legacy flag is checked first, so a
        /// license with both kinds of mismatch reports only the legacy failure. contextValidation
        /// is optional; each update to it is null-conditional.
        /// </summary>
        public static bool IsValidInContext(this IContextBoundData contextBoundData,
            [NotNull] IContextProvider context,
            [CanBeNull] ContextValidation contextValidation = null)
        {
            var usedLegacyContexts = new List<string>();
            
            /* Handle the legacy machine binding and MAC address. */
            var legacyContextMach1Or2Or4 = false;
            var etherIdMatched = false;
            // Lazily computed, at most once per call, so bindings 4 and 5 share one lookup of the
            // binding 5 MAC address.
            bool? isWindows10GreaterWithMach5 = null;
            
            // A hash set makes the per-key membership test a constant-time lookup.
            var providerContextKeys = context.Keys.ToHashSet();
            var recognizedKeyCount = 0;

            // Copied into a dictionary so that the binding 2 and binding 4 cases can look up
            // binding 5 by key. ToDictionary throws ArgumentException if RequiredContext yields
            // the same key twice.
            var requiredContextKeyValues = contextBoundData.RequiredContext.ToDictionary(pair => pair.Key, pair => pair.Value);
            // Passes true when the license requires no context at all.
            contextValidation?.SetNoKeyInLicenseContext(!requiredContextKeyValues.Any());
            
            foreach (var mc in requiredContextKeyValues)
            {
                var licKey = mc.Key;

                if (!providerContextKeys.Contains(licKey))
                {
                    k_Log.Warn($"Skipping enforcement for unknown context key: {licKey}");
                    continue;
                }

                recognizedKeyCount++;

                // A key the provider lists but cannot return a value for is handled the same way
                // as an unequal value.
                if (!context.TryGetValue(licKey, out var contextValue) || !NullStringComparer.AreEqual(mc.Value, contextValue))
                {
                    switch (licKey)
                    {
                        case "Legacy.MachineBinding1":
                            legacyContextMach1Or2Or4 = true;
                            break;

                        case "Legacy.MachineBinding2":

                            /* Hard drive serials are sometimes flipped pairwise. */
                            if (PlatformHelper.RuntimeInfo.IsWindows && contextValue != null && mc.Value == Unity.Licensing.EntitlementContext.LegacyLicense.WindowsLegacyMachineBindings.FlipAndCodeBytes(contextValue))
                            {
                                k_Log.Info(
                                    $"Hard disk serials flipped pairwise: {mc.Value} vs. {contextValue}");
                            }

                            if (PlatformHelper.RuntimeInfo.IsOSX && contextValue != null && contextValue.Length == 0)
                            {
                                // On macOS, an empty context value while the license holds a
                                // non-empty binding 5 is logged. It is still a failure.
                                if (requiredContextKeyValues.TryGetValue("Legacy.MachineBinding5", out string m5) && m5.Length != 0)
                                {
                                    k_Log.Info("Machine binding 2 is empty.");
                                }
                            }

                            legacyContextMach1Or2Or4 = true;
                            break;

                        case "Legacy.MachineBinding4":

                            // On Windows, a binding 4 mismatch is tolerated only if the license
                            // also carries binding 5, and IsWindows10MachineBinding5Valid is true
                            // for it. On other platforms the case falls through to binding 2
                            // handling.
                            if (PlatformHelper.RuntimeInfo.IsWindows)
                            {
                                if (requiredContextKeyValues.TryGetValue("Legacy.MachineBinding5", out string value))
                                {
                                    if (isWindows10GreaterWithMach5 == null)
                                        isWindows10GreaterWithMach5 = IsWindows10MachineBinding5Valid(value);

                                    // Either machine binding 4 match or machine binding 5 is not available in system or not
                                    // a windows 10 system
                                    legacyContextMach1Or2Or4 |=
                                        (isWindows10GreaterWithMach5 == false);
                                }
                                else
                                {
                                    /* Legacy license but the current machine not the same type as the license was issued on. */
                                    legacyContextMach1Or2Or4 = true;
                                }
                                break;
                            }

                            /* Fall through. */
                            goto case "Legacy.MachineBinding2";

                        // On Windows, the mismatch is tolerated when the license's binding 5 MAC
                        // exists on a Windows 10 or later machine. On macOS it always fails. On
                        // any other platform it sets no failure flag, though it is still logged
                        // and recorded below.
                        case "Legacy.MachineBinding5":

                            if (PlatformHelper.RuntimeInfo.IsWindows)
                            {
                                if (isWindows10GreaterWithMach5 == null)
                                    isWindows10GreaterWithMach5 = IsWindows10MachineBinding5Valid(mc.Value);
                                
                                // Either machine binding 5 match or machine binding 5 is not available in system or not
                                // a windows 10 system
                                legacyContextMach1Or2Or4 |=
                                    (isWindows10GreaterWithMach5 == false);
                            }
                            /* Empty machine binding 5 used to not be stored in old licenses in OSX. The use of this
                             * binding 5 was decomissioned when we moved the machine binding from MAC address
                             * running cmd+Line to using IOPlatfromUUID running cmd. This also had the effect that
                             * the mach bind 5 became empty.
                             * For new licenses, it's stored as null (empty would after XSerializing back be null
                             * anyway) which currently doesn't match the new Mach5 UUID value.
                             */
                            else if (PlatformHelper.RuntimeInfo.IsOSX)
                            {
                                legacyContextMach1Or2Or4 = true;
                            }
                            break;

                        // A mismatch here is forgiven if any MAC address on this machine equals
                        // the license value. A colon-stripped, upper-cased form also counts, so
                        // "aa:bb:cc:dd:ee:ff" matches a license value of "AABBCCDDEEFF".
                        case "FirstPhysicalAddress":
                            var foundMacMatch = false;
                            var contextMacs = CommonUtils.GetMacAddresses();
                            foreach (var contextMac in contextMacs)
                            {
                                if (contextMac == mc.Value || 
                                    contextMac.Replace(":", string.Empty).ToUpperInvariant() == mc.Value /* Legacy licenses didn't include colons in Mac addresses. */)
                                {
                                    foundMacMatch = true;
                                    break;
                                }
                            }
                            if (foundMacMatch)
                            {
                                // This continue applies to the foreach loop, so a MAC match skips
                                // the mismatch logging and AddError below.
                                continue;
                            }

                            etherIdMatched = true; /* etherId only used in master server to find out which resolver to choose. */
                            break;

                        default:
                            // Any other recognized key that mismatches counts as a non-legacy
                            // failure.
                            etherIdMatched = true;
                            break;
                    }

                    usedLegacyContexts.Add($"{mc.Key}: License value ({mc.Value ?? "NULL"}) != Current context ({contextValue ?? "NULL"})");
                    contextValidation?.AddError(mc.Key, (string) contextValue, mc.Value);
                }
            }

            if (usedLegacyContexts.Any())
            {
                k_Log.Warn($"The following fields of your context don't match:\n\t{string.Join("\n\t", usedLegacyContexts)}");
            }

            if (legacyContextMach1Or2Or4)
            {
                k_Log.Error("Legacy MachineBinding validation failed.");
                contextValidation?.SetLegacyFail();
                
                return false; /* Hard legacy validation fail. */
            }

            if (etherIdMatched)
            {
                k_Log.Error("Context validation failed.");
                contextValidation?.SetNonLegacyFail();
                
                return false; /* Hard non-legacy validation fail. */
            }

            // Also reached when the license has no required context. Such a license is valid, but
            // it is flagged as having no supported keys.
            if (recognizedKeyCount == 0)
            {
                k_Log.Warn("License marked as valid without any known context keys");
                contextValidation?.SetNoLicenseContextKeySupported(requiredContextKeyValues);
            }
        
            return true;
        }

        /// <summary>
        /// Returns true only on Windows 10 or later, and only when the given MAC address exists on
        /// the system. Both conditions are evaluated with the non-short-circuit &amp;.
        /// </summary>
        private static bool IsWindows10MachineBinding5Valid(string macAddress)
        {
            if(!PlatformHelper.RuntimeInfo.IsWindows)
                return false;
            
            var macFound = Unity.Licensing.EntitlementContext.LegacyLicense.WindowsLegacyMachineBindings.MacAddressExists(macAddress);
            
            if(!macFound)
                k_Log.Info("MAC address " + macAddress + " not found on system!");
            
            return PlatformHelper.RuntimeInfo.IsWindows10OrGreater & macFound;
        }
        
        /// <summary>
        /// Both bounds are inclusive. For example, ValidTo at 10:00 UTC with utcTime at 10:00 UTC
        /// is still valid. A null bound compares false under lifted nullable operators, so a
        /// missing bound leaves that side open. A non-UTC time throws before any comparison.
        /// </summary>
        public static bool IsValidAt(
            this IContextBoundData entitlementGroup,
            DateTime utcTime)
        {
            if (utcTime.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Time parameter must explicitly be in UTC.", nameof(utcTime));
            }

            return (!(entitlementGroup.ValidFrom > utcTime))
                   && (!(entitlementGroup.ValidTo < utcTime));
        }

        public static bool IsExpired(
            this IEntitlementGroup entitlementGroup)
        {
            // A null ValidTo compares false, so a group without an end date never expires.
            return (entitlementGroup.ValidTo < DateTime.UtcNow);
        }

        /// <summary>
        /// The three checks are independent, so one call can add all three errors. Errors are
        /// appended and never cleared, so calling this twice lists each error twice.
        /// </summary>
        public static void ComputeValidationErrors(this IEntitlementGroup entitlementGroup,
            IContextProvider contextProvider)
        {
            if (IsExpired(entitlementGroup))
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupIsExpired);
            }

            if (entitlementGroup.ValidFrom != null)
            {
                if (entitlementGroup.ValidFrom.Value > DateTime.UtcNow)
                {
                    entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupStartInFuture);
                }
            }

            if (!IsValidInContext(entitlementGroup, contextProvider))
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseInvalidBindings);
            }
        }
    }
}
