/*
 * Keeps the "optOutAnalyticsCache" configuration value in line with the opt-out status reported by
 * IOptOutStatusProvider, polling on a timer. Start wraps SyncOptOutConfig in an AsyncTimer and
 * starts it with a due time of zero. Each sync fetches the status and passes a successful value to
 * UpdateOptOutConfig, which writes only on change. A failed fetch is just logged. Every sync hands
 * m_UpdatePeriod back to the timer, and Dispose stops the timer.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Analytics;

public sealed class OptOutConfigPeriodicUpdateService : IOptOutConfigPeriodicUpdateService, IDisposable
{
    private readonly ILogger<OptOutConfigPeriodicUpdateService> m_Logger;
    private readonly IConfiguration m_Configuration;
    private readonly IOptOutStatusProvider m_OptOutStatusProvider;
    private AsyncTimer m_OptOutSyncTimer;
    private TimeSpan m_DueTime = TimeSpan.Zero;
    /// <summary>
    /// Returned from every sync whether the fetch succeeded or failed, so a failure is answered
    /// with the same sixty-minute period as a success.
    /// </summary>
    private TimeSpan m_UpdatePeriod = TimeSpan.FromMinutes(60);

    public OptOutConfigPeriodicUpdateService(ILogger<OptOutConfigPeriodicUpdateService> logger, IOptOutStatusProvider optOutStatusProvider,
        IConfiguration configuration)
    {
        m_Logger = logger;
        m_OptOutStatusProvider = optOutStatusProvider;
        m_Configuration = configuration;
    }

    public void Start()
    {
        m_OptOutSyncTimer = new AsyncTimer(SyncOptOutConfig);
        m_OptOutSyncTimer.Start(m_DueTime);
    }

    internal async Task<TimeSpan> SyncOptOutConfig(CancellationToken cancellationToken)
    {

        m_Logger.LogInformation("Syncing OptOut status...");
        var getOptOutResult = await m_OptOutStatusProvider.GetOptOutStatus();
        if (getOptOutResult.Success)
        {
            UpdateOptOutConfig(getOptOutResult.Value);
        }
        else
        {
            m_Logger.LogWarning("Failed to get OptOut status. {Error}", getOptOutResult.Error);
        }

        return m_UpdatePeriod;
    }

    Result UpdateOptOutConfig(bool optOutStatus)
    {
        try
        {
            // Writes only when the key is missing or holds a different value. For example, stored
            // "True" with status false is rewritten to "False", while stored "True" with status
            // true leaves configuration untouched. A stored value that is not a boolean makes
            // bool.Parse throw, which lands in the catch below and yields a failed Result.
            if (m_Configuration["optOutAnalyticsCache"] == null || bool.Parse(m_Configuration["optOutAnalyticsCache"]!) != optOutStatus)
            {
                m_Configuration["optOutAnalyticsCache"] = optOutStatus.ToString();
                m_Logger.LogInformation("Successfully set OptOut config value to {OptOutValue}", optOutStatus);
            }
        }
        catch (Exception e)
        {
            m_Logger.LogWarning("Failed to set OptOut config. Field: {AnalyticsOptOutStatusCacheConfigKey}, Exception: {Message}", "optOutAnalyticsCache", e.Message);
            return Result.Fail("Failed to set OptOut config. Field: optOutAnalyticsCache, Exception: " + e.Message);
        }
        return Result.Ok();
    }

    public void Dispose()
    {
        // Null-conditional because the timer only exists once Start has run; disposing a service
        // that was never started does nothing.
        m_OptOutSyncTimer?.Dispose();
    }
}
