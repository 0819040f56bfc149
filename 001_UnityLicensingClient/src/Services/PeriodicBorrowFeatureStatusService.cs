/*
 * Polls the floating licensing service on a fixed interval to learn whether license borrowing is
 * allowed and for how many days. It keeps that result in the shared client state and pushes it to
 * clients over the notification hub. Start runs one check at once and then one per timer tick. A
 * notification goes out from a poll only when the status or the day count differs from the cached
 * values. Clients already connected when the service is built, and clients that connect later, get
 * the cached values sent to their own pipe, but only while the license service is enabled.
 */
using Microsoft.Extensions.Logging;

using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Infrastructure;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Ipc.Notifications;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

internal class PeriodicBorrowFeatureStatusService
    : IPeriodicBorrowFeatureStatusService, IDisposable
{
    private INotificationHub m_NotificationHub;
    private ILicensingClientConfiguration m_ClientConfiguration;
    private LicensingServiceConfiguration m_ServiceConfiguration;
    private ILicensingClientState m_LicensingClientState;

    private readonly IFloatingLicensingService m_FloatingLicensingService;
    private readonly ILogger<PeriodicBorrowFeatureStatusService> m_Logger;
    private readonly IPeriodicTimer m_PeriodicTimer;

    public PeriodicBorrowFeatureStatusService(
        ILogger<PeriodicBorrowFeatureStatusService> logger,
        ILicensingClientConfiguration clientConfiguration,
        IFloatingLicensingService floatingLicensingService,
        INotificationHub notificationHub,
        ILicensingClientState licensingClientState,
        IPeriodicTimerFactory periodicTimerFactory,
        LicensingServiceConfiguration serviceConfiguration
    )
    {
        m_Logger = logger;
        m_NotificationHub = notificationHub;
        m_ClientConfiguration = clientConfiguration;
        m_ServiceConfiguration = serviceConfiguration;
        m_FloatingLicensingService = floatingLicensingService;
        m_LicensingClientState = licensingClientState;
        // The timer is built once from the configured polling interval, the same value Start
        // reports in its log message.
        m_PeriodicTimer = periodicTimerFactory.Create(clientConfiguration.BorrowFeatureStatusPollingInterval);

        // Already-connected clients are handled on a thread-pool task so the constructor does not
        // wait on the hub. Later connections arrive through the ClientConnected event.
        SendBorrowNotificationToAlreadyConnectedClient();
        m_NotificationHub.ClientConnected += HandleClientConnectedEvent;
    }

    private void SendBorrowNotificationToAlreadyConnectedClient()
    {
        // The task is discarded, so the constructor returns before these sends finish.
        _ = Task.Run(() =>
        {
            m_Logger.LogDebug("Sending borrow feature status to already connected clients, counts: {Count}", m_NotificationHub.Connections.Count);
            foreach (var connection in m_NotificationHub.Connections)
            {
                HandleClientConnectedEvent(this, connection.PipeContext);
            }
        });
    }

    public void Start()
    {
        // A failed initialization is only logged; polling starts anyway, and each check's
        // exception is then caught inside the loop.
        if (!m_FloatingLicensingService.TryInitialize(out var errorMessage))
        {
            m_Logger.LogError("Could not initialize the floating licensing service: {ErrorMessage}", errorMessage);
        }

        var pollingInterval = m_ClientConfiguration.BorrowFeatureStatusPollingInterval;
        // A 5-minute interval gives "5 minutes" and a 1-minute interval gives "1 minute". A
        // 30-second interval gives "0.5 minute", since only values above 1 get the plural.
        var formattedPollingInterval = $"{pollingInterval.TotalMinutes} minute{(pollingInterval.TotalMinutes > 1 ? "s" : "")}";

        m_Logger.LogInformation("Starting polling every {FormattedPollingInterval} for borrow feature status check", formattedPollingInterval);

        // The loop is not awaited, so Start returns at once while polling continues in the
        // background.
        _ = ProcessGetBorrowFeatureStatusLoop(CancellationToken.None);
    }

    private async Task ProcessGetBorrowFeatureStatusLoop(CancellationToken cancellationToken)
    {
        // The do-while runs one check before the first wait, so the status is fetched right after
        // Start rather than one interval later. A thrown check is logged and the loop still waits
        // for the next tick; it ends only when the timer's wait returns false.
        do
        {
            try
            {
                await GetBorrowFeatureStatus(cancellationToken);
            }
            catch (Exception e)
            {
                m_Logger.LogError(e, "Failed to get borrow feature status");
            }
        }
        while (await m_PeriodicTimer.WaitForNextTickAsync(cancellationToken));
    }

    private async Task GetBorrowFeatureStatus(CancellationToken ct)
    {
        m_Logger.LogDebug("Getting periodic borrow feature status...");

        var borrowFeatureResult = await m_FloatingLicensingService.CheckBorrowSupportAndMaxDuration(ct);
        // The day count is read whether or not the call succeeded, so a failed result also stores
        // and reports its Value.
        var maxBorrowDurationDays = borrowFeatureResult.Value;

        // Failure reasons are told apart only by exact error text. These two messages map to the
        // forbidden and not-supported states; any other error, including a different wording, maps
        // to Failure.
        BorrowFeatureStatus status = borrowFeatureResult.Success
            ? BorrowFeatureStatus.Success
            : borrowFeatureResult.Error switch
            {
                "License borrow is not allowed." => BorrowFeatureStatus.LicenseBorrowForbidden,
                "License borrow is not supported." => BorrowFeatureStatus.LicenseBorrowNotSupported,
                _ => BorrowFeatureStatus.Failure
            };

        // Comparing against the cached state means only changes are broadcast. With cached
        // Success/14, a new Success/14 sends nothing, while Success/7 sends. The cache is written
        // before sending, so clients connecting afterwards read the new values.
        if (status != m_LicensingClientState.BorrowFeatureStatus || maxBorrowDurationDays != m_LicensingClientState.MaxBorrowDurationDays)
        {
            m_Logger.LogInformation("Borrow feature status changed to {Status} with max borrow duration of {MaxBorrowDurationDays} days",
                status, maxBorrowDurationDays);

            m_LicensingClientState.BorrowFeatureStatus = status;
            m_LicensingClientState.MaxBorrowDurationDays = maxBorrowDurationDays;
            SendBorrowNotification(status, maxBorrowDurationDays);
        }
    }

    private void SendBorrowNotification(BorrowFeatureStatus status,
        int maxBorrowDurationDays,
        IPipeContext? optionalTargetPipe = null)
    {
        var notification = new BorrowFeatureStatusNotification
        {
            Details = new BorrowFeatureStatusNotificationDetails()
            {
                Status = status,
                MaxBorrowDurationDays = maxBorrowDurationDays
            }
        };
        // The poll passes no target pipe, while the connect handler passes the connecting client's
        // pipe.
        m_NotificationHub.SendNotification(notification, optionalTargetPipe);
    }

    private void HandleClientConnectedEvent(object? sender, IPipeContext pipeContext)
    {
        // When the license service is disabled, connecting clients get no borrow status at all;
        // the poll itself does not check this flag.
        if (!m_ServiceConfiguration.IsLicenseServiceEnabled)
        {
            return;
        }

        // Cached values are sent rather than polling again, so a client connecting before the
        // first poll completes gets whatever the state held then.
        var status = m_LicensingClientState.BorrowFeatureStatus;
        var maxBorrowDurationDays = m_LicensingClientState.MaxBorrowDurationDays;

        SendBorrowNotification(status, maxBorrowDurationDays, optionalTargetPipe: pipeContext);
    }

    public void Dispose()
    {
        // Unsubscribing stops sends to new connections; the polling loop keeps running until the
        // timer's wait returns false.
        m_NotificationHub.ClientConnected -= HandleClientConnectedEvent;

        m_PeriodicTimer?.Dispose();
    }
}
