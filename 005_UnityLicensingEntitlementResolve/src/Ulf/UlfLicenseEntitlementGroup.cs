using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.LegacyLicense;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using Entitlement = Unity.Licensing.EntitlementResolver.License.Entitlement;
using LicenseType = Unity.Licensing.EntitlementResolver.License.Xml.Schema.LicenseType;

namespace Unity.Licensing.EntitlementResolver.Ulf
{
    /// <summary>
    /// Represents a ULF license entitlement group.
    /// </summary>
    public class UlfLicenseEntitlementGroup : IEntitlementGroup
    {
        public DateTime LastUpdateTime { get; set; } = DateTime.UtcNow;

        /// <inheritdoc/>
        public LicenseType? LicenseType { get; } = EntitlementResolver.License.Xml.Schema.LicenseType.ULF;

        /// <inheritdoc/>
        public ISet<EntitlementGroupError> ValidationErrors { get; set; } = new HashSet<EntitlementGroupError>();

        public string? IdentifierHash => null;

        public DateTime? SubscriptionEndDate => null;

        private readonly string m_SerialRaw;

        /// <summary>
        /// The group of a ULF license, with the path and time of the file it was read from.
        /// </summary>
        public UlfLicenseEntitlementGroup(UlfLicense license)
            : this(license.Xml.License)
        {
            Path = license.Path;
            LastUpdateTime = license.LastUpdateTime;
            m_SerialRaw = license.SerialRaw;
        }

        /// <summary>
        /// Matches the masked serial (the identifier) and the raw serial of the license.
        /// </summary>
        public bool IdentifierEquals(string otherIdentifier)
        {
            return Identifier == otherIdentifier || (m_SerialRaw != null && m_SerialRaw == otherIdentifier);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UlfLicenseEntitlementGroup"/> class.
        /// </summary>
        public UlfLicenseEntitlementGroup(ActivationLicenseFile.Xml.Schema.License License)
        {
            Identifier = License.SerialMasked?.Value;

            Dictionary<string, string> machineBindingRequiredContext;

            // Load the machine bindings to the UnityLicensingClient
            if (License.MachineBindingsSpecified)
            {
                var bindings = License.MachineBindings
                    .ToDictionary((Binding binding) => binding.Key, (Binding binding) => CommonUtils.FormatXmlUnEscape(binding.Value));

                if (bindings.TryGetValue(1, out var machineBinding1))
                    MachineBinding1 = machineBinding1;

                if (bindings.TryGetValue(2, out var machineBinding2))
                    MachineBinding2 = machineBinding2;

                if (bindings.TryGetValue(4, out var machineBinding4))
                    MachineBinding4 = machineBinding4;

                if (bindings.TryGetValue(5, out var machineBinding5))
                    MachineBinding5 = machineBinding5;
            }

            machineBindingRequiredContext = new Dictionary<string, string>();

            NoHardwareCheck = License.NoHardwareCheck?.Value ?? false;

            // Add machine bindings to the required context
            if (!NoHardwareCheck)
            {
                machineBindingRequiredContext.Add("Legacy.MachineBinding1", MachineBinding1);
                machineBindingRequiredContext.Add("Legacy.MachineBinding2", MachineBinding2);
                machineBindingRequiredContext.Add("Legacy.MachineBinding4", MachineBinding4);

                if (MachineBinding5 != null)
                    machineBindingRequiredContext.Add("Legacy.MachineBinding5", MachineBinding5);
            }

            RequiredContext = machineBindingRequiredContext;

            ValidFrom = License.StartDate?.Value;
            ValidTo = License.StopDate?.Value;
            UpdateDate = License.UpdateDate?.Value;
            Path = UnityPaths.UlfLicensePath; // Path to UnityLicense.ulf file, special path not configurable.

            if (License.FeaturesSpecified)
            {
                // Get features from License and map to entitlements
                var features = new HashSet<string>(License.Features
                    .Select(feat => feat.Value)
                    .Where(i => Enum.IsDefined(typeof(UlfLicense.LegacyLicenseFeatures), i))
                    .Cast<UlfLicense.LegacyLicenseFeatures>()
                    .Distinct()
                    .SelectMany(feat => UlfLicense.FeatureMap[feat]));

                // Add in time-limited flag if needed.
                if (ValidTo != null)
                    features.Add(LegacyEntitlements.UseTimeLimitedLicense);

                Entitlements = features.Select(ent => new Entitlement(ent));
            }

            // Product
            if (License.Features.Any(f => f.Value == 62))
            {
                ProductName = "Unity Personal";
            }
            else if (License.Features.Any(f => f.Value == 63))
            {
                ProductName = "Unity Education";
            }
            else if (License.Features.Any(f => f.Value == 64))
            {
                ProductName = "Unity Trial";
            }
            else
            {
                var isUnityPlus = License.Entitlements.Any(element => element.Tag == "UnityPersonalPlus");
                var isUnityPro = License.Entitlements.Any(element => element.Tag == "UnityPro");

                if (isUnityPlus && !isUnityPro)
                {
                    ProductName = "Unity Plus";
                }
                else if (License.Features.Any(f => f.Value == 0))
                {
                    ProductName = "Unity Pro";
                }
                else
                {
                    ProductName = String.Empty;
                }
            }
        }
        public string Identifier { get; }

        public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }

        // Extracted machine bindings

        /// <summary>
        /// Gets the MAC address of the main adapter
        /// </summary>
        public string MachineBinding1 { get; }

        /// <summary>
        /// Gets the legacy CPU ID fo the computer
        /// </summary>
        public string MachineBinding2 { get; }

        /// <summary>
        /// Gets a checksum and the hardware bindings which are verified hash'ed.
        /// </summary>
        public string MachineBinding4 { get; }

        /// <summary>
        /// Gets a checksum and the hardware bindings based on wether or not to verify the checksum.
        /// </summary>
        public string MachineBinding5 { get; }

        /// <summary>
        /// Gets a value indicating whether or not the license can ignore hardware checks.
        /// </summary>
        public bool NoHardwareCheck { get; }

        /// <summary>
        /// Gets the date and time that this legacy license group becomes valid
        /// </summary>
        public DateTime? ValidFrom { get; }

        /// <summary>
        /// Gets the date and time that this activation license group expires
        /// </summary>
        public DateTime? ValidTo { get; }

        /// <summary>
        /// Gets the date and time that this activation license group was last changed
        /// </summary>
        public DateTime? UpdateDate { get; }

        public string Path { get; private set; }

        public IEnumerable<Entitlement> Entitlements { get; } = new List<Entitlement>();

        public string ProductName { get; }
    }
}
