/*
 * Builds the paths of the entitlement license file and the two activation files, all rooted in the
 * Unity user directory. Each path is recomputed on every access, so it follows whatever UnityPaths
 * returns at call time.
 */
using System.IO;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Utility to get persistent service paths.
    /// </summary>
    public class LicensingClientPaths
    {
        internal const string UnityEntitlementLicenseFileName = "UnityEntitlementLicense.xml";
        internal const string EntitlementAlfName = "licenseActivationFile.alf";
        internal const string UnityAlfName = "Unity_lic.alf";

        internal static string UnityEntitlementLicenseFilePath =>
            Path.Combine(UnityPaths.UnityUserDirectory, "licenses", UnityEntitlementLicenseFileName);

        internal static string EntitlementAlfPath => Path.Combine(UnityPaths.UnityUserDirectory, EntitlementAlfName);

        internal static string UnityAlfPath => Path.Combine(UnityPaths.UnityUserDirectory, UnityAlfName);

        /// <summary>
        /// The lease token becomes the file name with .xml appended, so a token of abc123 gives
        /// licenses/abc123.xml, beside the entitlement license file.
        /// </summary>
        public static string BuildFloatingLicenseFilePath(string leaseToken) =>
            Path.Combine(UnityPaths.UnityUserDirectory, "licenses", leaseToken + ".xml");
    }
}
