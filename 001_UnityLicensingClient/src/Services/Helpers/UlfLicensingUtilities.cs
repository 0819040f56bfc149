using System.IO;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.License.Xml;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.SystemInfo;

namespace Unity.Licensing.Client.Services.Helpers;

/// <summary>
/// Class containing functionality shared by ULF client-side cache when opening and verifying an ULF.
/// </summary>
public static class UlfLicensingUtilities
{
    static readonly IEnumerable<TimeSpan> k_Delays = Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromMilliseconds(100), k_SaveUlfRetryCount);
    const int k_SaveUlfRetryCount = 3;

    static bool IsTransientIoException(IOException ex)
    {
        return new[]
        {
            "because it is being used by another process",
            "The network path was not found"
        }.Any(message => ex.Message.Contains(message));
    }

    /// <summary>
    /// Wrapper function handling retry policy for saving a ULF license.
    /// There's potential issues when saving a ULF license when the player data folder is on a network drive etc.
    /// Use this function to wrap the save function call to handle retries any transient IOExceptions.
    /// </summary>
    /// <param name="saveAction">The wrapped function for saving the ULF. Example usage: `() => saveUlfFileAsync("path_to_ulf"`.</param>
    /// <param name="logger"></param>
    /// <param name="ct"></param>
    public static async Task UlfSaveFileWithRetryPolicy(Func<CancellationToken, Task> saveAction, ILogger logger, CancellationToken ct = default)
    {
        await Policy.Handle<IOException>(IsTransientIoException).WaitAndRetryAsync(k_Delays, (exception, span, retryCount, context) =>
        {
            logger.LogError(exception, "An error occurred while saving the ULF license (attempt {RetryCount}/{TotalRetryCount} will try again in {TotalMilliseconds}ms): {ExceptionMessage}", retryCount, k_SaveUlfRetryCount, (int)span.TotalMilliseconds, exception.Message);
        }).ExecuteAsync(saveAction, ct);
    }

    /// <summary>
    /// Generates an ULF license request containing machine bindings using the supplied context provider, this license can be used to request activation.<br />
    /// </summary>
    /// <remarks>
    /// This method is primarily used from the entitlement resolver nuget when requesting activation of a license.<br />
    /// </remarks>
    /// <param name="context">The context provider that will perform the license activation request..</param>
    /// <param name="unityVersion">The Unity version being used.</param>
    /// <param name="runtimeInfo"></param>
    /// <returns>An UlfLicenseXml containing the license request for activation.</returns>
    public static UlfLicenseXml GenerateUlfLicenseRequest(IContextProvider context, string unityVersion, IRuntimeInfo runtimeInfo)
    {
        if (!context.TryGetValue("EnvironmentUser", out var envUser))
            envUser = string.Empty;
        runtimeInfo ??= PlatformHelper.RuntimeInfo;
        var licenseXml = new UlfLicenseXml
        {
            License = new License
            {
                Id = "Terms",
                MachineID = new StringValue { Value = context.GetMachineId(runtimeInfo) },
                UnityVersion = new StringValue { Value = unityVersion }
            },
        };
        licenseXml.SetSystemInfo(context, envUser, unityVersion);
        licenseXml.AddMachineBindings(context, runtimeInfo);

        return licenseXml;
    }

    static void AddMachineBindings(this UlfLicenseXml licenseXml, IContextProvider ctx, IRuntimeInfo runtimeInfo)
    {
        var bindings = licenseXml.License.MachineBindings;

        if (ctx.TryGetValue("Legacy.MachineBinding1", out var value1) && !String.IsNullOrEmpty(value1))
            bindings.Add(new Binding { Key = 1, Value = value1 });

        if (ctx.TryGetValue("Legacy.MachineBinding2", out var value2) && !String.IsNullOrEmpty(value2))
            bindings.Add(new Binding { Key = 2, Value = value2 });

        if (runtimeInfo.IsWindows && ctx.TryGetValue("Legacy.MachineBinding4", out var value4) && !String.IsNullOrEmpty(value4))
            bindings.Add(new Binding { Key = 4, Value = value4 });

        if (ctx.TryGetValue("Legacy.MachineBinding5", out var value5) && !String.IsNullOrEmpty(value5))
        {
            // On Windows, or on OSX when the "primary" binding is empty, we want to add the "backup" Binding5
            if (runtimeInfo.IsWindows || ( runtimeInfo.IsOSX && string.IsNullOrEmpty(value1)))
                bindings.Add(new Binding { Key = 5, Value = value5 });
        }
    }

    /// <summary>
    /// Insert the necessary timestamp information to the ULF license XML used in validation against Genesis in the license activation request flow.
    /// </summary>
    /// <remarks>
    /// Should always be set after <see cref="GenerateUlfLicenseRequest"/>.<br />
    /// This method is primarily used from the entitlement resolver nuget when requesting activation of a license.<br />
    /// </remarks>
    /// <param name="license">The license xml to update with the necessary timestamps.</param>
    /// <param name="certStore">The public cert store that has the certificate being used for validation.</param>
    /// <param name="context">The context being used when requesting machines bindings.</param>
    /// <param name="runtimeInfo"></param>
    public static void InsertTimestamps(this UlfLicenseXml license, ILicensePublicKeyCertificateStore certStore, IContextProvider context, IRuntimeInfo runtimeInfo)
    {
        var cert = Convert.ToBase64String(certStore.UnityPublicCertificate.RawData).Substring(0, 16);

        var timestamp = (int)new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();

        var id = context.GetMachineId(runtimeInfo);
        var encryptedTimestamp = LicenseEncryption.Encrypt(timestamp.ToString(), cert, id);
        license.TimeStamp = new StringValue { Value = encryptedTimestamp };

        //If machine is running windows 10 or greater, encrypt the timestamp with MachineID2:
        if (runtimeInfo.IsWindows10OrGreater)
        {
            var id2 = context.GetMachineId2();
            encryptedTimestamp = LicenseEncryption.Encrypt(timestamp.ToString(), cert, id2);
        }
    }

    /// <summary>
    /// Validates the the license data is correct in the given context, using the supplied certificate store and validator.
    /// Result is a Success result if otherwise none, a Fail result otherwise.
    /// </summary>
    /// <param name="license">The license to validate.</param>
    /// <param name="certStore">The public cert store that should have the certificate required to sign for the license.</param>
    /// <param name="context">The context to validate the license against.</param>
    /// <param name="contextValidator">The context validator to use for validation of the license usage.</param>
    /// <param name="runtimeInfo"></param>
    /// <returns>A result indicating success or failure, and upon failure an error.</returns>
    public static Result ValidateLicenseData(this UlfLicense license, ILicensePublicKeyCertificateStore certStore, IContextProvider context, IContextValidator contextValidator, IRuntimeInfo runtimeInfo)
    {
        var licenseEntitlementGroup = new UlfLicenseEntitlementGroup(license);
        if (licenseEntitlementGroup.ValidTo != null && !license.NoHardwareCheck)
        {
            var cert = Convert.ToBase64String(certStore.UnityPublicCertificate.RawData).Substring(0, 16);
            var validated = ValidateTimeStamps(runtimeInfo,context, license.TimeStamp, cert);
            if (!validated.Success)
            {
                return validated;
            }
        }

        if (contextValidator.IsValidInContext(licenseEntitlementGroup))
            return Result.Ok();

        return Result.Fail("Machine bindings don't match");
    }

    static Result ValidateTimeStamps(IRuntimeInfo runtimeInfo, IContextProvider context, string encryptedTimestamp, string key)
    {
        var id = context.GetMachineId(runtimeInfo);
        var legacyVerified = VerifyTimeStamp(encryptedTimestamp, key, id);

        if (!legacyVerified)
        {
            return Result.Fail("TimeStamp validation failed");
        }

        return Result.Ok();
    }

    static bool VerifyTimeStamp(string? encryptedTimestamp, string key, string machineId)
    {
        if (encryptedTimestamp == null)
        {
            return true;
        }

        var decryptedTimeStamp = LicenseEncryption.Decrypt(encryptedTimestamp, key, machineId);

        if (!string.IsNullOrEmpty(decryptedTimeStamp))
        {
            if (Int32.TryParse(decryptedTimeStamp, out var timestamp))
            {
                var currentTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                return timestamp > 0 && currentTimeStamp > timestamp - TimeSpan.FromDays(1).TotalSeconds;
            }
            else
                return false;
        }
        else
            return false;
    }

    /// <summary>
    /// Reads a ULF from the supplied stream and deserialize it as a UlfLicenseXml, returning a Success result with the parsed license.
    /// If the parsing failed for any reason, a Fail result with an empty license is returned.
    /// </summary>
    /// <param name="ulfStream">The stream containing the license XML to be read.</param>
    /// <param name="certificateStore"></param>
    /// <returns>A result indicating the success or failure, with the UlfLicenseXml license as the value on success or an empty license on failure.</returns>
    public static Result<UlfLicenseXml> ReadUlfLicenseXml(Stream ulfStream, ILicensePublicKeyCertificateStore certificateStore)
    {
        try
        {
            var signatureValidator = new UlfLicenseXmlSchemaValidator(certificateStore?.UlfLicensePublicCertificate);
            var license = new UlfXmlReader(signatureValidator).Read(ulfStream, true, false);
            return Result.Ok(license);
        }
        catch (Exception ex)
        {
            return Result.Fail("Cannot load ULF license: " + ex.Message, (UlfLicenseXml)null);
        }
    }

    /// <summary>
    /// Attempts to read the supplied ULF path as a UlfLicenseXml, returning a Success result with the parsed license.
    /// If the parsing failed for any reason, a Fail result with an empty license is returned.
    /// </summary>
    /// <param name="ulfPath">The path to the ULF file.</param>
    /// <param name="certificateStore"></param>
    /// <returns>A result indicating the success or failure, with the UlfLicenseXml license as the value on success or an empty license on failure.</returns>
    public static async Task<Result<UlfLicenseXml>> ReadUlfLicenseXml(string ulfPath, ILicensePublicKeyCertificateStore certificateStore)
    {
        try
        {
            await using var stream = File.OpenRead(ulfPath);
            return ReadUlfLicenseXml(stream, certificateStore);
        }
        catch (Exception ex)
        {
            return Result.Fail("Unable to open license file (" + ulfPath + "): " + ex.Message, (UlfLicenseXml)null);
        }
    }

    /// <summary>
    /// Reads a ULF license from the supplied stream, returning a Success result with the parsed license.
    /// If the parsing failed for any reason, a Fail result with an null license is returned.
    /// </summary>
    /// <param name="ulfStream">The stream containing the license XML to be read.</param>
    /// <param name="certificateStore"></param>
    /// <returns>A result indicating the success or failure, with the UlfLicense license as the value on success or an null license on failure.</returns>
    public static Result<UlfLicense> ReadUlfLicense(Stream ulfStream, ILicensePublicKeyCertificateStore certificateStore)
    {
        var licenseValue = ReadUlfLicenseXml(ulfStream, certificateStore);
        if(!licenseValue.Success)
            return Result.Fail(licenseValue.Error, (UlfLicense)null);

        return Result.Ok(new UlfLicense(licenseValue.Value));
    }

    /// <summary>
    /// Attempts to read the supplied ULF path as a UlfLicense, returning a Success result with the parsed license.
    /// If the parsing failed for any reason, a Fail result with an null license is returned.
    /// </summary>
    /// <param name="ulfPath">The path the the ULF file.</param>
    /// <param name="certificateStore"></param>
    /// <returns>A result indicating the success or failure, with the UlfLicense license as the value on success or an null license on failure.</returns>
    public static async Task<Result<UlfLicense>> ReadUlfLicense(string ulfPath, ILicensePublicKeyCertificateStore certificateStore)
    {
        try
        {
            await using var stream = File.OpenRead(ulfPath);
            return ReadUlfLicense(stream, certificateStore);
        }
        catch (Exception ex)
        {
            return Result.Fail("Unable to open license file (" + ulfPath + "): " + ex.Message, (UlfLicense)null);
        }
    }
}
