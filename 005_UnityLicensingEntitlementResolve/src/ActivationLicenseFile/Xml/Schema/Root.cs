using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema
{
    /// <summary>
    /// Document element of license activation (ALF) and license (ULF) files: system information,
    /// timestamp, the signed license terms and their signature.
    /// </summary>
    [GeneratedCode("XmlSchemaClassGenerator", "2.0.232.0")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType("LicenseRoot", Namespace = "")]
    [XmlRoot("root", Namespace = "")]
    public class Root
    {
        [XmlElement("SystemInfo", Namespace = "")]
        public SystemInfo SystemInfo { get; set; }

        [XmlElement("TimeStamp", Namespace = "")]
        public StringValue TimeStamp { get; set; }

        [XmlElement("License", Namespace = "")]
        public License License { get; set; }

        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [GeneratedCode("XmlSchemaClassGenerator", "2.0.232.0")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType("License", Namespace = "")]
    public class License
    {
        public License()
        {
            MachineBindings = new Collection<Binding>();
            Features = new Collection<Feature>();
            Entitlements = new Collection<EntitlementTag>();
        }

        [XmlAttribute("Id", Form = XmlSchemaForm.Unqualified)]
        public string Id { get; set; }

        [XmlArray("MachineBindings", Namespace = "")]
        [XmlArrayItem("Binding", Namespace = "")]
        public Collection<Binding> MachineBindings { get; private set; }

        [XmlIgnore]
        public bool MachineBindingsSpecified => MachineBindings.Count != 0;

        [XmlElement("MachineID", Namespace = "")]
        public StringValue MachineID { get; set; }

        [XmlArray("Features", Namespace = "")]
        [XmlArrayItem("Feature", Namespace = "")]
        public Collection<Feature> Features { get; private set; }

        [XmlIgnore]
        public bool FeaturesSpecified => Features.Count != 0;

        [XmlElement("DeveloperData", Namespace = "")]
        public StringValue DeveloperData { get; set; }

        [XmlElement("SerialMasked", Namespace = "")]
        public StringValue SerialMasked { get; set; }

        [XmlElement("StartDate", Namespace = "")]
        public DateValue StartDate { get; set; }

        [XmlElement("StopDate", Namespace = "")]
        public DateValue StopDate { get; set; }

        [XmlElement("UpdateDate", Namespace = "")]
        public DateValue UpdateDate { get; set; }

        [XmlElement("ClientProvidedVersion", Namespace = "")]
        public StringValue ClientProvidedVersion { get; set; }

        [XmlArray("Entitlements", Namespace = "")]
        [XmlArrayItem("Entitlement", Namespace = "")]
        public Collection<EntitlementTag> Entitlements { get; private set; }

        [XmlIgnore]
        public bool EntitlementsSpecified => Entitlements.Count != 0;

        [XmlElement("NoHardwareCheck", Namespace = "")]
        public BoolValue NoHardwareCheck { get; set; }

        [XmlElement("UnityVersion", Namespace = "")]
        public StringValue UnityVersion { get; set; }

        [XmlElement("Context", Namespace = "")]
        public ContextWithoutDates Context { get; set; }
    }

    [Serializable]
    [XmlType("StringValue", Namespace = "")]
    public class StringValue
    {
        [XmlAttribute("Value", Form = XmlSchemaForm.Unqualified)]
        public string Value { get; set; }
    }

    [Serializable]
    [XmlType("BoolValue", Namespace = "")]
    public class BoolValue
    {
        [XmlAttribute("Value", Form = XmlSchemaForm.Unqualified)]
        public bool Value { get; set; }
    }

    /// <summary>
    /// A date in a Value attribute; an empty attribute is no date. Dates are UTC.
    /// </summary>
    [Serializable]
    [XmlType("DateValue", Namespace = "")]
    public class DateValue
    {
        [XmlIgnore]
        public DateTime? Value { get; set; }

        [XmlAttribute("Value", Form = XmlSchemaForm.Unqualified)]
        public string ValueText
        {
            get => Value?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;
            set => Value = string.IsNullOrWhiteSpace(value)
                ? null
                : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }

    [Serializable]
    [XmlType("Feature", Namespace = "")]
    public class Feature
    {
        [XmlAttribute("Value", Form = XmlSchemaForm.Unqualified)]
        public int Value { get; set; }
    }

    [Serializable]
    [XmlType("Binding", Namespace = "")]
    public class Binding
    {
        [XmlAttribute("Key", Form = XmlSchemaForm.Unqualified)]
        public int Key { get; set; }

        [XmlAttribute("Value", Form = XmlSchemaForm.Unqualified)]
        public string Value { get; set; }
    }

    /// <summary>Product entitlement tag of a ULF (e.g. UnityPro).</summary>
    [Serializable]
    [XmlType("EntitlementTag", Namespace = "")]
    public class EntitlementTag
    {
        [XmlAttribute("Tag", Form = XmlSchemaForm.Unqualified)]
        public string Tag { get; set; }
    }

    [Serializable]
    [XmlType("ContextWithoutDates", Namespace = "")]
    public class ContextWithoutDates
    {
        public ContextWithoutDates()
        {
            Identifiers = new Collection<Identifier>();
        }

        [XmlElement("Identifier", Namespace = "")]
        public Collection<Identifier> Identifiers { get; private set; }
    }

    [Serializable]
    [XmlType("Identifier", Namespace = "")]
    public class Identifier
    {
        [XmlAttribute("Type", Form = XmlSchemaForm.Unqualified)]
        public string Type { get; set; }

        [XmlAttribute("Id", Form = XmlSchemaForm.Unqualified)]
        public string Id { get; set; }
    }

    [Serializable]
    [XmlType("SystemInfo", Namespace = "")]
    public class SystemInfo
    {
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string ComputerModel { get; set; }
        public string IsoCode { get; set; }
        public string ComputerName { get; set; }
        public string OperatingSystem { get; set; }
        public string ProcessorCount { get; set; }
        public string ProcessorType { get; set; }
        public string UserName { get; set; }
        public string OperatingSystemNumeric { get; set; }
        public string PhysicalMemoryMB { get; set; }
        public string UnityVersion { get; set; }
        public string SupportedLicenseVersion { get; set; }
    }
}
