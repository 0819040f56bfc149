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
    [XmlType("PackageAccessControlList", Namespace = "")]
    [XmlRoot("PackageAccessControlList", Namespace = "")]
    public class PackageAccessControlList
    {
        [XmlIgnore]
        private string _id = "Terms";

        [XmlArray("LicensedPackages", Namespace = "")]
        [XmlArrayItem("Package", Namespace = "")]
        public Collection<Package> LicensedPackages { get; private set; }

        public PackageAccessControlList()
        {
            LicensedPackages = new Collection<Package>();
        }

        [XmlAttribute("Id", Form = XmlSchemaForm.Unqualified)]
        public string Id
        {
            get => _id;
            set => _id = value;
        }

        [XmlAttribute("Version", Form = XmlSchemaForm.Unqualified)]
        public string Version { get; set; }
    }
}
