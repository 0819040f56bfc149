namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema
{
    /// <summary>
    /// Kind of a license or of an entitlement group; printed with ToString("G").
    /// </summary>
    public enum LicenseType
    {
        Unspecified = 0,
        Assigned,
        Floating,
        HardFloating,
        AutoRenew,
        Borrow,
        ULF,
        Feature,
        Pro
    }
}
