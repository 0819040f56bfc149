using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema
{
    [GeneratedCode("xsd", "4.6.1055.0")]
    [Serializable]
    [XmlType(IncludeInSchema = false, Namespace="http://www.w3.org/2000/09/xmldsig#")]
    public enum ItemsChoiceType2
    {
        [XmlEnum("##any:")]
        Item,
        KeyName,
        KeyValue,
        MgmtData,
        PGPData,
        RetrievalMethod,
        SPKIData,
        X509Data
    }
}
