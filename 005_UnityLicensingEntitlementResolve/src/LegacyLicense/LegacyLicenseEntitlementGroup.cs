/*
 * Presents a parsed ULF license as an IEntitlementGroup by forwarding its properties to the
 * wrapped LegacyUnityLicense. The mapped features become entitlements. The machine bindings become
 * RequiredContext, which ContextBoundDataExtensions.IsValidInContext checks against the current
 * machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver.LegacyLicense
{
    /// <summary>A <see cref="IEntitlementGroup"/> generated from a ULF license file.</summary>
    internal class LegacyLicenseEntitlementGroup : IEntitlementGroup
    {
        private readonly LegacyUnityLicense m_License;

        /// <summary>Initializes a new instance of the <see cref="LegacyLicenseEntitlementGroup"/> class.</summary>
        /// <param name="license">The ULF license to represent.</param>
        public LegacyLicenseEntitlementGroup([NotNull] LegacyUnityLicense license)
        {
            // Fails fast so that every property can read m_License without a null check.
            m_License = license ?? throw new ArgumentNullException(nameof(license));
            // Select is deferred, so each enumeration of Entitlements builds new Entitlement
            // objects from MappedEntitlements.
            Entitlements = m_License.MappedEntitlements.Select(ent => new License.Entitlement(ent));
        }

        /// <inheritdoc/>
        public string Identifier => m_License.SerialNumber;

        /// <inheritdoc/>
        public string Path => m_License.Path;

        /// <inheritdoc/>
        public DateTime LastUpdateTime => m_License.LastUpdateTime;

        /// <inheritdoc/>
        public string LicenseType { get; } = "ULF";

        /// <inheritdoc/>
        public IEnumerable<KeyValuePair<string, string>> RequiredContext
        {
            get
            {
                // With hardware checking off, no context is required. IsValidInContext then finds
                // no keys and accepts the license.
                if (m_License.NoHardwareCheck)
                {
                    yield break;
                }

                yield return new KeyValuePair<string, string>("Legacy.MachineBinding1", m_License.MachineBinding1);
                yield return new KeyValuePair<string, string>("Legacy.MachineBinding2", m_License.MachineBinding2);
                yield return new KeyValuePair<string, string>("Legacy.MachineBinding4", m_License.MachineBinding4);
                // Bindings 1, 2 and 4 are yielded even when null. Binding 5 is yielded only when
                // present, which is why the binding 4 check can find it missing and fail.
                if (m_License.MachineBinding5 != null)
                {
                    yield return new KeyValuePair<string, string>("Legacy.MachineBinding5", m_License.MachineBinding5);
                }
            }
        }

        /// <inheritdoc/>
        public DateTime? ValidFrom => m_License.StartDate;

        /// <inheritdoc/>
        public DateTime? ValidTo => m_License.StopDate;

        public DateTime? UpdateDate => m_License.UpdateDate;

        /// <inheritdoc/>
        public IEnumerable<License.Entitlement> Entitlements { get; }

        /// <inheritdoc/>
        public string ProductName => m_License.UlfLicenseKind;

        /// <inheritdoc/>
        public IList<EntitlementGroupError> ValidationErrors { get; } = new List<EntitlementGroupError>();
    }
}
