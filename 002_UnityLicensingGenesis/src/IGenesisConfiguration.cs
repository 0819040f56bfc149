namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Service URLs and client credentials of the licensing web services.
    /// </summary>
    public interface IGenesisConfiguration
    {
        string AuthenticationUrl { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        string CoreBaseUrl { get; }
        string LicenseBaseUrl { get; }
        string ActivationBaseUrl { get; }
        string IdentityBaseUrl { get; }
    }
}
