/*
 * Produces manual activation request files (.alf) on disk by two routes that share the same
 * request writer. ProcessAlfGenerationRequest asks the licensing service for a ready ALF stream,
 * loads it into an XmlDocument, checks the target path and saves it.
 * ProcessEntitlementActivationRequest has the local generator build the request XML and saves it
 * in a given folder or at a default path. On success both return the path the file was written to;
 * failed Results from the service, generator, path preparation or write are passed back with their
 * error text.
 */
using System.IO;
using System.Xml;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    class ManualLicenseActivationService : IManualLicenseActivationService
    {
        private readonly ILogger<ManualLicenseActivationService> m_Logger;
        private readonly IXmlLicenseActivationRequestGenerator m_LicenseActivationRequestGenerator;
        private readonly ILicenseActivationRequestWriter m_LicenseActivationRequestWriter;
        private readonly Licensing.IGenesisLicensingService m_GenesisLicensingService;

        public ManualLicenseActivationService(ILogger<ManualLicenseActivationService> logger,
            IXmlLicenseActivationRequestGenerator licenseActivationRequestGenerator,
            ILicenseActivationRequestWriter licenseActivationRequestWriter,
            Licensing.IGenesisLicensingService genesisLicensingService)
        {
            m_Logger = logger;
            m_LicenseActivationRequestGenerator = licenseActivationRequestGenerator;
            m_LicenseActivationRequestWriter = licenseActivationRequestWriter;
            m_GenesisLicensingService = genesisLicensingService;
        }

        /// <summary>
        /// filePath names the whole target file here, not a folder. A blank or whitespace value
        /// falls back to LicensingClientPaths.UnityAlfPath.
        /// </summary>
        public Result<string> ProcessAlfGenerationRequest(string filePath = "", string unityVersion = "")
        {
            m_Logger.LogInformation(
                "Processing ALF generation request for ULF: filePath={FilePath}, unityVersion={UnityVersion}", filePath,
                unityVersion);

            if(string.IsNullOrWhiteSpace(filePath))
            {
                filePath = LicensingClientPaths.UnityAlfPath;
                m_Logger.LogInformation("empty value for filePath so default will be used: {FilePath}", filePath);
            }

            Result<Stream> apiResult = m_GenesisLicensingService.GenerateAlf(unityVersion);
            if (!apiResult.Success)
            {
                m_Logger.LogError("Failed Unity alf generation: {Error}", apiResult.Error);
                return Result.Fail<string>(apiResult.Error);
            }

            XmlDocument doc = new XmlDocument();
            // The using declaration disposes the service stream when the method returns, after the
            // document has been loaded from it.
            using var alfStream = apiResult.Value;
            doc.Load(alfStream);

            // The extension is checked only after the ALF has been fetched and parsed. The match
            // is exact, so "request.ALF" fails here.
            if ((Path.GetExtension(filePath)) != ".alf")
            {
                var pathResult = Result.Fail<string>("Invalid file path, it must have file extension .alf");
                m_Logger.LogError("Error in processing unity alf: {Error}", pathResult.Error);
                return pathResult;
            }

            // The path is split into directory and file name so the writer can create the folder
            // if needed. The prepared path is then handed to SaveFile through OnSuccess.
            var result = m_LicenseActivationRequestWriter.PrepareDestinationPath(Path.GetDirectoryName(filePath),
                Path.GetFileName(filePath)).OnSuccess(x => SaveFile(doc, x));

            if (!result.Success)
            {
                m_Logger.LogError("Error in processing unity alf: {Error}", result.Error);
            }
            else
            {
                m_Logger.LogInformation("Successfully generated request for ULF in {RequestDirPath}", result.Value);
            }

            return result;
        }

        public Result<string> ProcessEntitlementActivationRequest(ManualLicenseActivationRequest request)
        {
            if (request == null)
            {
                m_Logger.LogError("request cannot be null");
                return Result.Fail<string>("request cannot be null.");
            }


            m_Logger.LogInformation(
                "Processing manual license activation: filePath=\"{request.FilePath}\", productName=\"{request.ProductName}\", productVersion=\"{request.ProductVersion}\"",
                request.FilePath, request.ProductName, request.ProductVersion);

            var generatorResult =
                m_LicenseActivationRequestGenerator.GenerateRequest(request.ProductName, request.ProductVersion);

            if (!generatorResult.Success)
            {
                return Result.Fail<string>(generatorResult.Error);
            }

            // Here FilePath is a folder, and the file inside it is named
            // licenseActivationFile.alf. An empty FilePath uses EntitlementAlfPath as it stands.
            return GetOrCreatePath(request.FilePath, "licenseActivationFile.alf", LicensingClientPaths.EntitlementAlfPath)
                .OnSuccess(path => SaveFile(generatorResult.Value, path));
        }

        /// <summary>
        /// A null or empty folder skips PrepareDestinationPath, so the default path's directory is
        /// neither checked nor created. A whitespace-only folder is still passed to the writer.
        /// </summary>
        private Result<string> GetOrCreatePath( string requestFolderPath, string activationFileName, string defaultPath)
        {
            if (string.IsNullOrEmpty(requestFolderPath))
            {
                return Result.Ok(defaultPath);
            }
            return m_LicenseActivationRequestWriter.PrepareDestinationPath(requestFolderPath, activationFileName);
        }

        /// <summary>
        /// Wraps the writer's plain Result into a Result&lt;string&gt; that carries the path, so
        /// both public methods can report where the file went.
        /// </summary>
        private Result<string> SaveFile(XmlDocument doc, string path)
        {
            var writeResult = m_LicenseActivationRequestWriter.WriteRequest(doc, path);
            if (!writeResult.Success)
            {
                return Result.Fail<string>(writeResult.Error);
            }
            
            return Result.Ok(path);
        }
    }
}
