/*
 * Deletes license files whose every entitlement group lies wholly in the past and which carry no
 * revocations. Clean parses the given paths through the mapper with checksum errors bypassed and
 * logs each mapped path. It then filters the licenses by expiry and deletes the matching files one
 * by one. Only deletions that actually happened are counted; a file that fails to delete is logged
 * and skipped.
 */
using Microsoft.Extensions.Logging;

using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services.Replication;

/// <summary>
/// Deletes expired and inactive license files from a provided list
/// </summary>
public class InactiveLicenseFileCleaner
{
    private readonly ILogger<InactiveLicenseFileCleaner> m_Logger;
    private readonly LicenseFilesMapper m_LicenseFilesMapper;

    /// <summary>
    /// Initializes instance of the inactive license file cleaner
    /// </summary>
    /// <param name="logger">logger instance to log deleted files</param>
    /// <param name="licenseFilesMapper">license files mapper</param>
    public InactiveLicenseFileCleaner(ILogger<InactiveLicenseFileCleaner> logger,
        LicenseFilesMapper licenseFilesMapper)
    {
        m_Logger = logger;
        m_LicenseFilesMapper = licenseFilesMapper;
    }

    /// <summary>
    /// Cleaning expired and inactive license files from a provided list
    /// </summary>
    /// <param name="licenseFiles">License files to be cleaned</param>
    public void Clean(IEnumerable<string> licenseFiles)
    {
        // With checksum errors bypassed, damaged files can still be parsed and considered for
        // deletion. Paths the mapper leaves out of Licenses are neither logged nor deleted.
        var licenseFilesMappingResult = m_LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, byPassChecksumErrors: true);

        m_Logger.LogInformation("Start cleaning expired and inactive license file(s): " +
            Environment.NewLine +
            string.Join(Environment.NewLine, licenseFilesMappingResult.Licenses.Select(x => x.Path))
        );

        // The filter is lazy and runs while DeleteFiles enumerates, so each license is checked
        // against the clock at that moment.
        var deletableLicenseFiles = licenseFilesMappingResult.Licenses.Where(IsExpiredLicenseDeletable);

        var deletedFilesCount = DeleteFiles(deletableLicenseFiles.Select(l => l.Path), "expired");

        m_Logger.LogInformation("Cleanup finished successfully, deleted {DeletedExpiredFilesCount} expired license file(s)", deletedFilesCount);
    }

    private int DeleteFiles(IEnumerable<string> filePaths, string reason)
    {
        var successfulDeletionsCount = 0;
        foreach (var fileToDelete in filePaths)
        {
            m_Logger.LogInformation("Deleting {Reason} license file: {FileToDelete}", reason, fileToDelete);

            if (TryDeleteFile(fileToDelete))
            {
                successfulDeletionsCount++;
            }
        }

        return successfulDeletionsCount;
    }

    private bool TryDeleteFile(string filePath)
    {
        try
        {
            // A path that no longer exists counts as not deleted rather than as an error, so the
            // returned count covers only files this call removed.
            if (!File.Exists(filePath))
            {
                return false;
            }

            File.Delete(filePath);
            return true;
        }
        catch (Exception e)
        {
            m_Logger.LogWarning(e, "Unable to delete {FilePath}. This file is ignored", filePath);
            return false;
        }
    }

    private static bool IsExpiredLicenseDeletable(UnityLicense license)
    {
        // Any revocation entry keeps the file, whatever its dates.
        if (license.Revocations == null || !license.Revocations.Any())
        {
            // Both bounds must be before now. A group valid from last year to yesterday qualifies,
            // while one valid until tomorrow keeps the file. A license with no groups passes All
            // and is deleted.
            return license.EntitlementGroups.All(x => x.ValidFrom < DateTime.UtcNow && x.ValidTo < DateTime.UtcNow);
        }

        return false;
    }
}
