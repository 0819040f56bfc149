/*
 * Manages local license files against a remote licensing service: it forwards seat and activation
 * calls, refreshes or removes the entitlement license XML, and runs ULF activate, update and
 * return flows. Each ULF flow creates one UlfTransaction that carries the request and response
 * streams, the transaction ids and the parsed license between chained steps. The chain generates
 * or reads a request, sends it, gets an RxId, fetches the license with that RxId, then writes or
 * deletes the local file. Entitlement file writes and deletes are serialized by a static lock.
 * Every public method reports a ResultWithCode; local failures use codes such as 1400, 1404, 1500
 * and 5000 next to the service's own codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.Genesis;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Platform.Permissions;
using IFileSystem = Unity.Licensing.Platform.FileSystem.IFileSystem;

namespace Unity.Licensing.Client.Services.Licensing
{
    /// <summary>
    /// Stateless between calls apart from injected services and the retry policy, so one instance
    /// can serve concurrent requests; the only cross-call coordination is the static entitlement
    /// file lock.
    /// </summary>
    public class GenesisLicensingService : IGenesisLicensingService
    {
        readonly ILogger<GenesisLicensingService> m_Logger;
        readonly IGenesisClient m_GenesisClient;
        readonly IFileSystem m_FileSystem;
        readonly IContextProvider m_ContextProvider;
        readonly IContextValidator m_ContextValidator;
        readonly IRuntimeInfo m_RuntimeInfo;
        readonly ILicensePublicKeyCertificateStore m_CertificateStore;
        readonly RetryPolicy m_EnsureUnityDirectoryPolicy;
        readonly IPermissionService m_PermissionService;
        /// <summary>
        /// Failure code from the ULF update flow that makes UpdateUlfLicense delete the local ULF
        /// and return the deletion's own result instead.
        /// </summary>
        const int k_SerialActivationErrorCode = 448;
        /// <summary>
        /// Failure code from the ULF update flow that makes UpdateUlfLicense delete the local ULF
        /// but still return the original failure.
        /// </summary>
        const int k_PeRevokedErrorCode = 20129;
        /// <summary>
        /// Used as the StatusCode of the seat result added when a revoked personal ULF could not be
        /// deleted; a successful deletion reports 200 instead.
        /// </summary>
        const int k_UlfPersonalLicenseReturnErrorCode = 500;

        public GenesisLicensingService(
            ILogger<GenesisLicensingService> logger,
            IGenesisClient genesisClient,
            IFileSystem fileSystem,
            IContextProvider contextProvider,
            IContextValidator contextValidator,
            ILicensePublicKeyCertificateStore certificateStore,
            IPermissionService permissionService,
            IRuntimeInfo runtimeInfo = null
            )
        {
            m_Logger = logger;
            m_GenesisClient = genesisClient;
            m_FileSystem = fileSystem;
            m_ContextProvider = contextProvider;
            m_ContextValidator = contextValidator;
            m_CertificateStore = certificateStore;
            m_PermissionService = permissionService;
            // Falls back to the platform's runtime info when none is injected, so callers and
            // tests may omit it.
            m_RuntimeInfo = runtimeInfo ?? PlatformHelper.RuntimeInfo;

            // Two 100 ms waits mean up to three attempts in total, which is why the log message
            // hardcodes 3 as the total; retryCount passed to the callback is 1 or 2. Every
            // exception type is retried, and the last one is rethrown to the caller.
            m_EnsureUnityDirectoryPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetry(Enumerable.Range(1, 2).Select(_ => TimeSpan.FromMilliseconds(100)),
                    (exception, span, retryCount, _) =>
                    {
                        m_Logger.LogError(
                            exception,
                            "An error occurred while creating and setting permission on: {UnityCommonDirectory} (attempt {RetryCount}/{TotalRetryCount} will try again in {TotalMilliseconds}ms): {ExceptionMessage}",
                            UnityPaths.UnityCommonDirectory,
                            retryCount,
                            3,
                            (int)span.TotalMilliseconds,
                            exception.Message);
                    });
        }

        public async Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(
            ActivationManagementRequest request, CancellationToken ct = default)
        {
            // Only fills the context when the caller left it null, so a caller-supplied context is
            // sent unchanged.
            request.Context ??= m_ContextProvider.Dump();

            return await m_GenesisClient.UpdateActivations(request, ct)
                .OnSuccess(HandleUnityPersonalSeatRevocation);
        }

        /// <summary>
        /// Runs only on a successful activation update and returns either the untouched previous
        /// result or the same response with one extra seat entry appended, keeping the previous
        /// status code.
        /// </summary>
        private async Task<ResultWithCode<ActivationManagementResponse>> HandleUnityPersonalSeatRevocation(
            ActivationManagementResponse response,
            ResultWithCode<ActivationManagementResponse> previousResult)
        {
            // Nothing to do unless the server reported a personal revocation and a ULF file is
            // actually on disk; either missing means the previous result passes through unchanged.
            if (!response.HasPersonalRevokeResult ||
                !m_FileSystem.FileExists(UnityPaths.UlfLicensePath))
            {
                return previousResult;
            }

            var ulfXmlResult = await UlfLicensingUtilities.ReadUlfLicenseXml(UnityPaths.UlfLicensePath, m_CertificateStore);

            // A ULF that cannot be read, or one that is not personal (for example a serial-based
            // license), is left in place and not reported.
            if (!ulfXmlResult.Success || ulfXmlResult.Value is not { IsPersonalUlf: true })
            {
                return previousResult;
            }

            // Read before deletion so the seat entry can still name the masked serial; it is null
            // when the license has no masked serial element.
            var maskedSerialValue = ulfXmlResult.Value.License.SerialMasked?.Value;
            var removalResult = DeleteLicenseFile(UnityPaths.UlfLicensePath);

            // The outcome is reported inside the response rather than as a failure: for example a
            // failed delete adds a seat entry with StatusCode 500 and the delete error as its
            // message, while the overall result still succeeds.
            var seatUpdateResult = removalResult.Success 
                ? new SeatManagementResult
                    {Message = "PERSONAL_ULF_RETURNED", SeatId = maskedSerialValue, StatusCode = 200} 
                : new SeatManagementResult
                    {Message = removalResult.Error, SeatId = maskedSerialValue, StatusCode = k_UlfPersonalLicenseReturnErrorCode};

            response.Results.Add(seatUpdateResult);

            return Result.Ok(response, previousResult.Code);
        }

        /// <summary>
        /// Asks the service for a fresh entitlement license for this machine and either writes it
        /// to disk, deletes the local copy when no activation exists, or reports the failure. Any
        /// exception, including XML parse or save errors from writing, becomes code 5000 with the
        /// exception message.
        /// </summary>
        public async Task<ResultWithCode<string>> UpdateEntitlementLicenseFile(CancellationToken ct = default)
        {
            try
            {
                m_Logger.LogInformation("Attempting to contact genesis update license api");

                var updateLicenceRequest = new UpdateLicenseRequest
                {
                    Context = m_ContextProvider.Dump() as Dictionary<string, string>
                };

                var genesisResult = await m_GenesisClient.UpdateLicenses(updateLicenceRequest, ct);

                if (genesisResult.Success)
                {
                    var fileWrittenResult = WriteEntitlementLicense(genesisResult);

                    // The value is empty on success; the code comes from the write step, which
                    // copies it from the service result.
                    return Result.Ok(string.Empty, fileWrittenResult.Code);
                }

                // Treated as "no activation for this machine": the stale local entitlement license
                // is removed and the failure is still returned with the same code.
                if (genesisResult.Code == 404005)
                {
                    var reason = "No license activation found for this computer.";

                    var deletionResult = DeleteRevokedEntitlementLicense();
                    // Example: a successful delete yields "No license activation found for this
                    // computer. Entitlement license file deleted."; when no file existed the value
                    // is null, so only the first sentence remains.
                    var errorMessage = deletionResult.Success ? deletionResult.Value : deletionResult.Error;
                    if (!string.IsNullOrWhiteSpace(errorMessage))
                        reason += " " + errorMessage;

                    m_Logger.LogDebug(reason);

                    return Result.Fail<string>(genesisResult.Code, reason);
                }

                m_Logger.LogWarning($"Failed to update license file. [Code: {genesisResult.Code}] {genesisResult.Error}");

                return Result.Fail<string>(genesisResult.Code, genesisResult.Error);
            }
            catch (Exception e)
            {
                m_Logger.LogError(
                    e,
                    "Exception caught while trying to update license: {LicensingClientPaths.UnityEntitlementLicenseFilePath}",
                    LicensingClientPaths.UnityEntitlementLicenseFilePath);

                return Result.Fail<string>(5000, e.Message);
            }
        }

        /// <summary>
        /// Static so that writes and deletes of the entitlement file are serialized across every
        /// instance in the process, not just within one service object.
        /// </summary>
        private static object s_EntitlementFileLock = new object();

        /// <summary>
        /// Both non-failure outcomes return code 404005 so the caller's not-found code is
        /// preserved; a failed delete returns 1500.
        /// </summary>
        ResultWithCode<string> DeleteRevokedEntitlementLicense()
        {
            lock (s_EntitlementFileLock)
            {
                // Checked inside the lock so a concurrent write cannot slip between the existence
                // check and the delete.
                if (!m_FileSystem.FileExists(LicensingClientPaths.UnityEntitlementLicenseFilePath))
                {
                    m_Logger.LogDebug("Entitlement license doesn't exist, ignore and continue");
                    return Result.Ok<string>(null, 404005);
                }

                //Delete the file
                m_Logger.LogInformation("Trying to delete entitlement license file...");
                
                // Retries only IOException and UnauthorizedAccessException, three times with
                // exponentially growing delays starting at 20 ms; ExecuteAndCapture returns the
                // outcome instead of throwing, so the code below inspects it.
                var result = Policy
                    .Handle<Exception>(ex => ex is IOException or UnauthorizedAccessException)
                    .WaitAndRetry(Backoff.ExponentialBackoff(TimeSpan.FromMilliseconds(20), 3), (exception, sleep, retry, _) =>
                    {
                        m_Logger.LogError("An error occured while trying to delete {LicensingClientPaths.UnityEntitlementLicenseFileName} ({exception.Message}). Attempt #{Retry}, will try again in {SleepMs}ms",
                            "UnityEntitlementLicense.xml",
                            exception.Message,
                            retry,
                            (int)sleep.TotalMilliseconds);
                    })
                    .ExecuteAndCapture(() => m_FileSystem.DeleteFile(LicensingClientPaths.UnityEntitlementLicenseFilePath));

                // Any failed outcome, retried or not, is reported as 1500 with a fixed message;
                // the captured exception itself is only visible in the retry logs.
                if (result.Outcome != OutcomeType.Successful)
                {
                    return Result.Fail<string>(1500, "Unable to delete the entitlement license file.");
                }
                    
                m_Logger.LogInformation("Entitlement license file deleted. UnityEntitlementLicense.xml");

                return Result.Ok<string>("Entitlement license file deleted.", 404005);
            }
        }
        
        /// <summary>
        /// Parses the response stream as XML before taking the lock, so a malformed response throws
        /// without blocking other file operations; the exception reaches the caller's catch block.
        /// </summary>
        ResultWithCode WriteEntitlementLicense(ResultWithCode<Stream> genesisResult)
        {
            m_Logger.LogInformation("Trying to write updated entitlement license file...");

            var xmlDocument = new XmlDocument();
            xmlDocument.Load(genesisResult.Value);
            
            lock (s_EntitlementFileLock)
            {
                // Creates missing parent directories first; saving to a path whose directory does
                // not exist would throw.
                m_FileSystem.EnsureDirectoryPathToFile(LicensingClientPaths.UnityEntitlementLicenseFilePath);
                xmlDocument.Save(LicensingClientPaths.UnityEntitlementLicenseFilePath);
            }
            
            m_Logger.LogInformation("Successfully updated license file");
            // Carries the service result's code over so UpdateEntitlementLicenseFile can return
            // it.
            return Result.From(genesisResult);
        }

        /// <summary>
        /// Plain pass-through to the client; no context is added here, unlike UpdateActivations.
        /// </summary>
        public Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request, CancellationToken ct = default)
        {
            return m_GenesisClient.GetSeats(request, ct);
        }

        /// <summary>
        /// Builds the ULF license request document and returns it in a memory stream that the
        /// caller owns and must dispose; in the ULF flows the transaction disposes it. Exceptions
        /// are logged and returned as a failure without a code.
        /// </summary>
        public Result<Stream> GenerateAlf(string unityVersion = "2017.2.0")
        {
            try
            {
                // Null or empty falls back to the same default as the parameter, so an explicit
                // null behaves like omitting the argument.
                if (string.IsNullOrEmpty(unityVersion))
                {
                    m_Logger.LogInformation("Generate alf with default UnityVersion: {UnityVersionFallback}",
                        "2017.2.0");
                    
                    unityVersion = "2017.2.0";
                }
                
                var xml = UlfLicensingUtilities
                    .GenerateUlfLicenseRequest(m_ContextProvider, unityVersion, m_RuntimeInfo)
                    .ToXmlDocument();

                var stream = new MemoryStream();
                xml.Save(stream);
                // Rewound because Save leaves the position at the end; SendLicenseData copies from
                // the current position, so an unrewound stream would send nothing.
                stream.Seek(0, SeekOrigin.Begin);

                return Result.Ok<Stream>(stream);
            }
            catch (Exception ex)
            {
                string message = "An error occured while generating the ULF request: " + ex.Message;

                m_Logger.LogError(ex, message);

                return Result.Fail<Stream>(message);
            }
        }

        /// <summary>
        /// A null serial activates a personal license; a non-null serial activates a Pro license
        /// with that serial.
        /// </summary>
        public async Task<ResultWithCode<string>> ActivateUlfLicense(
            string serial = null,
            string unityVersion = "2017.2.0",
            CancellationToken ct = default)
        {
            // Disposal at the end of the method releases whichever request and response streams
            // the transaction holds at that point.
            await using var transaction = new UlfTransaction(m_Logger, LicenseCommand.ActivateUlfLicense, serial);

            // The steps share the transaction: the request stream is generated, SendLicenseData
            // sets an RxId and swaps in a fresh copy of the request, StartUlfActivation replaces
            // the RxId with the activation transaction's Rx, GetUlfLicense uses it to fetch the
            // response stream, and WriteLicenseFile validates and saves it.
            var result = await SetActivationRequestStream(transaction, unityVersion)
                .OnSuccess(SendLicenseData, ct)
                .OnSuccess(StartUlfActivation, ct)
                .OnSuccess(GetUlfLicense, ct)
                .OnSuccess(WriteLicenseFile, ct);

            return GetTransactionResult(result);
        }

        /// <summary>
        /// Renews the existing ULF from disk; unlike activation there is no StartUlfActivation
        /// step, so GetUlfLicense uses the RxId returned by SendLicenseData.
        /// </summary>
        public async Task<ResultWithCode<string>> UpdateUlfLicense(CancellationToken ct = default)
        {
            await using var transaction = new UlfTransaction(m_Logger, LicenseCommand.UpdateUlfLicense);

            var transactionResult = await SetUlfRequestFromFile(transaction)
                .OnSuccess(SendLicenseData, ct)
                .OnSuccess(GetUlfLicense, ct)
                .OnSuccess(WriteLicenseFile, ct)
                .OnFailure(async result =>
                {
                    // For this code the deletion result replaces the original failure, so a
                    // successful delete turns the operation into a success reported as "updated".
                    if (result.Code == k_SerialActivationErrorCode)
                    {
                        transaction.Info($"ULF license activation is invalid. Removing ULF license. [Error code: {result.Code:G}]");
                        return await DeleteLicenseFile(transaction);
                    }

                    if (result.Code == k_PeRevokedErrorCode)
                    {
                        transaction.Info($"ULF license revoked. Removing ULF license. [Error code: {result.Code:G}]");
                        // Don't need to care about the transaction result as we're returning the problem that resulted
                        // in removing the license file as the overall result of the operation. This means that the
                        // standard error handling will happen. 
                        await DeleteLicenseFile(transaction);
                    }

                    return result;
                });

            return GetTransactionResult(transactionResult);
        }

        /// <summary>
        /// Sends the current ULF to the service and, once the license response arrives, deletes the
        /// local file; the response itself is never written to disk.
        /// </summary>
        public async Task<ResultWithCode<string>> ReturnUlfLicense(CancellationToken ct = default)
        {
            await using var transaction = new UlfTransaction(m_Logger, LicenseCommand.ReturnUlfLicense);

            var result = await SetUlfRequestFromFile(transaction)
                .OnSuccess(SendLicenseData, ct)
                .OnSuccess(GetUlfLicense, ct)
                .OnSuccess(DeleteLicenseFile);

            return GetTransactionResult(result);
        }

        /// <summary>
        /// Runs the first half of activation only, up to starting the license transaction, so the
        /// serial is checked by the service without fetching or writing a license file.
        /// </summary>
        public async Task<ResultWithCode> ValidateSerialNumber(
            string serial,
            string unityVersion = "2017.2.0",
            CancellationToken ct = default)
        {
            await using var transaction = new UlfTransaction(m_Logger, LicenseCommand.ActivateUlfLicense, serial);

            var result = await SetActivationRequestStream(transaction, unityVersion)
                .OnSuccess(SendLicenseData, ct)
                .OnSuccess(StartUlfActivation, ct);

            // Success is always reported as 200 regardless of the codes returned by the steps.
            return result.Success
                ? ResultWithCode.Ok(200)
                : ResultWithCode.Fail(result.Code, result.Error);
        }

        /// <summary>
        /// Fails with 502 when the previous steps produced no RxId, because the license fetch needs
        /// both the transaction id and the RxId.
        /// </summary>
        private async Task<ResultWithCode<UlfTransaction>> GetUlfLicense(UlfTransaction transaction, CancellationToken ct = default)
        {
            transaction.Debug($"Getting ULF license request for {transaction.Command:G} operation");

            var ulfRequest = transaction.LicenseRequestStream;
            var command = transaction.Command;

            if (string.IsNullOrEmpty(transaction.RxId))
            {
                return Result.Fail<UlfTransaction>(502, $"rxId not found in UlfTransaction ({transaction.Command:G})", transaction);
            }

            // Uses the second copy of the request stream prepared by SendLicenseData, since the
            // first copy was consumed by the earlier request.
            var getResult = await m_GenesisClient.GetUlfLicense(ulfRequest, command, transaction.TxId, transaction.RxId, ct);
            
            if (!getResult.Success)
            {
                return Result.Fail<UlfTransaction>(getResult.Code, getResult.Error, transaction);
            }

            transaction.LicenseResponseStream = getResult.Value;

            return Result.Ok(transaction);
        }

        /// <summary>
        /// Sends the request and stores the returned Rx; it prepares a second copy of the request
        /// first because the client reads the stream to its end and GetUlfLicense must send the
        /// same document again.
        /// </summary>
        private async Task<ResultWithCode<UlfTransaction>> SendLicenseData(UlfTransaction transaction, CancellationToken ct = default)
        {
            transaction.Debug($"Sending ULF license request for {transaction.Command:G} operation");
            
            var ulfStreamForSecondRequest = new MemoryStream();
            await transaction.LicenseRequestStream.CopyToAsync(ulfStreamForSecondRequest, ct);
            // Both streams end at EOF after the copy; rewound so each request sends the whole document.
            transaction.LicenseRequestStream.Position = 0;
            ulfStreamForSecondRequest.Position = 0;

            var response = await m_GenesisClient.SendLicenseData(transaction.LicenseRequestStream, transaction.Command, transaction.TxId, ct);

            if (!response.Success)
            {
                return Result.Fail<UlfTransaction>(response.Code, response.Error, transaction);
            }

            // May become null if the service returns no body; GetUlfLicense then fails with 502
            // unless StartUlfActivation sets a new RxId.
            transaction.RxId = response.Value?.Rx;

            transaction.LicenseRequestStream = ulfStreamForSecondRequest;

            // Returns the service's status code rather than a default, unlike the other steps.
            return Result.Ok(transaction, response.Code);
        }

        private async Task<ResultWithCode<UlfTransaction>> StartUlfActivation(UlfTransaction transaction, CancellationToken ct = default)
        {
            // Only a null serial selects Personal; the constructor trims serials, so an empty or
            // whitespace serial becomes an empty string and takes the Pro path.
            bool isPersonal = transaction.SerialNumber == null;
            transaction.Debug($"Sending ULF activation transaction request for {(isPersonal ? "Personal" : "Pro")} license");
        
            var transactionRequestBody = isPersonal ? UlfLicenseTransactionRequest.ForPersonalLicense() : UlfLicenseTransactionRequest.ForProLicense(transaction.SerialNumber);

            var beginLicenseTxResult = await m_GenesisClient.BeginUlfLicenseTransaction(transactionRequestBody, transaction.TxId, ct);

            if (!beginLicenseTxResult.Success)
            {
                return Result.Fail<UlfTransaction>(beginLicenseTxResult.Code, beginLicenseTxResult.Error, transaction);
            }

            transaction.RxId = beginLicenseTxResult.Value?.Transaction?.Rx;

            return Result.Ok(transaction);
        }

        /// <summary>
        /// Synchronous, but wrapped in a completed Task so it can start the same OnSuccess chain as
        /// SetUlfRequestFromFile; a generation failure becomes code 1500.
        /// </summary>
        private Task<ResultWithCode<UlfTransaction>> SetActivationRequestStream(UlfTransaction transaction, string unityVersion)
        {
            transaction.Debug($"Generating ULF for {transaction.Command:G} request");

            var generationResult = GenerateAlf(unityVersion);
            if (!generationResult.Success)
            { 
                transaction.Error(generationResult.Error);
                return Task.FromResult(Result.Fail<UlfTransaction>(1500, generationResult.Error, transaction));
            }

            transaction.LicenseRequestStream = generationResult.Value;
            return Task.FromResult(Result.Ok(transaction));
        }

        /// <summary>
        /// Turns the existing ULF file into the request body: a missing file gives 1404, an
        /// unreadable or invalid license gives 1400, otherwise the license is refreshed with
        /// current system info and serialized into a rewound memory stream.
        /// </summary>
        private async Task<ResultWithCode<UlfTransaction>> SetUlfRequestFromFile(UlfTransaction transaction)
        {
            string licenseFileName = transaction.LicenseFilePath;
            if (!File.Exists(licenseFileName))
            {
                return Result.Fail<UlfTransaction>(1404, $"Ulf license file not found ({licenseFileName})", transaction);
            }

            transaction.Debug($"Using license file ({licenseFileName}) for ULF {transaction.Command:G} request");

            // A license already parsed into the transaction is reused instead of reading and
            // verifying the file again.
            var licenseXmlResult = transaction.UlfLicenseXml == null ? await UlfLicensingUtilities.ReadUlfLicenseXml(licenseFileName, m_CertificateStore) : Result.Ok(transaction.UlfLicenseXml);
            if (!licenseXmlResult.Success)
            {
                transaction.Error(licenseXmlResult.Error);
                return Result.Fail<UlfTransaction>(1400, licenseXmlResult.Error, transaction);
            }
            transaction.UlfLicenseXml = licenseXmlResult.Value;

            UlfLicenseXml xmlLicense = licenseXmlResult.Value;
            var ulfLicense = new UlfLicense(xmlLicense);
            var validateResult = UlfLicensingUtilities.ValidateLicenseData(ulfLicense, m_CertificateStore, m_ContextProvider, m_ContextValidator, m_RuntimeInfo);

            if (!validateResult.Success)
            { 
                return Result.Fail<UlfTransaction>(1400, validateResult.Error, transaction);
            }

            // A missing EnvironmentUser context value is sent as an empty user name rather than
            // failing the request.
            if ( !m_ContextProvider.TryGetValue("EnvironmentUser", out string userName) )
            {
                userName = string.Empty;
            }

            // Keeps the license's own client-provided version when present and falls back to the
            // same default version used elsewhere.
            xmlLicense.SetSystemInfo(m_ContextProvider, userName, xmlLicense.License.ClientProvidedVersion?.Value ?? "2017.2.0");

            // Re-signing the license is not required since we modified the parts we can change (endpoint.name and endpoint.users)
            // while these elements don't have their content signed.
            var requestStream = new MemoryStream();
            await xmlLicense.Save(requestStream);
            // Rewound so SendLicenseData copies and sends the whole document.
            requestStream.Position = 0;
            transaction.LicenseRequestStream = requestStream;
            
            return Result.Ok(transaction);
        }

        /// <summary>
        /// Adapter used as a chain step; a failed delete becomes 1500 with a message saying the
        /// license was returned, which matches its use after a return.
        /// </summary>
        private Task<ResultWithCode<UlfTransaction>> DeleteLicenseFile(UlfTransaction transaction)
        {
            var licensePath = transaction.LicenseFilePath;

            transaction.Debug($"Deleting license file {licensePath}");

            var result = DeleteLicenseFile(licensePath);
            if (!result.Success)
            {
                transaction.Error($"An error occured while deleting license {licensePath}: {result.Error}");
                return Task.FromResult(Result.Fail<UlfTransaction>(1500, $"License was returned but could not be deleted ({result.Error})", transaction));
            }

            return Task.FromResult(Result.Ok(transaction));
        }

        /// <summary>
        /// Never throws: any exception from the file system is logged and turned into a failed
        /// Result carrying only the message.
        /// </summary>
        private Result DeleteLicenseFile(string licensePath)
        {
            try
            {
                m_FileSystem.DeleteFile(licensePath);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "An error occured while deleting license {LicensePath}: {ExceptionMessage}",
                    licensePath, ex.Message);

                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Parses the service response as a ULF, stamps it, validates it against this machine,
        /// makes sure the target file and folder exist with permissions, then saves it with
        /// retries. Any exception along the way becomes code 1500; parse or validation failures
        /// become 1400.
        /// </summary>
        private async Task<ResultWithCode<UlfTransaction>> WriteLicenseFile(UlfTransaction transaction, CancellationToken ct = default)
        {
            var licenseFileName = UnityPaths.UlfLicensePath;
            transaction.Debug($"Saving ULF license file from {transaction.Command:G} response");

            try
            {
                var licenseResponseStream = transaction.LicenseResponseStream;

                var xmlLicenseResult = UlfLicensingUtilities.ReadUlfLicenseXml(licenseResponseStream, m_CertificateStore);

                if (!xmlLicenseResult.Success)
                {
                    transaction.Error($"An error occured while validating ULF license from {transaction.Command:G}");
                    return Result.Fail<UlfTransaction>(1400, "An error occurred while reading response from the server: " + xmlLicenseResult.Error, transaction);
                }

                var licenseXml = xmlLicenseResult.Value;
                var license = new UlfLicense(licenseXml);

                transaction.Debug($"Inserting timestamps in ULF license file");

                // Runs before validation and before saving, so the saved file contains the
                // inserted timestamps.
                UlfLicensingUtilities.InsertTimestamps(licenseXml, m_CertificateStore, m_ContextProvider, m_RuntimeInfo);

                // Validate the received license

                var validationResult = UlfLicensingUtilities.ValidateLicenseData(license, m_CertificateStore, m_ContextProvider, m_ContextValidator, m_RuntimeInfo);
                
                if (!validationResult.Success)
                {
                    return Result.Fail<UlfTransaction>(1400, validationResult.Error, transaction);
                }
                // Runs under the constructor's policy, so an exception here is retried up to three
                // attempts before reaching the catch block below.
                m_EnsureUnityDirectoryPolicy.Execute(() =>
                {
                    var command = PermissionCommand
                        .Make(m_RuntimeInfo)
                        .AllRightsEveryoneNonRecursive();

                    // We don't need to pester the user if the file already exists
                    // and its writable.
                    command.OnlyAskElevatedPrivilegeIfCannotWrite = true;

                    var result = m_PermissionService.EnsureFileAndFolderExistWithPermission(UnityPaths.UlfLicensePath, command);
                    // Only a cancelled elevation prompt is turned into an exception; any other
                    // failed result lets the save proceed, where a lack of access would surface as
                    // a save error.
                    if(!result.Success && result.Error == "User cancelled elevated permission request")
                    {
                        throw new IOException(result.Error);
                    }
                });

                // The save callback recreates the file on each attempt, so a retry after a partial
                // write starts from an empty file.
                await UlfLicensingUtilities.UlfSaveFileWithRetryPolicy(async e =>
                    {
                        await using var licenseStream = File.Create(licenseFileName);
                        await licenseXml.Save(licenseStream);
                    },
                    m_Logger,
                    ct);
            }
            catch (Exception ex)
            {
                transaction.Error($"An unexpected error occured while saving ULF license from {transaction.Command:G} response: {ex.Message}", ex);
                return Result.Fail<UlfTransaction>(1500, "Cannot save ULF license file: Unexpected error. " + ex.Message, transaction);
            }

            return Result.Ok(transaction);
        }

        // Helpers

        internal class UlfTransaction : IAsyncDisposable
        {
            private readonly ILogger m_Logger;

            /// <summary>
            /// Each transaction gets a fresh TxId (a GUID without dashes) that the service calls
            /// use and every log line is prefixed with, so one flow can be followed through the
            /// logs.
            /// </summary>
            public UlfTransaction(ILogger logger, LicenseCommand command, string serialNumber = null)
            {
                m_Logger = logger;
                Command = command;
                // Trimmed here, so surrounding whitespace in the entered serial never reaches the
                // service.
                SerialNumber = serialNumber?.Trim();
                // Always the standard ULF path; both reading and deleting in the flows use this
                // value.
                LicenseFilePath = UnityPaths.UlfLicensePath;
                TxId = Guid.NewGuid().ToString("N");
                
                Info($"Starting Ulf transaction for {command:G} operation");
            }

            public string TxId { get; }
            public string RxId { get; set; }

            public LicenseCommand Command { get; }
            public string SerialNumber { get; }

            public string LicenseFilePath { get; }

            public UlfLicenseXml UlfLicenseXml { get; set; }

            public Stream LicenseRequestStream { get; set; }
            public Stream LicenseResponseStream { get; set; }

            public void Debug(string message)
            {
                // Checked first so the message string is only logged when debug output is enabled.
                if(m_Logger.IsEnabled(LogLevel.Debug))
                    m_Logger.LogDebug("[{TxId}] {Message}", TxId, message);
            }

            public void Info(string message)
            {
                m_Logger.LogInformation("[{TxId}] {Message}", TxId, message);
            }

            public void Error(string message, Exception exception = null)
            {
                m_Logger.LogError(exception, "[{TxId}] {Message}", TxId, message);
            }

            /// <summary>
            /// Disposes only the streams currently held; streams replaced earlier in a flow are not
            /// tracked here.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                if(LicenseRequestStream != null)
                    await LicenseRequestStream.DisposeAsync();

                if(LicenseResponseStream != null)
                    await LicenseResponseStream.DisposeAsync();
            }
        }

        /// <summary>
        /// Converts the chain's result into the public string result: failures keep their code and
        /// error and are logged with the TxId, successes become a message such as "ULF license
        /// returned successfully".
        /// </summary>
        private ResultWithCode<string> GetTransactionResult(ResultWithCode<UlfTransaction> result)
        {
            if (!result.Success)
            {
                // result.Value may be null on failure, so TxId and Command are logged with
                // null-conditional access and can appear empty.
                m_Logger.LogError("[{TxId}] An error occured while performing the ULF {Command:G} operation: {Error}",
                   result.Value?.TxId,
                   result.Value?.Command,
                   result.Error);

                return Result.Fail<string>(result.Code, result.Error);
            }

            // Each command used by the public flows maps to a verb; any other command throws
            // ArgumentOutOfRangeException instead of producing a message.
            var actionName = result.Value.Command switch
            {
                LicenseCommand.UpdateUlfLicense => "updated",
                LicenseCommand.ReturnUlfLicense => "returned",
                LicenseCommand.ActivateUlfLicense => "activated",
                _ => throw new ArgumentOutOfRangeException(nameof(result))
            };

            var message = $"ULF license {actionName} successfully";

            result.Value.Info(message);
            return Result.Ok(message);
        }
    }
}
