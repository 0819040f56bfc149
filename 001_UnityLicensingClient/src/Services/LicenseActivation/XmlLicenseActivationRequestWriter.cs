/*
 * Writes activation request XML to disk and prepares the folder it goes into.
 * PrepareDestinationPath turns a folder and a file name into a full path. If the folder does not
 * exist, it creates it and drops its ownership through the platform permission service.
 * WriteRequest then saves an XmlDocument to that path through an XmlWriter from the injected
 * factory. Bad input and folder problems are reported as failed Results.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.FileSystem;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    public class XmlLicenseActivationRequestWriter : ILicenseActivationRequestWriter
    {
        private readonly ILogger<XmlLicenseActivationRequestWriter> m_Logger;
        private readonly Platform.FileSystem.IFileSystem m_FileSystem;
        private readonly IPlatformPermissionService m_PlatformPermissionService;
        private readonly IStreamWriterFactory m_StreamWriterFactory;

        public XmlLicenseActivationRequestWriter(ILogger<XmlLicenseActivationRequestWriter> logger,
            Unity.Licensing.Platform.FileSystem.IFileSystem fileSystem,
            IPlatformPermissionService platformPermissionService,
            IStreamWriterFactory streamWriterFactory)
        {
            m_Logger = logger;
            m_FileSystem = fileSystem;
            m_PlatformPermissionService = platformPermissionService;
            m_StreamWriterFactory = streamWriterFactory;
        }

        public Result WriteRequest(XmlDocument xmlRequest, string path)
        {
            m_Logger.LogInformation("Writing to file: {Path}", path);
            if (xmlRequest == null)
            {
                m_Logger.LogError("xmlRequest cannot be null");
                return Result.Fail("xmlRequest cannot be null.");
            }
            
            if (string.IsNullOrWhiteSpace(path))
            {
                m_Logger.LogError("Path cannot be null or empty");
                return Result.Fail("Path cannot be null or empty.");
            } 
            
            // The writer is disposed when the block ends, which flushes what Save wrote.
            // Exceptions from creating the writer or from saving are not caught here.
            using(XmlWriter writer = m_StreamWriterFactory.CreateXmlWriter(path))
            {
                xmlRequest.Save(writer);
                return Result.Ok();
            }
        }
        

        public Result<string> PrepareDestinationPath(string folderPath, string activationFileName)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return Result.Fail<string>("no path provided");
            }

            var filePath = Path.Combine(folderPath, activationFileName);
            
            // An existing file at the target returns at once and skips the directory checks. The
            // path is handed back for WriteRequest to write to.
            if (m_FileSystem.FileExists(filePath))
            {
                return Result.Ok(filePath);
            }
            
            if (!m_FileSystem.DirectoryExists(folderPath))
            {
                string error = string.Empty;
                // Catch order matters. PathTooLongException and DirectoryNotFoundException derive
                // from IOException, so they must come before the IOException clause or they would
                // get its message. Exceptions of other types are not caught.
                try
                {
                    m_FileSystem.DirectoryCreateDirectory(folderPath);
                }
                catch (NotSupportedException e)
                {
                    error = "path contains a colon character (:) that is not part of a drive label";
                }
                catch (PathTooLongException e)
                {
                    error = "The specified path, file name, or both exceed the system-defined maximum length.";
                }
                catch (UnauthorizedAccessException e)
                {
                    error = "The caller does not have the required permission.";
                }
                catch (DirectoryNotFoundException e)
                {
                    error = "The specified path is invalid (for example, it is on an unmapped drive).";
                }
                catch (IOException e)
                {
                    error = "The directory specified by path:\"" + folderPath + "\" is a file or unknown network name.";
                }

                // error stays empty only when creating the directory did not throw.
                if (!String.IsNullOrEmpty(error))
                {
                    m_Logger.LogError(error);
                    return Result.Fail<string>(error);
                }

                // This runs only for a folder this method has just created. A null exit code or 0
                // counts as success; any other code is logged as a warning, and the path is still
                // returned.
                int? exitCode = m_PlatformPermissionService.DropDirectoryOwnership(folderPath);
                if (exitCode != null && exitCode != 0)
                {
                    m_Logger.LogWarning("Could not drop directory ownership of {FolderPath}, error code: {ExitCode}", folderPath, exitCode);
                }
                
            }
            
            // The folder is checked again after the creation attempt. If it is still missing, the
            // call fails even though nothing threw.
            if (m_FileSystem.DirectoryExists(folderPath))
            {
                return Result.Ok(filePath);
            }

            m_Logger.LogInformation("Could not create directory");
            return Result.Fail<string>("Could not create directory");
        }
    }
}
