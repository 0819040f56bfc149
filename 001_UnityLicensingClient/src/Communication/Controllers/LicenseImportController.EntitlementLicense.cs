using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers;

public partial class LicenseImportController
{
    /// <summary>
    /// Imports a signed entitlement license (.xml): it is verified first, then copied over the
    /// user's entitlement license file, and the import counts as done only when all its groups
    /// show up in the resolver.
    /// </summary>
    private Response ImportEntitlementBasedLicense(string licensePath)
    {
        UnityLicense license;
        try
        {
            // Throws when the file is malformed or its signature does not match the certificate.
            license = UnityLicense.GetEntitlementLicense(licensePath, m_CertificateStore.UnityPublicCertificate);
        }
        catch (Exception ex)
        {
            var message = "Invalid entitlement license file: " + licensePath + ". Error: " + ex.Message;
            m_Logger.LogError(message);
            return new LicenseImportResponse
            {
                ResponseCode = 400,
                ResponseStatus = message
            };
        }

        // The watcher lock keeps the resolver from reacting to our own copy.
        using (m_EntitlementResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown))
        {
            try
            {
                m_FileSystem.EnsureDirectoryPathToFile(LicensingClientPaths.UnityEntitlementLicenseFilePath);
                m_FileSystem.CopyFile(licensePath, LicensingClientPaths.UnityEntitlementLicenseFilePath, true);
            }
            catch (Exception ex)
            {
                var message = "An error occurred during the import of entitlement license file. Error: " + ex.Message;
                m_Logger.LogError(message);
                return new LicenseImportResponse
                {
                    ResponseCode = 500,
                    ResponseStatus = message
                };
            }

            var updateResult = m_EntitlementResolverProvider.UpdateResolver();
            if (!updateResult.Success)
            {
                return new LicenseImportResponse
                {
                    ResponseCode = 500,
                    ResponseStatus = "Could not update resolver after an entitlement license import. Details: " + updateResult.Error
                };
            }
        }

        // Make sure the license was correctly imported.
        var entitlementGroups = m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails().ToList();
        var importedGroupIds = license.EntitlementGroups.Select(group => group.Identifier).ToList();
        return importedGroupIds.Count == 0 || !importedGroupIds.All(id => entitlementGroups.Any(e => e.IdentifierEquals(id))) ?
            new LicenseImportResponse
            {
                ResponseCode = 500,
                ResponseStatus = "Imported entitlement license file but license was not found in resolver!"
            } :
            new LicenseImportResponse
            {
                ResponseCode = 200,
                ResponseStatus = "Successfully imported entitlement license file"
            };
    }
}
