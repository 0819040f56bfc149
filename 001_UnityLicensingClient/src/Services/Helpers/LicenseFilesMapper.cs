/*
 * Turns a list of license file paths into one Result. Files ending in .ulf become the single ULF
 * license, files ending in .xml become Unity licenses checked against a certificate, and any other
 * extension is logged and skipped. Each parser gets its matching public certificate from the
 * injected store, so one mapper instance serves both formats. When a file throws, the path is
 * recorded in Result.NotMappedLicenses with an error kind chosen from the exception type, and
 * mapping moves on to the next path. The static overload builds a short-lived instance with a
 * no-op logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.Ulf;

namespace Unity.Licensing.Client.Services.Helpers
{
    public class LicenseFilesMapper
    {
        private readonly ILogger<LicenseFilesMapper> m_Logger;
        private readonly ILicensePublicKeyCertificateStore m_PublicKeyCertificateStore;

        public LicenseFilesMapper(ILogger<LicenseFilesMapper> logger,
            ILicensePublicKeyCertificateStore publicKeyCertificateStore)
        {
            m_Logger = logger;
            m_PublicKeyCertificateStore = publicKeyCertificateStore;
        }

        /// <summary>
        /// Maps without logging, for callers that have no mapper instance.
        /// </summary>
        public static Result MapLicenseFilesToResult(IEnumerable<string> files,
            ILicensePublicKeyCertificateStore publicKeyCertificateStore, bool byPassChecksumErrors)
        {
            // ignoreUlfLicenseFiles keeps its default of false here, so ULF files are still mapped
            // by this overload.
            return new LicenseFilesMapper(NullLogger<LicenseFilesMapper>.Instance, publicKeyCertificateStore)
                .MapLicenseFilesToResult(files, byPassChecksumErrors: byPassChecksumErrors);
        }

        /// <summary>
        /// Files are handled in the given order; one bad file is recorded and does not stop the
        /// rest. With <paramref name="byPassChecksumErrors"/>, an XML license whose signature does
        /// not verify is still mapped, without any entitlement (<see cref="UnityLicense.ReadUnverified"/>),
        /// so that it can be cleaned.
        /// </summary>
        public virtual Result MapLicenseFilesToResult(IEnumerable<string> files, bool ignoreUlfLicenseFiles = false, bool byPassChecksumErrors = false)
        {
            var result = new Result();
            foreach (var licenseFile in files)
            {
                try
                {
                    // Path.GetExtension keeps the dot and the original case, and a switch on
                    // strings compares ordinally. So "a.ULF" or "a.Xml" falls to the default
                    // branch and is skipped rather than mapped.
                    var extension = Path.GetExtension(licenseFile);
                    switch (extension)
                    {
                        case ".ulf":
                            if (ignoreUlfLicenseFiles)
                            {
                                continue;
                            }
                            // The first ULF that parses wins. UlfLicense is only set after Parse
                            // returns, so if the first ULF file throws, a later ULF file in the
                            // list can still be loaded.
                            if (result.UlfLicense != null)
                            {
                                m_Logger.LogWarning(
                                    "Ignoring duplicate ULF file: {LicenseFile}. Already loaded file {UlfLicense.Path}",
                                    licenseFile, result.UlfLicense.Path);
                                continue;
                            }
                            
                            result.UlfLicense = UlfLicense.Parse(licenseFile, m_PublicKeyCertificateStore.UlfLicensePublicCertificate);

                            m_Logger.LogInformation("Successfully parsed (ULF) license {LicenseFile}",
                                licenseFile);
                            
                            break;
                        case ".xml":

                            UnityLicense license;
                            // The when filter catches a failed check only when bypassing is on.
                            // Otherwise the InvalidDataException reaches the outer catch, and the
                            // file is marked LicenseFileCorrupted and not added to Licenses.
                            try
                            {
                                license = UnityLicense.GetLicense(licenseFile,
                                    m_PublicKeyCertificateStore.UnityPublicCertificate);
                            }
                            catch (InvalidDataException) when (byPassChecksumErrors)
                            {
                                license = UnityLicense.ReadUnverified(licenseFile);
                            }

                            result.Licenses.Add(license);
                            m_Logger.LogInformation("Successfully parsed license {LicenseFile}",
                                licenseFile);
                            break;
                        default:
                            m_Logger.LogWarning("Skipping unsupported license file type ({Extension}): {LicenseFile}",
                                extension, licenseFile);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Errors are keyed by path, so a path listed twice keeps only its last error.
                    // InvalidDataException maps to LicenseFileCorrupted. Anything else maps to
                    // InternalError, including a failure inside ReadUnverified on the bypass
                    // route.
                    if (exception is InvalidDataException)
                    {
                        result.NotMappedLicenses[licenseFile] = EntitlementGroupError.LicenseFileCorrupted;
                    }
                    else
                    {
                        result.NotMappedLicenses[licenseFile] = EntitlementGroupError.InternalError;
                    }

                    m_Logger.LogError(exception, "Exception caught while parsing license {LicenseFile}",
                        licenseFile);
                }
            }

            return result;
        }

        /// <summary>
        /// Holds at most one ULF license, which is null when none parsed. It also holds the XML
        /// licenses in input order and one error per path for files that threw.
        /// </summary>
        public class Result
        {
            public UlfLicense UlfLicense { get; set; }
            public List<UnityLicense> Licenses { get; } = new List<UnityLicense>();

            public IDictionary<string,EntitlementGroupError> NotMappedLicenses { get; } =
                new Dictionary<string, EntitlementGroupError>();
        }
    }
}
