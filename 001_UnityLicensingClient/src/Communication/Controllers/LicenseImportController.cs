using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Platform.Permissions;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller able to handle a license import
/// </summary>
public partial class LicenseImportController : Controller<LicenseImportRequest>
{
    private readonly ILogger<LicenseImportController> m_Logger;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
    private readonly IFileSystem m_FileSystem;
    private readonly ILicensePublicKeyCertificateStore m_CertificateStore;
    private readonly IContextProvider m_ContextProvider;
    private readonly IContextValidator m_ContextValidator;
    private readonly IRuntimeInfo m_RuntimeInfo;
    private readonly IPermissionService m_PermissionService;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">Logger used in this controller</param>
    /// <param name="certificateStore">Certificate store used for floating license signature when requested</param>
    /// <param name="contextProvider">Context provider that holds information about the current setup</param>
    /// <param name="contextValidator">Context validator</param>
    /// <param name="runtimeInfo">Runtime information about the current environment</param>
    /// <param name="entitlementResolverProvider">Entitlement resolver provider</param>
    /// <param name="fileSystem">File system</param>
    /// <param name="permissionService">Permission service</param>
    public LicenseImportController(
        ILogger<LicenseImportController> logger,
        ILicensePublicKeyCertificateStore certificateStore,
        IContextProvider contextProvider,
        IContextValidator contextValidator,
        IRuntimeInfo runtimeInfo,
        IEntitlementResolverProvider entitlementResolverProvider,
        IFileSystem fileSystem,
        IPermissionService permissionService)
    {
        m_CertificateStore = certificateStore;
        m_ContextProvider = contextProvider;
        m_ContextValidator = contextValidator;
        m_RuntimeInfo = runtimeInfo;
        m_EntitlementResolverProvider = entitlementResolverProvider;
        m_FileSystem = fileSystem;
        m_Logger = logger;
        m_PermissionService = permissionService;
    }

    /// <inheritdoc />
    public override Response HandleRequest(LicenseImportRequest request, CancellationToken ct = default)
    {
        // The file must exist when the request arrives; a missing path and a missing file both
        // give 400 with the same message.
        if (string.IsNullOrEmpty(request?.LicensePath) || !m_FileSystem.FileExists(request.LicensePath))
        {
            const string message = "Request parameter 'LicensePath' cannot be null or empty and should exist on disk.";
            m_Logger.LogWarning(message);
            return new LicenseImportResponse
            {
                ResponseCode = 400,
                ResponseStatus = message
            };
        }

        m_Logger.LogInformation("Trying to import license file: {request.LicensePath}...", request.LicensePath);

        // Check what type of license it is
        var extension = Path.GetExtension(request.LicensePath);
        // The extension comparison is case-sensitive, so ".ULF" or ".XML" falls into the
        // unsupported branch.
        switch (extension)
        {
            case ".ulf":
                return ImportUlfLicense(request.LicensePath, ct);
            case ".xml":
                return ImportEntitlementBasedLicense(request.LicensePath);
            default:
                var message = "Cannot import unsupported license file type (" + extension + "): " + request.LicensePath;
                return new LicenseImportResponse
                {
                    ResponseCode = 400,
                    ResponseStatus = message
                };
        }
    }

    private Response ImportUlfLicense(string licensePath, CancellationToken ct = default)
    {
        // Read and Validate imported ulf license
        var licenseDataResult = UlfLicensingUtilities.ReadUlfLicense(licensePath, m_CertificateStore)
            .ConfigureAwait(false).GetAwaiter().GetResult();

        if (!licenseDataResult.Success)
        {
            m_Logger.LogError(licenseDataResult.Error);
            return new LicenseImportResponse
            {
                ResponseCode = 400,
                ResponseStatus = licenseDataResult.Error
            };
        }

        // The file is both read and validated against the certificate store and this machine's
        // context before anything is written; each failure returns 400 with the error text.
        var validateLicenseResult = UlfLicensingUtilities.ValidateLicenseData(licenseDataResult.Value, m_CertificateStore, m_ContextProvider, m_ContextValidator, m_RuntimeInfo);
        if (!validateLicenseResult.Success)
        {
            m_Logger.LogError(validateLicenseResult.Error);
            return new LicenseImportResponse
            {
                ResponseCode = 400,
                ResponseStatus = validateLicenseResult.Error
            };
        }

        // Now that the ULF license has been validated, it can be imported and made available to all applications on the current machine.
        // We lock the file watchers while we are importing to avoid hitting  filesystem conflicts with ourselves. We must make sure to
        // unlock after we finished importing though.

        using (m_EntitlementResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown))
        {
            // Making sure our program has sufficient permissions to the location
            try
            {
                // The target file and folder are created if needed with rights for everyone, so
                // the copy below can write there; failure is raised and handled as a 500 by the
                // catch.
                var ensureFolderResult = m_PermissionService.EnsureFileAndFolderExistWithPermission(
                    UnityPaths.UlfLicensePath,
                    PermissionCommand.Make(m_RuntimeInfo).AllRightsEveryoneNonRecursive());
                if (!ensureFolderResult.Success)
                {
                    throw new Exception(ensureFolderResult.Error);
                }

                // Copy the license file to the default location
                UlfLicensingUtilities.UlfSaveFileWithRetryPolicy(_ =>
                {
                    // Overwrites any existing ULF at the default path; the retry policy wraps the
                    // copy for transient file conflicts.
                    m_FileSystem.CopyFile(licensePath, UnityPaths.UlfLicensePath, true);
                    return Task.FromResult(0);
                }, m_Logger, ct).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                var message = "An error occurred during the import of ULF file. Error: " + ex.Message;
                m_Logger.LogError(message);
                return new LicenseImportResponse
                {
                    ResponseCode = 500,
                    ResponseStatus = message
                };
            }

            // The resolver update runs while the watcher lock is still held, so the watcher does
            // not react to our own copy at the same time.
            var updateResult = m_EntitlementResolverProvider.UpdateResolver();
            if (!updateResult.Success)
            {
                return new LicenseImportResponse
                {
                    ResponseCode = 500,
                    ResponseStatus = "Could not update resolver after a ULF license import. Details: " + updateResult.Error
                };
            }
        }

        // Read after the lock is released; the import counts as done only if the license's raw
        // serial shows up among the entitlement groups.
        var licenseDataProviders = m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails();
        // Make sure the license was correctly imported.
        // We cannot rely on checking the validator, as if we could not update our resolver, it would not have been updated with our new license provider.
        var actualSerial = licenseDataResult.Value.SerialRaw;
        // A copy that succeeded but whose serial is not found returns 500, not 200.
        return !licenseDataProviders.Any(e => e.IdentifierEquals(actualSerial)) ?
            new LicenseImportResponse
            {
                ResponseCode = 500,
                ResponseStatus = "Imported ULF file but license was not found in resolver!"
            } :
            new LicenseImportResponse
            {
                ResponseCode = 200,
                ResponseStatus = "Successfully imported ULF license file"
            };
    }
}
