/*
 * Holds the terms of one ULF license, built in one of two ways. The path constructor requires
 * exactly one XML signature and checks it against the certificate. It then deserializes the whole
 * document and separately scans it for bindings, dates, features, developer data and entitlement
 * tags to fill the properties and choose the kind name. The UlfLicenseXml constructor does no
 * signature check of its own and copies the same facts from a UlfLicenseEntitlementGroup built
 * over the document. FeatureMap, derived once from the attributes on LegacyLicenseFeatures, turns
 * features into entitlement names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.LegacyLicense;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.EntitlementResolver.Ulf
{
    /// <summary>
    /// A ULF license (Unity_lic.ulf): its signed terms and the parsed <see cref="UlfLicenseXml"/>.
    /// </summary>
    public class UlfLicense
    {
        /// <summary>
        /// This is the length of the window IsInGracePeriod allows after StopDate.
        /// </summary>
        const int k_GracePeriodDays = 7;

        /// <summary>
        /// Feature codes not listed here are dropped when features are read. Each
        /// EntitlementMapping adds one name to that feature's FeatureMap set. A feature can map to
        /// several names, and features can share names: IPhoneBasic and IPhonePro both yield the
        /// base iOS name.
        /// </summary>
        public enum LegacyLicenseFeatures
        {
            [EntitlementMapping("com.unity.editor")]
            [EntitlementMapping("com.unity.editor.ui")]
            [EntitlementMapping("com.unity.editor.headless")]
            [EntitlementMapping("com.unity.editor.dark-skin")]
            [EntitlementMapping("com.unity.editor.disable-splash-screen")]
            [EntitlementMapping("com.unity.editor.disable-editor-analytics")]
            [EntitlementMapping("com.unity.editor.legacy.pro")]
            UnityPro = 0,
            [EntitlementMapping("com.unity.editor.legacy.team-license")]
            TeamLicense = 2,
            [EntitlementMapping("com.unity.editor.platforms.ios")]
            IPhoneBasic = 3,
            [EntitlementMapping("com.unity.editor.platforms.ios.pro")]
            [EntitlementMapping("com.unity.editor.platforms.ios")]
            IPhonePro = 4,
            [EntitlementMapping("com.unity.editor.platforms.vita")]
            PSP2 = 9,
            [EntitlementMapping("com.unity.editor.platforms.android")]
            AndroidBasic = 12,
            [EntitlementMapping("com.unity.editor.platforms.android")]
            [EntitlementMapping("com.unity.editor.platforms.android.pro")]
            AndroidPro = 13,
            [EntitlementMapping("com.unity.editor.legacy.embedded")]
            Embedded = 16,
            [EntitlementMapping("com.unity.editor.platforms.uwp")]
            WinRtBasic = 19,
            [EntitlementMapping("com.unity.editor.platforms.uwp.pro")]
            [EntitlementMapping("com.unity.editor.platforms.uwp")]
            WinRtPro = 20,
            [EntitlementMapping("com.unity.editor.platforms.ps4")]
            PS4 = 21,
            [EntitlementMapping("com.unity.editor.platforms.xboxone")]
            XboxOne = 22,
            [EntitlementMapping("com.unity.editor.cluster")]
            ClusterRendering = 30,
            [EntitlementMapping("com.unity.editor.platforms.nintendo3ds")]
            Nintendo3Ds = 39,
            [EntitlementMapping("com.unity.editor.platforms.pzazz")]
            Pzazz = 40,
            [EntitlementMapping("com.unity.editor.watermarks.disable")]
            NoWatermark = 60,
            [EntitlementMapping("com.unity.editor.watermarks.prototyping")]
            PrototypingWatermark = 61,
            [EntitlementMapping("com.unity.editor")]
            [EntitlementMapping("com.unity.editor.ui")]
            [EntitlementMapping("com.unity.editor.headless")]
            UnityFree = 62,
            [EntitlementMapping("com.unity.editor.watermarks.edu")]
            EduWatermark = 63,
            [EntitlementMapping("com.unity.editor.watermarks.trial")]
            Trial = 64,
            [EntitlementMapping("com.unity.tiny")]
            UnityForSmallThings = 65
        }

        public string Path { get; }
        public DateTime LastUpdateTime { get; }
        public string UlfLicenseKind { get;  }
        public DateTime? StartDate { get; }
        public DateTime? StopDate { get; }
        public DateTime? UpdateDate { get; }
        public bool NoHardwareCheck { get; }
        public string MachineBinding1 { get; }
        public string MachineBinding2 { get; }
        public string MachineBinding4 { get; }
        public string MachineBinding5 { get; set; }
        public HashSet<LegacyLicenseFeatures> Features { get; }
        /// <summary>
        /// The path constructor builds this from Features through FeatureMap, plus the time-limited
        /// name. The UlfLicenseXml constructor takes it from the group's entitlements.
        /// </summary>
        public HashSet<string> MappedEntitlements { get; }
        public string SerialNumber { get; }

        /// <summary>The parsed license document; TimeStamp is read from it live.</summary>
        public UlfLicenseXml Xml { get; }

        public string SerialMasked => Xml?.License?.SerialMasked?.Value;

        public string SerialRaw => SerialNumber;

        public string TimeStamp => Xml?.TimeStamp?.Value;

        /// <summary>
        /// True after StopDate, until <see cref="k_GracePeriodDays"/> days later.
        /// </summary>
        public bool IsInGracePeriod()
        {
            // The window excludes the stop time itself and includes its end. With StopDate at
            // 12:00, grace runs from just after 12:00 to 12:00 seven days later inclusive. Without
            // a StopDate, the license is never in grace.
            var now = DateTime.UtcNow;
            return StopDate.HasValue && StopDate.Value < now && now <= StopDate.Value.AddDays(k_GracePeriodDays);
        }

        /// <summary>
        /// Reads a ULF file and verifies its signature; throws <see cref="InvalidDataException"/>
        /// when the signature is invalid.
        /// </summary>
        public static UlfLicense Parse(string path, X509Certificate2 certificate)
        {
            return new UlfLicense(path, certificate);
        }

        /// <summary>
        /// A license from an already verified document (see UlfXmlReader), at the ULF license path.
        /// </summary>
        public UlfLicense(UlfLicenseXml xml)
        {
            Xml = xml ?? throw new ArgumentNullException(nameof(xml));
            Path = UnityPaths.UlfLicensePath;
            // If no file exists at the ULF path, this falls back to the current time, so
            // LastUpdateTime is always set.
            LastUpdateTime = File.Exists(Path) ? File.GetLastWriteTimeUtc(Path) : DateTime.UtcNow;

            // Bindings, dates, entitlements and the kind name all come from this group rather than
            // from scanning the document.
            var group = new UlfLicenseEntitlementGroup(xml.License);
            NoHardwareCheck = group.NoHardwareCheck;
            MachineBinding1 = group.MachineBinding1;
            MachineBinding2 = group.MachineBinding2;
            MachineBinding4 = group.MachineBinding4;
            MachineBinding5 = group.MachineBinding5;
            StartDate = group.ValidFrom;
            StopDate = group.ValidTo;
            UpdateDate = group.UpdateDate;
            // Codes outside LegacyLicenseFeatures are dropped without error.
            Features = new HashSet<LegacyLicenseFeatures>(xml.License.Features
                .Select(feature => feature.Value)
                .Where(i => Enum.IsDefined(typeof(LegacyLicenseFeatures), i))
                .Cast<LegacyLicenseFeatures>());
            // This is not derived from Features through FeatureMap, and no time-limited name is
            // added.
            MappedEntitlements = new HashSet<string>(group.Entitlements.Select(entitlement => entitlement.Identifier));
            UlfLicenseKind = group.ProductName;

            var developerData = xml.License.DeveloperData?.Value;
            if (!string.IsNullOrEmpty(developerData))
            {
                SerialNumber = GetSerialNumberFromDeveloperData(developerData);
            }
        }
        
        /// <summary>
        /// Finds the enum member by name through reflection and collects the name from each
        /// EntitlementMapping attribute on it. A member without attributes gets an empty set.
        /// </summary>
        private static ISet<string> FeatureToEntitlements(LegacyLicenseFeatures feature)
        {
            return new HashSet<string>(
                    ((EntitlementMappingAttribute[]) Attribute.GetCustomAttributes(
                        typeof(LegacyLicenseFeatures).GetMembers().First(mi => mi.Name == feature.ToString()),
                        typeof(EntitlementMappingAttribute)))
                    .Select(attr => attr.EntitlementName));
        }

        /// <summary>
        /// Built at type initialization for every defined feature, so lookups with a feature read
        /// from a license always find an entry.
        /// </summary>
        internal static readonly IReadOnlyDictionary<LegacyLicenseFeatures, ISet<string>> FeatureMap =
            Enum.GetValues(typeof(LegacyLicenseFeatures)).Cast<LegacyLicenseFeatures>()
                .ToDictionary(feature => feature, FeatureToEntitlements);


        /// <summary>
        /// Parses a legacy developer data that has following data representation version 1
        /// </summary>
        /// <param name="developerData">base64 string</param>
        /// <returns>utf8 string of the embedded serial number</returns>
        public static string GetSerialNumberFromDeveloperData(string developerData)
        {
            // The first four decoded bytes are skipped and the rest is read as UTF-8. Invalid
            // base64 throws FormatException, and fewer than four bytes give an empty string.
            byte[] arr = Convert.FromBase64String(developerData);
            return Encoding.UTF8.GetString(arr.Skip(4).ToArray());
        }
        
        /// <summary>
        /// Finds Binding elements anywhere in the document whose Key equals the key's decimal text.
        /// It returns null when none match. Two matches make SingleOrDefault throw
        /// InvalidOperationException. A found value is passed through
        /// CommonUtils.FormatXmlUnEscape.
        /// </summary>
        private static string GetMachineBindingValue(XmlDocument file, int key)
        {
            var foundStr = file.GetElementsByTagName("Binding").Cast<XmlElement>()
                .Where(e => e.Attributes["Key"].Value == key.ToString())
                .Select(e => e.GetAttribute("Value"))
                .SingleOrDefault();
            return foundStr == null
                ? null
                : CommonUtils.FormatXmlUnEscape(foundStr);
        }

        /// <summary>
        /// Uses the first element of that name with a non-empty Value, or null if there is none.
        /// The text is parsed with the current culture and then marked Utc without any conversion.
        /// </summary>
        private static DateTime? GetDate(XmlDocument file, string elementName)
        {
            return file.GetElementsByTagName(elementName).Cast<XmlElement>()
                .Select(e => e.GetAttribute("Value"))
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => (DateTime?) DateTime.SpecifyKind(DateTime.Parse(s), DateTimeKind.Utc))
                .DefaultIfEmpty()
                .FirstOrDefault();
        }

        public UlfLicense(string licenseFilePath, X509Certificate2 certificate)
        {
            Path = licenseFilePath ?? throw new ArgumentNullException(nameof(licenseFilePath));
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));
            var fileInfo = new FileInfo(licenseFilePath);
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException("Couldn't find the license file", licenseFilePath);
            }

            LastUpdateTime = fileInfo.LastWriteTimeUtc;

            // PreserveWhitespace keeps the text as it was signed, since whitespace changes the
            // digest. A null XmlResolver stops external resources from being fetched while
            // loading.
            var file = new XmlDocument {PreserveWhitespace = true, XmlResolver = null};
            file.Load(Path);

            // Single demands exactly one ds:Signature element anywhere in the file. None or
            // several throw InvalidOperationException before any check is made.
            var signatureElem = file.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")
                .Cast<XmlElement>().Single();
            var signature = new SignedXml(file);
            signature.LoadXml(signatureElem);
            
            // With verifySignatureOnly true, only the signature value is checked against the
            // certificate's key; the certificate chain is not validated.
            if(!signature.CheckSignature(certificate, true)) 
                throw new InvalidDataException("The digital signature in the license is invalid.");

            // The whole document is deserialized, not only the signed part.
            Xml = (UlfLicenseXml)new XmlSerializer(typeof(UlfLicenseXml)).Deserialize(new XmlNodeReader(file));

            // The flag is set only when the first NoHardwareCheck Value parses as true,
            // case-insensitively. A missing, false or unparsable value leaves it false.
            if (bool.TryParse(file.GetElementsByTagName("NoHardwareCheck").Cast<XmlElement>()
                        .FirstOrDefault()?.GetAttribute("Value"), out var noHardwareCheck)
                    && noHardwareCheck)
            {
                NoHardwareCheck = true;
            }

            MachineBinding1 = GetMachineBindingValue(file, 1);
            MachineBinding2 = GetMachineBindingValue(file, 2);
            MachineBinding4 = GetMachineBindingValue(file, 4);
            MachineBinding5 = GetMachineBindingValue(file, 5);

            StartDate = GetDate(file, "StartDate");
            StopDate = GetDate(file, "StopDate");
            UpdateDate = GetDate(file, "UpdateDate");

            // int.Parse throws FormatException on a non-numeric Value. Defined codes are kept and
            // the rest are dropped.
            Features = new HashSet<LegacyLicenseFeatures>(
                file.GetElementsByTagName("Feature").Cast<XmlElement>()
                        .Select(elem => int.Parse(elem.GetAttribute("Value")))
                        .Where(i => Enum.IsDefined(typeof(LegacyLicenseFeatures), i))
                    .Cast<LegacyLicenseFeatures>());
            // This is the union of each feature's set. For example, UnityPro and AndroidPro give
            // seven plus two names, and the HashSet collapses any overlap.
            MappedEntitlements = new HashSet<string>(Features.SelectMany(feat => FeatureMap[feat]));

            // Any StopDate, past or future, adds the time-limited entitlement.
            if (StopDate != null)
                MappedEntitlements.Add("com.unity.editor.time-limited-license");
            
            var developerInfoValue = file.GetElementsByTagName("DeveloperData").Cast<XmlElement>()
                .FirstOrDefault()?.GetAttribute("Value");
            if (!string.IsNullOrEmpty(developerInfoValue))
            {
                SerialNumber = GetSerialNumberFromDeveloperData(developerInfoValue);
            }

            // The first match wins: UnityFree, then EduWatermark, then Trial, then entitlement
            // tags. A license holding both UnityFree and UnityPro therefore takes the UnityFree
            // name.
            if (Features.Any(f => f == LegacyLicenseFeatures.UnityFree)) UlfLicenseKind = "Unity Personal";
            else if (Features.Any(f => f == LegacyLicenseFeatures.EduWatermark)) UlfLicenseKind = "Unity Education";
            else if (Features.Any(f => f == LegacyLicenseFeatures.Trial)) UlfLicenseKind = "Unity Trial";
            else 
            {
                // Tags are read from every Entitlement element in the file. The plus name needs a
                // UnityPersonalPlus tag with no UnityPro tag. Failing that, the UnityPro feature
                // decides, and if neither applies the kind is empty.
                var personalPlus = file.GetElementsByTagName("Entitlement").Cast<XmlElement>().Any(element => element.Attributes["Tag"].Value == "UnityPersonalPlus");
                var pro = file.GetElementsByTagName("Entitlement").Cast<XmlElement>().Any(element => element.Attributes["Tag"].Value == "UnityPro");

                if (personalPlus && !pro)
                {
                    UlfLicenseKind = "Unity Plus";
                }
                else if (Features.Any(f => f == LegacyLicenseFeatures.UnityPro))
                {
                    UlfLicenseKind = "Unity Pro";
                }
                else
                {
                    UlfLicenseKind = string.Empty;
                }
            }
        }
    }
}
