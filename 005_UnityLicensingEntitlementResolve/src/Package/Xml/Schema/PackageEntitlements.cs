using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.Package.Xml.Schema
{
    [GeneratedCode("XmlSchemaClassGenerator", "2.0.232.0")]
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType("PackageEntitlements", Namespace = "")]
    public class PackageEntitlements
    {
        [XmlIgnore]
        private string _id = "Terms";

        [XmlIgnore]
        private int _expiration = 604800;

        [XmlArray("EnforcedPackages", Namespace = "")]
        [XmlArrayItem("Package", Namespace = "")]
        public Collection<Package> EnforcedPackages { get; private set; }

        public PackageEntitlements()
        {
            EnforcedPackages = new Collection<Package>();
        }

        [XmlAttribute("Id", Form = XmlSchemaForm.Unqualified)]
        public string Id
        {
            get => _id;
            set => _id = value;
        }

        [XmlAttribute("Version", Form = XmlSchemaForm.Unqualified)]
        public string Version { get; set; }

        [DefaultValue(604800)]
        [XmlAttribute("Expiration", Form = XmlSchemaForm.Unqualified)]
        public int Expiration
        {
            get => _expiration;
            set => _expiration = value;
        }
    }
}
