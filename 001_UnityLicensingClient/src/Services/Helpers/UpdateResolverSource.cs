namespace Unity.Licensing.Client.Services.Helpers
{
    /// <summary>
    /// What triggered a resolver update; decides how removed groups are reported.
    /// </summary>
    public enum UpdateResolverSource
    {
        Unknown = 0,
        FileWatcher,
        UpdateLicenseOperation,
        ReturnLicenseOperation
    }
}
