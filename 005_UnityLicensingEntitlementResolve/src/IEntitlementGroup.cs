/*
 * Extends context-bound data with the entitlements, license metadata and validation errors of one
 * license group, and derives status and license-kind checks from them through default members.
 * Organization fields default to empty strings, so implementations supply only the values they
 * have.
 */
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver;

public interface IEntitlementGroup : IContextBoundData
{
    string OrganizationId => string.Empty;
    string OrganizationName => string.Empty;
    string OrganizationSlug => string.Empty;
    string Namespace => string.Empty;
    string SubsGroup => string.Empty;
    string Tag => string.Empty;
    string Type => string.Empty;

    public string? IdentifierHash { get; }
    public string Path { get; }
    public DateTime LastUpdateTime { get; }
    public IEnumerable<Entitlement> Entitlements { get; }
    public LicenseType? LicenseType { get; }
    public string? ProductName { get; }
    public DateTime? SubscriptionEndDate { get; }
    public ISet<EntitlementGroupError> ValidationErrors { get; }

    public const string k_ProductNamePersonal = "Unity Personal";

    /// <summary>
    /// Returns the first validation error, or "Valid" when there is none.
    /// </summary>
    /// <returns></returns>
    public string GetStatus()
    {
        // Which error comes first depends on the set's enumeration order, so with several errors
        // this code does not fix which status is reported.
        return ValidationErrors.Any() ? ValidationErrors.First().ToString() : "Valid";
    }

    /// <summary>
    /// Always returns "Unknown".
    /// </summary>
    public string GetProductType()
    {
        return "Unknown";
    }

    public bool IdentifierEquals(string otherIdentifier)
    {
        // Ordinal string equality; two null identifiers compare equal.
        return Identifier == otherIdentifier;
    }

    /// <summary>
    /// The Personal checks compare the product name exactly, so any difference in case or spacing
    /// makes them false.
    /// </summary>
    public bool IsPersonalUlf { get { return IsUlf && ProductName == k_ProductNamePersonal; } }

    public bool IsUlf { get { return LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.ULF; } }

    public bool IsAssigned { get { return LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Assigned; } }

    public bool IsPersonal { get { return ProductName == k_ProductNamePersonal; } }

    public bool IsPersonalAssigned { get { return IsAssigned && ProductName == k_ProductNamePersonal; } }

    public bool IsFloating { get { return LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Floating; } }

    public bool IsBorrow { get { return LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Borrow; } }

    /// <summary>
    /// Tolerates null: a null error set yields false rather than throwing.
    /// </summary>
    public bool HasErrors => ValidationErrors?.Any() == true;
}
