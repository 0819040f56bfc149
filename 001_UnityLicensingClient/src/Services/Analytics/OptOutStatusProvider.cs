/*
 * Reads a user's IRS opt-out flag through the Genesis client in two steps. It fetches user info
 * first, then requests the opt-out status by that info's ForeignKey. A failure of either call, or
 * an exception thrown inside them, comes back as a failed Result rather than propagating.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Genesis;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Analytics
{
    /// <summary>
    /// Default implementation of <see cref="IOptOutStatusProvider" /> using the Genesis service
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Covered by integration tests")]
    public class OptOutStatusProvider : IOptOutStatusProvider
    {
        readonly ILogger<OptOutStatusProvider> m_Logger;
        readonly IGenesisClient m_GenesisClient;

        public OptOutStatusProvider(ILogger<OptOutStatusProvider> logger, IGenesisClient genesisClient)
        {
            m_Logger = logger;
            m_GenesisClient = genesisClient;
        }

        public async Task<Result<bool>> GetOptOutStatus()
        {
            m_Logger.LogInformation("Getting OptOut status...");
            try
            {
                var userInfo = await m_GenesisClient.GetUserInfo();
                if (!userInfo.Success)
                {
                    // A failed user-info call stops here, because the second call needs its
                    // ForeignKey. The message names the step that failed.
                    return Result.Fail(
                        $"An error occured while getting IRSOptOutStatus. [GetUserInfo] Error: {userInfo.Error}",
                        false);
                }

                // The ForeignKey from the user info, not any other identifier, selects whose
                // status is requested.
                Result<UserIRSOptStatus> irsOptOutStatus =
                    await m_GenesisClient.GetIrsOptOutStatus(userInfo.Value.ForeignKey);
                if (!irsOptOutStatus.Success)
                {
                    return Result.Fail(
                        $"An error occured while getting IRSOptOutStatus. [GetIRSOptOutStatus] Error: {irsOptOutStatus.Error}",
                        false);
                }

                m_Logger.LogDebug("Received value of IRSOptOutStatus is '{IrsOptOutStatus}'",
                    irsOptOutStatus.Value.OptOutStatus);
                // Only the OptOutStatus flag is returned, and the rest of the status object is
                // dropped.
                return Result.Ok(irsOptOutStatus.Value.OptOutStatus);
            }
            catch (Exception e)
            {
                // The exception is logged as a warning with only its message and then turned into
                // a failed result, so callers get a result instead of the exception.
                m_Logger.LogWarning("An unhandled exception occured while getting IRSOptOutStatus. Exception: {Message}",
                    e.Message);
                return Result.Fail($"Exception: {e.Message}", false);
            }
        }
    }
}
