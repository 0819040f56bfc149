/*
 * Declares the web-service calls for seats, activations and license files. Every async call takes
 * a cancellation token and returns a result with a code. GenerateAlf is the only synchronous
 * member, and it returns a stream.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Licensing
{
    /// <summary>
    /// Seat management, entitlement license file and ULF license operations against the licensing
    /// web services.
    /// </summary>
    public interface IGenesisLicensingService
    {
        Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request, CancellationToken ct = default);

        Task<ResultWithCode<string>> UpdateEntitlementLicenseFile(CancellationToken ct = default);

        Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request, CancellationToken ct = default);

        Result<Stream> GenerateAlf(string unityVersion = "2017.2.0");

        /// <summary>
        /// serial defaults to null, and unityVersion defaults to the same string as in GenerateAlf
        /// and ValidateSerialNumber.
        /// </summary>
        Task<ResultWithCode<string>> ActivateUlfLicense(string serial = null, string unityVersion = "2017.2.0", CancellationToken cancellationToken = default);

        Task<ResultWithCode<string>> UpdateUlfLicense(CancellationToken ct = default);

        Task<ResultWithCode<string>> ReturnUlfLicense(CancellationToken ct = default);

        Task<ResultWithCode> ValidateSerialNumber(string serial, string unityVersion = "2017.2.0", CancellationToken cancellationToken = default);
    }
}
