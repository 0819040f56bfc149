namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Loads a signed licence file.
    /// </summary>
    public interface ILicenseLoader
    {
    }
}
