/*
 * Command sent with the ULF license requests (cmd / CMD query parameter, as its integer value).
 * Activating a ULF license is the NEW command, the one that always needs a bearer token.
 */
namespace Unity.Licensing.Genesis.Models
{
    public enum LicenseCommand
    {
        NEW = 1,
        ActivateUlfLicense = NEW,
        UpdateUlfLicense = 2,
        ReturnUlfLicense = 3
    }
}
