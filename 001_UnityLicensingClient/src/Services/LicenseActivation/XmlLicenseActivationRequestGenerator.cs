/*
 * Builds the XML for a manual license activation request from a product name and version plus
 * machine facts read from the injected context provider. GenerateRequest validates the input,
 * fills a Root object with system info, every dumped context identifier and the machine id, then
 * converts it to an XmlDocument. Bad input or a missing provider come back as failed Results. An
 * XmlException or InvalidOperationException raised while building or converting is logged and also
 * returned as a failed Result with a formatted message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    public class XmlLicenseActivationRequestGenerator : IXmlLicenseActivationRequestGenerator
    {
        /// <summary>
        /// Takes a verb phrase and an exception message. For example, ("serialize", "bad type")
        /// gives "Exception caught while trying to serialize License Activation Request.", a new
        /// line, then " Details: bad type".
        /// </summary>
        private static readonly string k_ExceptionMessageTemplate = "Exception caught while trying to {0} " +
                                            "License Activation Request." + Environment.NewLine + " Details: {1}";
        private readonly ILogger<XmlLicenseActivationRequestGenerator> m_Logger;
        private readonly IContextProvider m_ContextProvider;
        private readonly MachineIdGenerator m_MachineIdGenerator;

        public XmlLicenseActivationRequestGenerator(ILogger<XmlLicenseActivationRequestGenerator> logger, 
            IContextProvider context, MachineIdGenerator machineIdGenerator)
        {
            m_Logger = logger;
            m_ContextProvider = context;
            m_MachineIdGenerator = machineIdGenerator;
        }
        public Result<XmlDocument> GenerateRequest(string productName, string productVersion)
        {
            m_Logger.LogInformation("Generating License Activation Request...");
            // Only the two exception types below are caught; any other exception reaches the
            // caller.
            try
            {
                var licenseActivationResult = InitializeLicenseActivation(productName, productVersion);
                if (licenseActivationResult.Success)
                {
                    var xmlRequest = licenseActivationResult.Value.ConvertToXmlDoc();
                    m_Logger.LogInformation("License Activation Request generated");

                    return Result.Ok(xmlRequest);
                }

                m_Logger.LogError(licenseActivationResult.Error);
                return Result.Fail<XmlDocument>(licenseActivationResult.Error);
            }
            catch (XmlException exception)
            {
                var errorMsg = string.Format(k_ExceptionMessageTemplate, "parse XML for", exception.Message);
                m_Logger.LogError(exception, errorMsg);
                return Result.Fail<XmlDocument>(errorMsg);
            }
            catch (InvalidOperationException exception)
            {
                var errorMsg = string.Format(k_ExceptionMessageTemplate, "serialize", exception.Message);
                m_Logger.LogError(exception, errorMsg);
                return Result.Fail<XmlDocument>(errorMsg);
            }
        }

        /// <summary>
        /// The combined case is checked first, so when both values are blank the caller gets one
        /// message naming both. For example, ("", " ") fails with the "both be empty" text rather
        /// than the name-only text. Whitespace counts as empty.
        /// </summary>
        private static Result ValidateInput(string productName, string productVersion)
        {
            if (string.IsNullOrWhiteSpace(productName) && string.IsNullOrWhiteSpace(productVersion))
            {
                return Result.Fail("Product name and Product version can't both be empty");
            }

            if (string.IsNullOrWhiteSpace(productName))
            {
                return Result.Fail("Product name can't be empty.");
            }

            if (string.IsNullOrWhiteSpace(productVersion))
            {
                return Result.Fail("Product version can't be empty.");
            }

            return Result.Ok();
        }
        
        private Result<Root> InitializeLicenseActivation(string productName, string productVersion)
        {
            var inputCheck = ValidateInput(productName, productVersion);
            if (!inputCheck.Success)
            {
                return Result.Fail<Root>(inputCheck.Error);
            }
            
            // This is checked after input validation, so bad input is reported even when no
            // provider was injected.
            if (m_ContextProvider == null)
            {
                return Result.Fail<Root>("Context provider is null.");
            }
            
            // A missing EnvironmentUser entry becomes an empty UserName instead of failing the
            // request.
            if (!m_ContextProvider.TryGetValue("EnvironmentUser", out string environmentUserDescription))
            {
                environmentUserDescription = string.Empty;
            }

            var root = new Root
            {
                License = new License
                {
                    MachineID = new StringValue(),
                    Context = new ContextWithoutDates()
                },
                SystemInfo = new SystemInfo
                {
                    ProductName = productName,
                    ProductVersion = productVersion,
                    ComputerModel = m_ContextProvider.GetValueOrNull("DeviceModel"),
                    IsoCode = m_ContextProvider.GetValueOrNull("SystemLanguageISO"),
                    ComputerName = m_ContextProvider.GetValueOrNull("DeviceName"),
                    OperatingSystem = m_ContextProvider.GetValueOrNull("OperatingSystem"),
                    ProcessorCount = m_ContextProvider.GetValueOrNull("ProcessorCount"),
                    ProcessorType = m_ContextProvider.GetValueOrNull("ProcessorType"),
                    UserName = environmentUserDescription,
                    OperatingSystemNumeric = m_ContextProvider.GetValueOrNull("OperatingSystemNumeric"),
                    PhysicalMemoryMB = m_ContextProvider.GetValueOrNull("PhysicalMemoryMB")
            }};

            // Each dumped entry becomes an Identifier, with the key as Type and the value as Id.
            var contexts = m_ContextProvider.Dump();
            root.License.Context.Identifiers.AddRange(contexts.Select(kv => new Identifier {Type = kv.Key, Id = kv.Value}));
            // MachineID is created empty in the object initializer and is filled only here, from
            // the machine id generator.
            root.License.MachineID.Value = m_MachineIdGenerator.GetMachineId();
            
            return Result.Ok(root);
        }
    }
}
