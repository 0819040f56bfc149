/*
 * Loads one XML license file into an immutable object. Read opens the file and has
 * XmlSignatureVerifier load it. For a verified read it also checks the signature. It then finds
 * the License element and hands it to the private constructor. The constructor sets the
 * license-level properties first, because ReadEntitlementGroup, run for each EntitlementGroup
 * child, copies LeaseToken, Path, LastUpdateTime and the fallback license type from the object
 * being built. Format and overflow errors from dates and counts arise during construction, and
 * Read rewraps them as InvalidDataException.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.License
{
    /// <summary>
    /// One signed XML license file. The file is read only from the element its signature covers:
    /// <code>
    /// &lt;License Id="Terms" Type="Floating" LeaseToken="..."&gt;
    ///   &lt;EntitlementGroup Id="..." Type="..." ProductName="..." ValidFrom="..." ValidTo="..." UpdateDate="..."
    ///                     SubscriptionEndDate="..." OrganizationId="..." ...&gt;
    ///     &lt;Context&gt;&lt;Binding Key="..." Value="..."/&gt;&lt;/Context&gt;
    ///     &lt;Entitlement Id="..." Count="..."&gt;&lt;CustomData&gt;...&lt;/CustomData&gt;&lt;/Entitlement&gt;
    ///   &lt;/EntitlementGroup&gt;
    ///   &lt;Revocation EntitlementGroupId="..."/&gt;
    /// &lt;/License&gt;
    /// </code>
    /// </summary>
    public class UnityLicense
    {
        UnityLicense(string path, DateTime lastUpdateTime, XmlElement license, bool isVerified)
        {
            Path = path;
            LastUpdateTime = lastUpdateTime;
            IsVerified = isVerified;
            // An absent or unrecognised Type falls back to Unspecified, and ParseLicenseType shows
            // the matching rules.
            LicenseType = ParseLicenseType(license.GetAttribute("Type")) ?? LicenseType.Unspecified;
            LeaseToken = NullIfEmpty(license.GetAttribute("LeaseToken"));

            // Only direct children named Revocation are read, matched by local name so a namespace
            // prefix does not matter. Entries with a missing or empty EntitlementGroupId are
            // dropped, and duplicates are kept.
            Revocations = license.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "Revocation")
                .Select(e => e.GetAttribute("EntitlementGroupId"))
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();

            // This must stay after the assignments above: ToList runs ReadEntitlementGroup at
            // once, and it reads Path, LastUpdateTime, IsVerified, LicenseType and LeaseToken from
            // this instance.
            EntitlementGroups = license.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "EntitlementGroup")
                .Select(ReadEntitlementGroup)
                .ToList();
        }

        public string Path { get; }

        public DateTime LastUpdateTime { get; }

        public LicenseType LicenseType { get; }

        public string LeaseToken { get; }

        /// <summary>Identifiers of the entitlement groups this license revokes.</summary>
        public IReadOnlyCollection<string> Revocations { get; }

        public IReadOnlyList<IEntitlementGroup> EntitlementGroups { get; }

        /// <summary>
        /// False only for a license read by <see cref="ReadUnverified"/>: its groups grant nothing.
        /// </summary>
        public bool IsVerified { get; }

        /// <summary>
        /// Reads a license file and verifies its signature; throws <see cref="InvalidDataException"/>
        /// when the file is malformed or its signature is missing or invalid.
        /// </summary>
        public static UnityLicense GetLicense(string path, X509Certificate2 certificate)
        {
            return Read(path, certificate, true);
        }

        public static UnityLicense GetEntitlementLicense(string path, X509Certificate2 certificate)
        {
            return GetLicense(path, certificate);
        }

        /// <summary>
        /// Reads a file whose signature does not verify, only so that its dates can be inspected
        /// (e.g. to clean up old files). Its groups carry no entitlement and no context, and have
        /// the <see cref="EntitlementGroupError.LicenseFileCorrupted"/> error.
        /// </summary>
        public static UnityLicense ReadUnverified(string path)
        {
            return Read(path, null, false);
        }

        /// <summary>
        /// With verify true, the License element is searched for only inside the element the
        /// signature covers, so content outside it is never read. With verify false, the search
        /// starts from the document element and the certificate is ignored. IsVerified on the
        /// result equals verify.
        /// </summary>
        static UnityLicense Read(string path, X509Certificate2 certificate, bool verify)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException("Couldn't find the license file", path);
            }

            XmlDocument document;
            // The stream is closed once the document is in memory, before any signature check.
            using (var stream = File.OpenRead(fileInfo.FullName))
            {
                document = XmlSignatureVerifier.Load(stream);
            }

            // A null terms value ends, like a document without a License element, in the
            // InvalidDataException below.
            var terms = verify ? XmlSignatureVerifier.Verify(document, certificate) : document.DocumentElement;
            // This takes the covered element itself when its local name is License. Otherwise it
            // takes its first descendant whose qualified name is License, in document order.
            var license = terms?.LocalName == "License"
                ? terms
                : terms?.GetElementsByTagName("License").OfType<XmlElement>().FirstOrDefault();
            if (license == null)
            {
                throw new InvalidDataException("The license file does not contain license terms.");
            }

            try
            {
                // LastWriteTimeUtc becomes the tie-breaker the resolver uses when two groups have
                // equal UpdateDate.
                return new UnityLicense(fileInfo.FullName, fileInfo.LastWriteTimeUtc, license, verify);
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException)
            {
                throw new InvalidDataException("The license file is malformed: " + exception.Message, exception);
            }
        }

        /// <summary>
        /// A missing or unknown group Type inherits the license's type, so an untyped group on a
        /// Floating license is Floating. The raw Type text is still kept in Type. Missing
        /// IdentifierHash and ProductName become null, while the other string attributes become
        /// empty strings.
        /// </summary>
        UnityLicenseEntitlementGroup ReadEntitlementGroup(XmlElement element)
        {
            var group = new UnityLicenseEntitlementGroup
            {
                Identifier = element.GetAttribute("Id"),
                IdentifierHash = NullIfEmpty(element.GetAttribute("IdentifierHash")),
                LicenseType = ParseLicenseType(element.GetAttribute("Type")) ?? LicenseType,
                ProductName = NullIfEmpty(element.GetAttribute("ProductName")),
                ValidFrom = ParseDate(element.GetAttribute("ValidFrom")),
                ValidTo = ParseDate(element.GetAttribute("ValidTo")),
                UpdateDate = ParseDate(element.GetAttribute("UpdateDate")),
                SubscriptionEndDate = ParseDate(element.GetAttribute("SubscriptionEndDate")),
                OrganizationId = element.GetAttribute("OrganizationId"),
                OrganizationName = element.GetAttribute("OrganizationName"),
                OrganizationSlug = element.GetAttribute("OrganizationSlug"),
                Namespace = element.GetAttribute("Namespace"),
                SubsGroup = element.GetAttribute("SubsGroup"),
                Tag = element.GetAttribute("Tag"),
                Type = element.GetAttribute("Type"),
                LeaseToken = LeaseToken,
                Path = Path,
                LastUpdateTime = LastUpdateTime
            };

            // An unverified read returns before reading Context or Entitlement children. The group
            // therefore keeps its empty default lists and grants nothing.
            if (!IsVerified)
            {
                group.ValidationErrors.Add(EntitlementGroupError.LicenseFileCorrupted);
                return group;
            }

            // Bindings from every direct Context child are collected in document order. A Binding
            // without a Value attribute gives a null value, Value="" gives an empty string, and a
            // missing Key gives an empty key.
            group.RequiredContext = element.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "Context")
                .SelectMany(e => e.ChildNodes.OfType<XmlElement>())
                .Where(e => e.LocalName == "Binding")
                .Select(e => new KeyValuePair<string, string>(e.GetAttribute("Key"), e.HasAttribute("Value") ? e.GetAttribute("Value") : null))
                .ToList();

            // A missing or empty Count means 0. Count="abc" throws FormatException and a Count
            // above int.MaxValue throws OverflowException. CustomData is the first direct
            // CustomData child, or null.
            group.Entitlements = element.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "Entitlement")
                .Select(e => new Entitlement(
                    e.GetAttribute("Id"),
                    string.IsNullOrEmpty(e.GetAttribute("Count")) ? 0 : int.Parse(e.GetAttribute("Count"), CultureInfo.InvariantCulture),
                    e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == "CustomData")))
                .ToList();

            return group;
        }

        static LicenseType? ParseLicenseType(string value)
        {
            // Both a successful parse and a defined member are required. "floating" gives Floating
            // (case-insensitive), "7" gives Feature, and "99" parses but is undefined, so it gives
            // null.
            return !string.IsNullOrEmpty(value) && Enum.TryParse<LicenseType>(value, true, out var type) && Enum.IsDefined(type)
                ? type
                : null;
        }

        static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Text without a zone is taken as UTC, text with an offset is converted, and the Kind
            // is Utc either way. For example, 12:00+02:00 comes back as 10:00 UTC.
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
    }
}
