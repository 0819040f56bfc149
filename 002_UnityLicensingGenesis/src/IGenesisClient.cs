/*
 * Declares the calls of the licensing web services client: user info and IRS opt-out status, seat
 * listing and seat activation, license updates, and a ULF license transaction. The seat,
 * activation and license calls return ResultWithCode rather than Result. Every method takes an
 * optional cancellation token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Client of the licensing web services; every outcome comes back as a result, never as an
    /// exception.
    /// </summary>
    public interface IGenesisClient
    {
        Task<Result<UserInfo>> GetUserInfo(CancellationToken ct = default);

        Task<Result<UserIRSOptStatus>> GetIrsOptOutStatus(string userId, CancellationToken ct = default);

        Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request, CancellationToken ct = default);

        Task<ResultWithCode<Stream>> UpdateLicenses(UpdateLicenseRequest request, CancellationToken ct = default);

        Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request, CancellationToken ct = default);

        Task<ResultWithCode<LicenseResponse>> SendLicenseData(Stream license, LicenseCommand licenseCommand, string txId, CancellationToken ct = default);

        /// <summary>
        /// The ULF calls carry a transaction id, and GetUlfLicense also carries an rxId, which
        /// matches the Rx field of the LicenseResponse that SendLicenseData returns.
        /// </summary>
        Task<ResultWithCode<UlfLicenseTransactionResponse>> BeginUlfLicenseTransaction(UlfLicenseTransactionRequest request, string txId, CancellationToken ct = default);

        Task<ResultWithCode<Stream>> GetUlfLicense(Stream license, LicenseCommand licenseCommand, string txId, string rxId, CancellationToken ct = default);
    }
}
