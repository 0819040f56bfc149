/*
 * XML answer of the update/poll call; Rx identifies the request on the following calls.
 */
using System.Xml.Serialization;

namespace Unity.Licensing.Genesis.Models
{
    [XmlRoot("LicenseResponse")]
    public class LicenseResponse
    {
        [XmlElement("Rx")]
        public string Rx { get; set; }
    }
}
