using System;
using System.CodeDom.Compiler;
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
    [XmlType("Package", Namespace = "")]
    public class Package
    {
        [XmlAttribute("Id", Form = XmlSchemaForm.Unqualified)]
        public string Id { get; set; }

        [XmlAttribute("Version", Form = XmlSchemaForm.Unqualified)]
        public string Version { get; set; }
    }
}
