/*
 * Decides whether a licence entitlement group may be used, by checking its required context
 * against the running machine and its validity window against a UTC time. IsValidInContext walks
 * each required key/value pair, skips those the current context matches, and sorts each mismatch
 * into one of two flags: a machine-binding failure or a general context failure. Both Windows
 * paths reuse a single cached result from IsWindows10MachineBinding5Valid, so the MAC address
 * lookup runs at most once per call. Every mismatch is logged together before the method returns,
 * and IsValidAt is a separate inclusive date-range check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Unity.Licensing.EntitlementContext;

using log4net;

using Unity.Licensing.Platform;

using Unity.Licensing.EntitlementContext.LegacyLicense;

namespace Unity.Licensing.EntitlementResolver
{
    public static class EntitlementGroupExtensions
    {
        /// <summary>
        /// Shared by all three methods; log messages carry this class's type name.
        /// </summary>
        static readonly ILog k_Log = LogManager.GetLogger(typeof(EntitlementGroupExtensions));

        public static bool IsValidInContext(this IEntitlementGroup entitlementGroup, IContextProvider context)
        {
            string activeContextValue;
            var contextMismatch = new List<string>();
            var failMachineBinding = false;
            var failContext = false;
            
            // Tri-state cache shared by the MachineBinding1 and MachineBinding5 cases: null until
            // the MAC check first runs, then reused. Both cases pass the same required
            // MachineBinding5 value, so a single cached answer is consistent.
            var hasWindows10MachineBinding5Valid = default(bool?);
            // Copying to a dictionary lets the MachineBinding1 and MachineBinding2 cases look up
            // the licence's MachineBinding5 value. ToDictionary throws ArgumentException if
            // RequiredContext repeats a key.
            var contextToMatch = entitlementGroup.RequiredContext.ToDictionary(pair => pair.Key, pair => pair.Value);
                
            foreach (var entitlementPair in contextToMatch)
            {
                // A key that exists in the current context with an equal value passes and skips
                // both the switch and the mismatch list.
                if (context.TryGetValue(entitlementPair.Key, out activeContextValue) && entitlementPair.Value == activeContextValue)
                {
                    continue;
                }
                
                // The break statements below leave only the switch. Every pair that reaches this
                // point is still added to contextMismatch, even when its case sets no failure
                // flag.
                switch (entitlementPair.Key)
                {
                    // A changed MachineBinding1 is forgiven only on Windows, and only if the
                    // licence also carries MachineBinding5 and that MAC passes the Windows 10
                    // check. On every other path it fails.
                    case "Legacy.MachineBinding1":
                    {
                        if (PlatformHelper.IsWindows)
                        {
                            if (contextToMatch.TryGetValue(
                                    "Legacy.MachineBinding5",
                                    out var storedMachineBinding5Value))
                            {
                                if (!hasWindows10MachineBinding5Valid.HasValue)
                                {
                                    hasWindows10MachineBinding5Valid =
                                        IsWindows10MachineBinding5Valid(storedMachineBinding5Value);
                                }

                                failMachineBinding |= !hasWindows10MachineBinding5Valid.Value;

                                break;
                            }

                            failMachineBinding |= true;

                            break;
                        }

                        failMachineBinding |= true;

                        break;
                    }
                    // This case always sets the machine-binding failure. The Windows and macOS
                    // branches only add diagnostic log lines.
                    case "Legacy.MachineBinding2":
                    {
                        // hard disk serial
                        if (PlatformHelper.IsWindows)
                        {
                            //We once wrote a broken implementation of machine binding that would flip hard disk bytes pairwise.
                            //Any licenses that were affected would be versioned 1.0 and would escape schema checks.
                            //This check prevents those broken licenses from being used.
                            if (activeContextValue != null && entitlementPair.Value == WindowsLegacyMachineBindings.FlipAndCodeBytes(activeContextValue))
                            {
                                k_Log.Info($"Hard disk serials flipped pairwise: {entitlementPair.Value} vs. {activeContextValue}");
                            }
                        }
                        
                        //On macOS a canonical system for mac address retrieval should not have any issues
                        if (PlatformHelper.IsOSX)
                        {
                            //It's possible to run into a situation where the ActiveContext.MachineBinding2 value is empty while the licenseContext.MachineBinding5 value isn't.
                            //At that point we should avoid treating this situation as a success, as there would be no way to interpret it.
                            if (activeContextValue != null
                                && activeContextValue.Length == 0
                                && contextToMatch.TryGetValue("Legacy.MachineBinding5", out var binding5Value) && binding5Value.Length != 0)
                            {
                                k_Log.Info("MachineBinding2 cannot be retrieved");
                            }
                        }

                        failMachineBinding |= true;

                        break;
                    }
                    // A mismatched MachineBinding4 is ignored on all platforms except Windows.
                    case "Legacy.MachineBinding4":
                    {
                        if (!PlatformHelper.IsWindows)
                        {
                            break;
                        }

                        failMachineBinding |= true;

                        break;
                    }
                    // On Windows the outcome depends on the cached MAC check. On macOS it always
                    // fails, and on any other platform it is ignored.
                    case "Legacy.MachineBinding5":
                    {
                        // Mac address
                        if (PlatformHelper.IsWindows)
                        {
                            if (!hasWindows10MachineBinding5Valid.HasValue)
                            {
                                hasWindows10MachineBinding5Valid = IsWindows10MachineBinding5Valid(entitlementPair.Value);
                            }

                            failMachineBinding |= !hasWindows10MachineBinding5Valid.Value;

                            break;
                        }

                        if (!PlatformHelper.IsOSX)
                        {
                            break;
                        }

                        failMachineBinding |= true;

                        break;
                    }
                    // Any key without its own case, such as a non-legacy field, counts as a plain
                    // context failure.
                    default:
                        failContext |= true;
                        break;
                }
                
                // The entry reads, for example, "Key: License value (A) != Current context
                // (NULL)", with NULL shown for either missing side.
                contextMismatch.Add(entitlementPair.Key + ": License value (" + 
                                    (entitlementPair.Value ?? "NULL") + ") != Current context (" +
                                    (activeContextValue ?? "NULL") + ")");
            }

            if (contextMismatch.Any())
            {
                k_Log.Warn($"The following fields of your context don't match:\n\t{string.Join("\n\t", contextMismatch)}");
            }

            // The machine-binding failure is reported ahead of the context failure, so when both
            // flags are set only the machine-binding warning is logged.
            if (failMachineBinding)
            {
                k_Log.Warn("Legacy MachineBinding validation failed.");

                return false;
            }

            if (failContext)
            {
                k_Log.Warn("Context validation failed.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only on Windows 10 or later when the given MAC address is found on the
        /// machine. It returns false on any other platform without doing a lookup.
        /// </summary>
        private static bool IsWindows10MachineBinding5Valid(string macAddress)
        {
            if (!PlatformHelper.IsWindows)
            {
                return false;
            }

            // The lookup runs before the version check, so a missing address is logged even on
            // Windows versions older than 10.
            var macAddressExistsOnCurrentSystem = WindowsLegacyMachineBindings.MacAddressExists(macAddress);
            if (!macAddressExistsOnCurrentSystem)
            {
                k_Log.Info($"MAC address {macAddress} not found on system!");
            }

            return PlatformHelper.IsWindows10OrGreater && macAddressExistsOnCurrentSystem;
        }

        /// <summary> Test whether the current entitlement group is valid at a specified time </summary>
        /// <param name="utcTime">Time at which to test.  Must be a UTC time.</param>
        /// <exception cref="ArgumentException">if utcTime is not a UTC time.</exception>
        public static bool IsValidAt (this IEntitlementGroup entitlementGroup, DateTime utcTime)
        {
            // Rejects Local and Unspecified kinds instead of converting them, because comparing
            // against a non-UTC time would shift the window.
            if (utcTime.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Time parameter must explicitly be in UTC.", nameof(utcTime));
            }

            // Both bounds are inclusive, and a missing bound leaves that side open. For example,
            // with ValidFrom 10:00 UTC, a utcTime of 10:00 passes and 09:59 returns false.
            if (entitlementGroup.ValidFrom.HasValue && 
                !(entitlementGroup.ValidFrom.Value <= utcTime))
            {
                return false;
            }

            if (entitlementGroup.ValidTo.HasValue)
            {
                // For example, with ValidTo 18:00 UTC, a utcTime of 18:00 is still valid and 18:01
                // is not.
                return entitlementGroup.ValidTo.Value >= utcTime;
            }

            return true;
        }
    }
}
