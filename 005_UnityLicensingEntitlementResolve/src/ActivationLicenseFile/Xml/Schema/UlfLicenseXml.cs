using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema
{
    /// <summary>
    /// Represents the XML definition of a ULF license file (an extension of <see cref="Root"/> that provides
    /// backwards compatibility with the XML element names, attributes, and formatting of legacy Unity 5.6
    /// license files.
    /// </summary>
    [Serializable]
    [XmlType("root", Namespace = "", AnonymousType = true)]
    [XmlRoot("root", Namespace = "")]
    public class UlfLicenseXml : Root
    {
        private const string k_UnityLicenseVersionCompatibility = @"6.x";
        private const string k_NewLine = "\n";
        private const string k_Indent = "    ";
        private const int k_UnityPersonalFeature = 62;

        /// <summary>
        /// True for a Unity Personal license (its features include the free editor).
        /// </summary>
        [XmlIgnore]
        public bool IsPersonalUlf => License?.Features?.Any(feature => feature.Value == k_UnityPersonalFeature) == true;

        /// <summary>
        /// Same as <see cref="SetSystemInfo(ISystemInfo, string, string)"/>, with the values read
        /// from the system information keys of the context.
        /// </summary>
        public void SetSystemInfo(IContextProvider context, string userName, string unityVersion)
        {
            SystemInfo = new SystemInfo
            {
                ComputerModel = context.GetValueOrNull(nameof(ISystemInfo.DeviceModel)),
                IsoCode = context.GetValueOrNull(nameof(ISystemInfo.SystemLanguageISO)),
                ComputerName = context.GetValueOrNull(nameof(ISystemInfo.DeviceName)),
                OperatingSystem = context.GetValueOrNull(nameof(ISystemInfo.OperatingSystem)),
                ProcessorCount = context.GetValueOrNull(nameof(ISystemInfo.ProcessorCount)),
                ProcessorType = context.GetValueOrNull(nameof(ISystemInfo.ProcessorType)),
                UserName = userName,
                OperatingSystemNumeric = context.GetValueOrNull(nameof(ISystemInfo.OperatingSystemNumeric)),
                PhysicalMemoryMB = context.GetValueOrNull(nameof(ISystemInfo.PhysicalMemoryMB)),
                UnityVersion = unityVersion,
                SupportedLicenseVersion = k_UnityLicenseVersionCompatibility
            };
        }

        public void SetSystemInfo(ISystemInfo systemInfo, string userName, string unityVersion)
        {
            SystemInfo = new SystemInfo
            {
                ComputerModel = systemInfo.DeviceModel,
                IsoCode = systemInfo.SystemLanguageISO,
                ComputerName = systemInfo.DeviceName,
                OperatingSystem = systemInfo.OperatingSystem,
                ProcessorCount = systemInfo.ProcessorCount.ToString(),
                ProcessorType = systemInfo.ProcessorType,
                UserName = userName,
                OperatingSystemNumeric = systemInfo.OperatingSystemNumeric.ToString(),
                PhysicalMemoryMB = systemInfo.PhysicalMemoryMB.ToString(),
                UnityVersion = unityVersion,
                SupportedLicenseVersion = k_UnityLicenseVersionCompatibility
            };
        }

        /// <summary>
        /// Converts the current <see cref="UlfLicenseXml"/> into an XmlDocument that is  compatible with the
        /// original UnityLicense.ulf format.
        /// </summary>
        /// <returns><see cref="XmlDocument"/> containing formatted XML that represents the UnityLicense.ulf document.</returns>
        public XmlDocument ToXmlDocument()
        {
            var serializer = new XmlSerializer(typeof(UlfLicenseXml));

            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream, Encoding.UTF8, 4096, true))
                using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings
                {
                    OmitXmlDeclaration = false,
                    NamespaceHandling = NamespaceHandling.OmitDuplicates,
                    Indent = true,
                    IndentChars = k_Indent,
                    NewLineChars = k_NewLine
                }))
                {
                    serializer.Serialize(xmlWriter, this);
                }

                // Rewind the stream
                stream.Position = 0;

                // Load the non-whitespace preserved instance so we can access nodes that are not part of the unmodified license document such as System Info and TimeStamp.
                var nonPreservedDoc = new XmlDocument { PreserveWhitespace = false };
                nonPreservedDoc.Load(stream);

                // Rewind the stream in order to load the whitespace preserved instance.
                stream.Position = 0;
                var preservedDoc = new XmlDocument { PreserveWhitespace = true };
                preservedDoc.Load(stream);

                // Produce an output document populated from multiple sources in order to generate a document that matches the UnityLicense.ulf exactly.
                var newDoc = new XmlDocument { PreserveWhitespace = true };
                newDoc.AppendChild(newDoc.CreateXmlDeclaration("1.0", "UTF-8", null));
                var docRoot = newDoc.CreateElement("root");
                newDoc.AppendChild(docRoot);
                // special hack as root node gets serialized with unwanted xmlns attributes
                docRoot.Attributes.RemoveAll();
                // copy SystemInfo non-whitespace preserved version
                docRoot.TryAppendExternalChild(nonPreservedDoc, "/root/SystemInfo");
                // copy TimeStamp non-whitespace preserved version
                docRoot.TryAppendExternalChild(nonPreservedDoc, "/root/TimeStamp");
                docRoot.AppendChild(newDoc.CreateTextNode($"{k_NewLine}{k_Indent}"));
                // copy License whitespace-preserved version
                docRoot.TryAppendExternalChild(preservedDoc, "/root/License");

                // Append the signature block from the non-whitespace preserved version
                var root = nonPreservedDoc.DocumentElement;
                var nsm = new XmlNamespaceManager(nonPreservedDoc.NameTable);
                nsm.AddNamespace("xmldsig", @"http://www.w3.org/2000/09/xmldsig#");
                var signature = root.SelectSingleNode("/root/xmldsig:Signature", nsm);
                if (signature != null)
                {
                    signature = newDoc.ImportNode(signature, true);
                    var signatureValue = signature[@"SignatureValue"];
                    // re-apply the newline chars in the internals of the signature block
                    var sourceSignatureValue = signatureValue.InnerText;
                    var updatedSignatureValue = new StringBuilder();
                    for (var i = 0; i < sourceSignatureValue.Length; i++)
                    {
                        if (i > 0 && (i % 76) == 0)
                        {
                            updatedSignatureValue.Append(k_NewLine);
                        }
                        updatedSignatureValue.Append(sourceSignatureValue[i]);
                    }

                    signatureValue.InnerText = updatedSignatureValue.ToString();
                    docRoot.AppendChild(signature);
                }

                return newDoc;
            }
        }

        /// <summary>
        /// Save the current <see cref="UlfLicenseXml"/> instance to a stream, producing an output
        /// document that is identical to the UnityLicense.ulf file format.
        /// </summary>
        /// <param name="destination">The <see cref="Stream"/> to save the license XML to.</param>
        public Task Save(Stream destination)
        {
            return ToXmlDocument().SaveWithoutSelfClosingTagSpaces(destination);
        }
    }
}
