/*
 * Lists the license files in each standard license directory: every .xml file in its licenses
 * subfolder, followed by the .ulf file named by k_UlfLicenseFile at the directory root when that
 * file exists. The listing is lazy, so the file system is queried while the sequence is enumerated
 * and each new enumeration sees the current files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration.PathProviders
{
    static class PathProviderUtility
    {
        public const string UlfLicenseFileExtension = ".ulf";
        public const string LicenseFileExtension = ".xml";
        const string k_UlfLicenseFile = "Unity_lic" + UlfLicenseFileExtension;

        public static IEnumerable<string> DefaultLicenseFilePaths
        {
            get
            {
                foreach (var directoryPath in UnityPaths.LicensePaths)
                {
                    foreach (var licensePath in GetLicenseFilePaths(directoryPath))
                        yield return licensePath;

                    if (TryGetUlfLicenseFilePath(directoryPath, out var legacyLicensePath))
                        yield return legacyLicensePath;
                }
            }
        }

        static bool TryGetUlfLicenseFilePath(string directoryPath, out string ulfLicensePath)
        {
            ulfLicensePath = Path.Combine(directoryPath, k_UlfLicenseFile);
            if (File.Exists(ulfLicensePath))
                return true;

            return false;
        }

        static IEnumerable<string> GetLicenseFilePaths(string directoryPath)
        {
            // Look for XML License files:
            var licensesDirectoryPath = Path.Combine(directoryPath, "licenses");

            if (!Directory.Exists(licensesDirectoryPath))
                return Enumerable.Empty<string>();

            // The HashSet drops duplicate paths but keeps no order, so the XML files come back in
            // no fixed order.
            var licenseFilePaths = new HashSet<string>(Directory.GetFiles(licensesDirectoryPath, $"*{LicenseFileExtension}"));

            if (!licenseFilePaths.Any())
                return Enumerable.Empty<string>();

            return licenseFilePaths;
        }
    }
}
