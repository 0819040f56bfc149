/*
 * Collects the result of checking one entitlement group's required context against the machine: a
 * list of per-key mismatches plus flags that the validator sets while it walks the keys. Legacy
 * machine-binding failures and other binding failures are tracked separately, and the group counts
 * as valid only when neither is set. The two informational flags, an empty required context and no
 * supported key, have no effect on validity. Read the record only after the validator's walk has
 * finished.
 */
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver;

public class ContextValidation
{
    private const string LicensingServerFloatingEntitlementId = "com.unity.services.licensing.floating";
    private const string UnknownContextKey = "UnknownContextKey";

    public IList<BindingMismatch> BindingMismatches { get; } = new List<BindingMismatch>();

    private IEntitlementGroup m_EntitlementGroup;

    public ContextValidation(IEntitlementGroup entitlementGroup)
    {
        m_EntitlementGroup = entitlementGroup;
    }

    public bool IsServerLicense
    {
        // True when any entitlement in the group carries the floating-server identifier; false for
        // a group with no entitlements.
        get { return m_EntitlementGroup.Entitlements.Any(x => x.Identifier == LicensingServerFloatingEntitlementId); }
    }

    public LicenseType? LicenseType
    {
        get { return m_EntitlementGroup.LicenseType; }
    }

    public bool NoKeyInLicenseContext { get; set; }

    public bool NoLicenseContextKeySupported { get; set; }

    // Note: the legacy checks consider the machine context where non-legacy don't (like server license context).
    public bool IsLegacyMachineBindingFailedValidation { get; set; }
    public bool IsNonLegacyMachineBindingRelatedFailedValidation { get; set; }

    public bool IsValid => !IsLegacyMachineBindingFailedValidation && !IsNonLegacyMachineBindingRelatedFailedValidation;

    public void AddError(string key, string? contextValue, string? licenseValue)
    {
        BindingMismatches.Add(new BindingMismatch(key, contextValue, licenseValue));
    }

    public void SetLegacyFail()
    {
        IsLegacyMachineBindingFailedValidation = true;
    }

    public void SetNonLegacyFail()
    {
        IsNonLegacyMachineBindingRelatedFailedValidation = true;
    }

    public void SetNoLicenseContextKeySupported(Dictionary<string, string?> licenseContext)
    {
        NoLicenseContextKeySupported = true;
        // Every license key is recorded with the placeholder context value, so a caller can list
        // the keys the machine could not check.
        foreach (var kvp in licenseContext)
        {
            AddError(kvp.Key, UnknownContextKey, kvp.Value);
        }
    }

    public void SetNoKeyInLicenseContext(bool emptyContext)
    {
        NoKeyInLicenseContext = emptyContext;
    }

    public struct BindingMismatch
    {
        public BindingMismatch(string key, string? contextValue, string? licenseValue)
        {
            Key = key;
            ContextValue = contextValue;
            LicenseValue = licenseValue;
        }

        public string Key { get; set; }
        public string? ContextValue { get; set; }
        public string? LicenseValue { get; set; }
    }
}
