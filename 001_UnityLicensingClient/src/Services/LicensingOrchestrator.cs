/*
 * Coordinates floating (auto-renew) and borrow license leases for connected pipe clients and keeps
 * the entitlement resolver in step with them. Editor sessions register through
 * UpdateFloatingLicense, which calls EnsureLicense. When no lease is active, EnsureLicense
 * acquires one from the floating licensing service, tracks it, replicates local license files and
 * refreshes the resolver. Each lease is wrapped in a TrackedLease that joins a cross-process
 * queue, schedules renewals at three quarters of the remaining lifetime and raises Revoked so a
 * replacement can be acquired. The resolver asks FloatingLicenseIncludeFilter which floating or
 * borrow files to load, and a resolver change that removes an active lease's file triggers a new
 * EnsureLicense. When the last editor session disconnects, or on Dispose, active auto-renew leases
 * are returned and borrow leases are kept.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;
using UnityLicenseEntitlementGroup = Unity.Licensing.EntitlementResolver.License.UnityLicenseEntitlementGroup;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// This class is thread-safe.
/// 
/// </summary>
internal class LicensingOrchestrator : ILicensingOrchestrator
{
    /// <summary>
    /// Set in Dispose's finally block, so a second Dispose only logs and skips returning leases
    /// again.
    /// </summary>
    private bool m_IsDisposed;
    /// <summary>
    /// Used as the product name for analytics spans, both here and in the nested TrackedLease
    /// renewal path.
    /// </summary>
    private const string k_ProductName = nameof(LicensingOrchestrator);

    /// <summary>
    /// These public messages are the errorMessage values TryReturnBorrowLicense reports, so callers
    /// can compare against them.
    /// </summary>
    public const string ErrorLeaseTokenNotFound = "Lease token not found.";
    public const string ErrorLeaseNotBorrowType = "Lease token is not for a borrow type.";
    public const string ErrorLeaseReturnException = "Exception occurred while returning the lease.";
    public const string ErrorLeaseReturnFailed = "Failed to return lease.";

    private readonly ILogger<LicensingOrchestrator> m_Logger;
    private readonly IReplicationService m_ReplicationService;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

    // Leases' token will not add their respective `.xml` file to the resolver
    internal readonly ConcurrentDictionary<string, TrackedLease> TrackedLeasesByToken;

    // Keeps track of every connected pipe client
    private readonly ConcurrentDictionary<string, byte> m_ActiveSessionIds;

    // Keeps track of only the connected editor pipe clients
    private readonly ConcurrentDictionary<string, byte> m_ActiveEditorSessionIds;

    /// <summary>
    /// Used to acquire, renew and release leases, both directly and through each TrackedLease.
    /// </summary>
    private IFloatingLicensingService FloatingLicensingService { get; }

    /// <summary>
    /// Single-slot semaphore. EnsureLicense and ReturnActiveFloatingLeases both take it, so
    /// acquiring and returning leases do not overlap.
    /// </summary>
    private readonly SemaphoreSlim m_LockSlim = new(1, 1);

    private readonly InactiveLicenseFileCleaner m_InactiveLicenseFileCleaner;

    /// <summary>
    /// Starts as an empty delegate so TryUpdateResolver can invoke it without a null check; the
    /// constructor chains the inactive-file cleanup onto it.
    /// </summary>
    internal Action OnResolverUpdated = () => { };

    public LicensingOrchestrator(
        ILogger<LicensingOrchestrator> logger,
        IFloatingLicensingService floatingLicensingService,
        IReplicationService replicationService,
        IEntitlementResolverProvider entitlementResolverProvider,
        InactiveLicenseFileCleaner inactiveLicenseFileCleaner)
    {
        m_Logger = logger;
        // The floating service, replication service and resolver provider are required and fail
        // fast. The logger and the file cleaner are stored without checks.
        FloatingLicensingService = floatingLicensingService ?? throw new ArgumentNullException(nameof(floatingLicensingService));
        m_ReplicationService = replicationService ?? throw new ArgumentNullException(nameof(replicationService));
        m_EntitlementResolverProvider = entitlementResolverProvider ?? throw new ArgumentNullException(nameof(entitlementResolverProvider));
        m_InactiveLicenseFileCleaner = inactiveLicenseFileCleaner;
        // Tokens are matched ignoring case, so a token parsed from a file name and the same token
        // returned by the server map to one entry.
        TrackedLeasesByToken = new ConcurrentDictionary<string, TrackedLease>(StringComparer.OrdinalIgnoreCase);
        m_ActiveSessionIds = new ConcurrentDictionary<string, byte>();
        m_ActiveEditorSessionIds = new ConcurrentDictionary<string, byte>();

        // Every successful resolver update is followed by a cleanup pass over the default license
        // file paths.
        OnResolverUpdated += CleanInactiveLicenseFiles;
        // Resolver changes are watched so that a floating license file deleted from disk can be
        // replaced with a fresh lease.
        m_EntitlementResolverProvider.OnResolverChanged += OnEntitlementResolverChanged;
    }

    /// <summary>
    /// Strips the directory and the last four characters, assumed to be ".xml", from the group's
    /// path. For example, a path ending in "abc.xml" yields the token "abc".
    /// </summary>
    private static string ExtractTokenFromFilePath(IEntitlementGroup entitlementGroup)
    {
        string dotXmlEnding = ".xml";
        string responseFile = Path.GetFileName(entitlementGroup.Path);
        return responseFile.Substring(0, responseFile.Length - dotXmlEnding.Length);
    }

    /// <summary>
    /// Only Removed changes count, and only floating groups among them. Of those, a tracked lease
    /// qualifies when it is active, has a cross-process queue holding a file, and its token matches
    /// a removed file name. Only the first match is returned, so one lease is restored per resolver
    /// change.
    /// </summary>
    private TrackedLease FindRemovedActiveTrackedLease(IEnumerable<EntitlementGroupChangeDetails> resolverChanges)
    {
        var removedGroupChanges = resolverChanges
            .Where(x => x.ChangeType == EntitlementGroupChangeType.Removed).ToList();
        var removedTokens = removedGroupChanges
            .SelectMany(x => x.EntitlementGroups)
            .Where(e => e.IsFloating)
            .Select(ExtractTokenFromFilePath);

        return TrackedLeasesByToken
            .Where(x => x.Value.IsActive &&
                        (x.Value.CrossProcessFloating?.HasFile() ?? false) &&
                        removedTokens.Contains(x.Value.Lease.LeaseToken))
            .Select(x => x.Value)
            .FirstOrDefault();
    }

    private Result TryRestoreMissingFloatingLicense(IEnumerable<EntitlementGroupChangeDetails> resolverChanges)
    {
        try
        {
            // A null result means no active lease lost its file, and the method falls through to
            // Result.Ok.
            var removedActive = FindRemovedActiveTrackedLease(resolverChanges);

            if (removedActive != null)
            {
                m_Logger.LogInformation(
                    "Entitlement group(s) removed from {RemovedFileName}.xml. " +
                    "No valid floating or borrow license found. Ensure license again.",
                    removedActive.Lease.LeaseToken);

                // The lost lease is detached and removed from the dictionary before EnsureLicense
                // runs. Otherwise its still-active state would make EnsureLicense's "no active
                // lease" check fail, and no replacement would be acquired.
                CleanTrackedLease(removedActive);
                TrackedLeasesByToken.Remove(removedActive.Lease.LeaseToken, out _);
                // Blocks on the async EnsureLicense because the resolver's change event handler is
                // synchronous.
                return EnsureLicense().ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
        catch (Exception e)
        {
            // Any exception from cleanup or re-acquisition is logged and turned into a failed
            // Result instead of escaping into the resolver's event.
            m_Logger.LogError(e, "Failed to restore missing floating license.");
            return Result.Fail("Failed to restore missing floating license.");
        }

        return Result.Ok();
    }

    private void OnEntitlementResolverChanged(IList<EntitlementGroupChangeDetails> changes)
    {
        // Failures are only logged; the resolver change itself is not rejected.
        var result = TryRestoreMissingFloatingLicense(changes);
        if (!result.Success)
        {
            m_Logger.LogError(result.Error);
        }
    }

    private void CleanInactiveLicenseFiles()
    {
        m_InactiveLicenseFileCleaner.Clean(PathProviderUtility.DefaultLicenseFilePaths);
    }

    public bool TryInitialize(out string errorMessage)
    {
        // The filter must be registered before the first resolver update so that floating and
        // borrow files are screened from the start.
        m_EntitlementResolverProvider.AddLicenseFilter(FloatingLicenseIncludeFilter);
        // Both initialisations write errorMessage, and TryUpdateResolver below overwrites it
        // again. Only the resolver step's message survives to the caller.
        var floatingInitSuccess = FloatingLicensingService.TryInitialize(out errorMessage);
        var replicationInitSuccess = m_ReplicationService.TryInitialize(out errorMessage);
        // Floating licensing counts as enabled only if both services initialise.
        // FloatingLicenseIncludeFilter reads this flag and rejects every floating or borrow file
        // while it is false.
        IsFloatingLicensingEnabled = floatingInitSuccess && replicationInitSuccess;

        if (IsFloatingLicensingEnabled)
        {
            m_Logger.LogInformation("Floating licensing is configured.");
        }

        // This is the only path that returns false. Lacking both a floating server and local
        // licenses produces just a warning and still returns true.
        if (!TryUpdateResolver(out errorMessage)) { return false; }

        if (IsFloatingLicensingEnabled || IsActiveEntitlementGroupFound)
        {
            errorMessage = null;
            return true;
        }

        m_Logger.LogWarning("Unable to find valid licenses and remote licensing service is not configured");
        return true;
    }

    /// <summary>
    /// Reads the current resolver on every access, so it reflects the latest update.
    /// </summary>
    private bool IsActiveEntitlementGroupFound => m_EntitlementResolverProvider.Resolver.HasActiveEntitlementGroup();

    public bool IsFloatingLicensingEnabled { get; private set; }

    public void OnClientConnected(object sender, IPipeHandler pipeHandler)
    {
        // Every pipe client is counted here. Only clients that call UpdateFloatingLicense are also
        // counted as editor sessions.
        m_ActiveSessionIds.TryAdd(pipeHandler.PipeContext.SessionId, 0);
    }

    public async Task<Result> UpdateFloatingLicense(
        IPipeContext pipeContext,
        CancellationToken ct = default)
    {
        // Registering the session as an editor session is what later lets its disconnect return
        // the floating lease. Duplicate registrations are ignored.
        m_ActiveEditorSessionIds.TryAdd(pipeContext.SessionId, 0);
        return await EnsureLicense(ct);
    }

    public void OnClientDisconnected(object sender, IPipeHandler pipeHandler)
    {
        using var eventData = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(OnClientDisconnected));

        // Removal is idempotent, so an unknown session id only leaves the count unchanged.
        m_ActiveSessionIds.TryRemove(pipeHandler.PipeContext.SessionId, out _);

        if (m_ActiveSessionIds.Count == 0)
        {
            m_Logger.LogInformation( "Last active session ended.");
        }

        // A false result, meaning no leases were returned, marks the analytics span as
        // unsuccessful. That includes the normal case of a non-editor client or other editors
        // still connected.
        if (!TryReturnLicense(pipeHandler.PipeContext.SessionId))
        {
            eventData.SetExecutionResult(false);
        }
    }

    public bool TryReturnLicense(
        string sessionId,
        CancellationToken ct = default)
    {
        // Returns false when the session was not an editor session, or when other editor sessions
        // remain. Only the disconnect that empties the editor set returns the floating leases.
        if (!m_ActiveEditorSessionIds.TryRemove(sessionId, out _) || m_ActiveEditorSessionIds.Count != 0)
        {
            return false;
        }
        
        ReturnActiveFloatingLeases(ct);
        return true;
    }

    public bool TryReturnBorrowLicense(
        string leaseToken,
        out string errorMessage,
        CancellationToken ct = default)
    {
        // Lookup is case-insensitive because of the dictionary's comparer.
        if (!TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
        {
            errorMessage = ErrorLeaseTokenNotFound;
            return false;
        }

        if (trackedLease.Lease.LeaseType != LeaseType.Borrow)
        {
            errorMessage = ErrorLeaseNotBorrowType;
            return false;
        }

        try
        {
            // Blocks on the async return. CleanTrackedLease then detaches OnRevoke and disposes
            // the tracker, but the entry stays in TrackedLeasesByToken.
            trackedLease.ReturnLease(ct).ConfigureAwait(false).GetAwaiter().GetResult();
            CleanTrackedLease(trackedLease);
        }
        catch (Exception e)
        {
            errorMessage = ErrorLeaseReturnException;
            m_Logger.LogError(e, "Exception caught while trying to return borrow lease with token '{LeaseToken}'. Details: {ErrorMessage}", leaseToken, e.Message);
            return false;
        }

        // ReturnLease sets Revoked only when the server accepts the release. A borrow lease whose
        // release fails keeps its previous state, so success is read from the state.
        var success = trackedLease.TrackingState == LicenseLeaseState.Revoked;
        errorMessage = success ? null : ErrorLeaseReturnFailed;
        return success;
    }

    public async Task<Result> EnsureLicense(CancellationToken ct = default)
    {
        // The semaphore is held across the awaits below, so concurrent callers wait rather than
        // each acquiring a lease.
        using (m_LockSlim.Lock(ct))
        {
            // A new lease is requested only if no tracked lease is Acquired or Borrowed and
            // floating licensing is enabled. Otherwise the method just refreshes the resolver.
            if (TrackedLeasesByToken.Values.All(trackedLease => !trackedLease.IsActive) &&
                IsFloatingLicensingEnabled)
            {
                m_Logger.LogDebug("Orchestrator acquiring new lease");

                var floatingLicense = await FloatingLicensingService.AcquireFloatingLease(ct);

                if (!floatingLicense.Success)
                {
                    m_Logger.LogError("Unable to acquire floating license lease");
                    
                    // Even when acquisition fails, the resolver is refreshed so it reflects
                    // whatever local licenses remain.
                    return UpdateResolver();
                }

                // Leases from AcquireFloatingLease are always wrapped as AutoRenew, which gives
                // them a cross-process queue and scheduled renewals.
                var floatingLease = new LicenseLease(floatingLicense.Value, LeaseType.AutoRenew);
                GetOrTrackLease(floatingLease);

                // Make sure the orchestrator has all the latest details related
                // to existing local entitlement groups, specifically any floating ones, in case a node has returned its floating lease
                var needsUpdateResolver = await m_ReplicationService.Replicate(ct);
                    
                // When replication reports nothing new, the resolver update is skipped and the
                // lease is still considered ensured.
                if (!needsUpdateResolver)
                {
                    return Result.Ok();
                }
            }

            return UpdateResolver();
        }
    }

    internal Result UpdateResolver()
    {
        // Because TryUpdateResolver returns false only on an exception, this yields a failed
        // Result only in that case.
        return !TryUpdateResolver(out var errorMessage) ? Result.Fail(errorMessage) : Result.Ok();
    }

    /// <summary>
    /// Carries the service's status code into both the success and failure result. On failure the
    /// value is replaced by default(T).
    /// </summary>
    private ResultWithCode<T> UpdateResolverWithCode<T>(int code, T value)
    {
        var success = TryUpdateResolver(out var errorMessage);
        return success ? Result.Ok(value, code) : Result.Fail(code, errorMessage, default(T));
    }

    /// <summary>
    /// Acquires a borrow lease from the licensing server.
    /// </summary>
    /// <param name="days">The amount of days this borrow license lease will last.</param>
    /// <param name="ct"></param>
    /// <returns>An instance of <see cref="Result{TValue}"/> containing the result of the operation.</returns>
    public async Task<ResultWithCode<Server.Shared.Contracts.LicenseLease>> BorrowLicenseLease(
        int days,
        CancellationToken ct = default)
    {
        // The current active auto-renew lease is captured before borrowing, because a successful
        // borrow replaces it.
        var existingFloating = TrackedLeasesByToken.Select(kv => kv.Value).FirstOrDefault(l =>
            l.Lease.LeaseType == LeaseType.AutoRenew && l.IsActive);
        var acquiredLease = await FloatingLicensingService.AcquireBorrowLease(days, ct);
        // Codes outside the forwarded set become 502. For example, 409 from the service is passed
        // on as 409, while 404 becomes 502.
        int resultCode =  k_HttpStatusCodesToForward.Contains(acquiredLease.Code) ? acquiredLease.Code : (int)HttpStatusCode.BadGateway; //502 Bad Gateway when the license service responds with an unusable error code.

        if (!acquiredLease.Success)
        {
            return Result.Fail<Server.Shared.Contracts.LicenseLease>(resultCode, acquiredLease.Error, null);
        }

        var borrowLease = new LicenseLease(acquiredLease.Value, LeaseType.Borrow);
        GetOrTrackLease(borrowLease);

        // Replication brings the borrowed license file to disk; its result decides whether the
        // resolver is updated at all.
        var needsUpdateResolver = await m_ReplicationService.Replicate(ct);

        if (existingFloating != null)
        {
            // The floating lease's file is deleted and its state forced to Revoked before cleanup.
            // CleanTrackedLease unsubscribes OnRevoke, so this revocation does not start
            // EnsureLicense. ShouldLoadInResolver also filters the token out from then on.
            RemoveLicenseFileByLease(existingFloating.Lease.LeaseToken);
            existingFloating.TrackingState = LicenseLeaseState.Revoked;
            CleanTrackedLease(existingFloating);
        }

        // Not doing lease cleanup here allows the user to attempt the underlying operation once more
        // without needing to borrow a new lease.
        return needsUpdateResolver
            ? UpdateResolverWithCode(resultCode, acquiredLease.Value)
            : Result.Fail<Server.Shared.Contracts.LicenseLease>((int)HttpStatusCode.InternalServerError, "Could not download borrowed license. Please try again later, or contact your administrator if the problem persists.", null);
    }

    /// <summary>
    /// Takes the first default license path containing the token; First throws if none matches. The
    /// delete is retried for up to 2000 ms until the file no longer exists, with errors ignored.
    /// </summary>
    static void RemoveLicenseFileByLease(string leaseToken)
    {
        var path = PathProviderUtility.DefaultLicenseFilePaths.First(f => f.Contains(leaseToken));
        SpinWait.SpinUntil(() =>
        {
            try { File.Delete(path); }
            catch { } // ignored, file removal is best-effort
            return !File.Exists(path);
        }, 2000);
    }

    /// <summary>
    /// Runs for every license the resolver loads. Non-floating licenses always pass. Floating and
    /// borrow licenses need a token and enabled floating licensing, and are checked for validity at
    /// the current UTC time. A license with no valid group passes only if it has revocations;
    /// otherwise its renew scheduler is stopped and it is rejected as expired.
    /// </summary>
    private Result FloatingLicenseIncludeFilter(UnityLicense unityLicense)
    {
        // Any entitlement group that is not floating we can accept
        if (unityLicense.LicenseType != LicenseType.AutoRenew &&
            unityLicense.LicenseType != LicenseType.Borrow)
        {
            return Result.Ok();
        }

        // Floating licenses that are missing metadata are invalid
        if (string.IsNullOrWhiteSpace(unityLicense.LeaseToken))
        {
            m_Logger.LogError("{LicenseType:G} license should not have an empty lease token", unityLicense.LicenseType);
            return Result.Fail(EntitlementGroupError.EmptyToken.ToString());
        }

        if (!IsFloatingLicensingEnabled)
        {
            m_Logger.LogInformation(
                "Ignoring license: this license is a '{LicenseType:G}' license but the server information is not found in the configuration",
                unityLicense.LicenseType);

            return Result.Fail(EntitlementGroupError.ServerConnectionFailed.ToString());
        }

        // One entitlement group valid now is enough to treat the whole license as unexpired.
        var anyUnexpired = unityLicense.EntitlementGroups.Any(group => group.IsValidAt(DateTime.UtcNow));
        if (anyUnexpired)
        {
            if (unityLicense.LicenseType == LicenseType.Borrow)
            {
                // Editor is the one who borrows licenses and then passes the info to the resolvers through separate .xml files
                var borrowedLease = GetOrTrackLeaseFromLicense(unityLicense);
                if (borrowedLease.IsActive)
                {
                    return Result.Ok();
                }
            }
            else if (ShouldLoadInResolver(unityLicense.LeaseToken))
            {
                return Result.Ok();
            }

            m_Logger.LogInformation(
                "Ignoring license: token {LeaseToken} is not marked as active",
                unityLicense.LeaseToken);

            return Result.Fail(EntitlementGroupError.InvalidLicenseState.ToString());
        }

        // An expired license that carries revocations is still accepted, so its revocation data
        // reaches the resolver.
        if (unityLicense.Revocations.Any())
        {
            return Result.Ok();
        }

        // The tracked entry is not removed; only its renew scheduler is disposed, so renewals for
        // the expired token stop.
        RemoveTrackedLease(unityLicense.LeaseToken);

        m_Logger.LogInformation(
            "Ignoring license: token {unityLicense.LeaseToken}, type {unityLicense.LicenseType:G}. Lease is expired",
            unityLicense.LeaseToken, unityLicense.LicenseType);

        return Result.Fail(EntitlementGroupError.EntitlementNodeHasExpired.ToString());
    }

    /// <summary>
    /// The return value reports only whether an exception occurred. A failed update from the
    /// provider still returns true, with its message in errorMessage. OnResolverUpdated runs only
    /// after a successful update.
    /// </summary>
    public bool TryUpdateResolver(out string errorMessage)
    {
        errorMessage = null;
        try
        {
            var updateResult = m_EntitlementResolverProvider.UpdateResolver(source: UpdateResolverSource.Unknown);
            if (updateResult.Success)
            {
                OnResolverUpdated();
            }
            else
            {
                errorMessage = updateResult.Error;
            }
        }
        catch (Exception ex)
        {
            errorMessage = $"An error occurred while updating resolvers: {ex.Message}";
            m_Logger.LogError(ex, "An error occurred while updating resolvers: {ErrorMessage}", ex.Message);
            return false;
        }
        return true;
    }

    private bool ShouldLoadInResolver(string token)
    {
        // A revoked token is always filtered out, even if another process still tracks it, because
        // this client has returned or replaced it.
        if (TrackedLeasesByToken.TryGetValue(token, out var knownLease)
            && knownLease.TrackingState == LicenseLeaseState.Revoked)
        {
            m_Logger.LogInformation("{Token} was revoked earlier. Filtered out of resolver", token);
            return false;
        }

        if (CrossProcessFloating.IsTracked(token))
        {
            m_Logger.LogInformation("{Token} is tracked by a licensing client. Load up in resolver", token);
            return true;
        }

        m_Logger.LogInformation("{Token} is unknown. Filtered out of resolver", token);
        return false;
    }

    /// <summary>
    /// An existing tracker wins, whatever its state, so a file seen again does not restart
    /// tracking.
    /// </summary>
    private TrackedLease GetOrTrackLeaseFromLicense(UnityLicense license) {
        if (TrackedLeasesByToken.TryGetValue(license.LeaseToken, out var lease)) return lease;

        var floatingLicense = LicenseLease.FromUnityLicense(license);
        return GetOrTrackLease(floatingLicense);
    }

    /// <summary>
    /// A new lease replaces an existing tracker only when the tracker is Revoked or Unknown and the
    /// new lease is not Revoked. For example, an Unknown tracker for token T is disposed and
    /// rebuilt when an Acquired lease for T arrives. An Acquired tracker is returned unchanged.
    /// </summary>
    private TrackedLease GetOrTrackLease(LicenseLease lease)
    {
        var token = lease.LeaseToken;

        if (TrackedLeasesByToken.TryGetValue(token, out var trackedLease))
        {
            // Take over revoked or unknown leases
            if ((trackedLease.TrackingState == LicenseLeaseState.Revoked ||
                 trackedLease.TrackingState == LicenseLeaseState.Unknown) &&
                lease.State != LicenseLeaseState.Revoked)
            {
                trackedLease.Dispose();
                var newlyTracked = CreateAndStartTracking(lease);
                TrackedLeasesByToken[token] = newlyTracked;
                return newlyTracked;
            }

            return trackedLease;
        }

        var tracked = CreateAndStartTracking(lease);
        TrackedLeasesByToken[token] = tracked;
        return tracked;
    }

    /// <summary>
    /// Subscribes OnRevoke before Start, so a revocation seen during the first renewal cycle is not
    /// missed.
    /// </summary>
    private TrackedLease CreateAndStartTracking(LicenseLease lease)
    {
        var tracked = new TrackedLease(lease, FloatingLicensingService, m_Logger);
        tracked.Revoked += OnRevoke;
        tracked.Start();
        return tracked;
    }

    // Renewal is revoking the old license and getting a new one
    // As a result, when the old license is revoked
    // we need to make sure we have an active license
    // We don't issue replications as we don't necessarily know if
    // we even have any valid affected licenses from this licensing service
    public void OnRevoke(TrackedLease trackedLease)
    {
        CleanTrackedLease(trackedLease);
        // The returned task is not awaited, so replacement acquisition runs in the background and
        // its result is not observed here.
        EnsureLicense();
    }

    private void CleanTrackedLease(TrackedLease trackedLease)
    {
        // Unsubscribing first ensures a lease cleaned up on purpose cannot re-enter OnRevoke and
        // trigger another acquisition.
        trackedLease.Revoked -= OnRevoke;
        trackedLease.Dispose();
    }

    private void RemoveTrackedLease(string leaseToken)
    {
        if (!TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
        {
            return;
        }
        // Only the scheduler is disposed; the tracker, its queue and its dictionary entry remain.
        trackedLease.Scheduler?.Dispose();
        m_Logger.LogInformation("Removed inactive floating lease token from renew scheduler: {LeaseToken}", leaseToken);
    }

    private void ReturnActiveFloatingLeases(CancellationToken ct = default)
    {
        using var releaseToken = m_LockSlim.Lock(ct);

        m_Logger.LogDebug("Orchestrator try to return floating leases");

        var returnTasks = new List<Task>();
        foreach (var trackedLease in TrackedLeasesByToken.Values)
        {
            // Schedulers are stopped for every tracked lease, borrow leases included, so no
            // renewal runs while or after leases are returned.
            trackedLease.Scheduler?.Dispose();

            // Only non-revoked auto-renew leases are returned. Borrow leases stay with the user
            // until TryReturnBorrowLicense.
            if (trackedLease.TrackingState != LicenseLeaseState.Revoked &&
                trackedLease.Lease.LeaseType == LeaseType.AutoRenew)
            {
                returnTasks.Add(Task.Run(async () => await trackedLease.ReturnLease(ct)));
            }
        }

        // Returns run in parallel, and the semaphore stays held until all of them finish.
        Task.WhenAll(returnTasks).ConfigureAwait(false).GetAwaiter().GetResult();
        m_Logger.LogDebug("Orchestrator try to return floating leases finished");
    }

    public void Dispose()
    {
        try
        {
            if (m_IsDisposed)
            {
                m_Logger.LogDebug("Orchestrator already disposed");
                return;
            }

            m_Logger.LogDebug("Orchestrator disposing");
            // The span is created only on the first Dispose, so repeated calls add no analytics
            // event.
            using var eventData = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(Dispose));

            ReturnActiveFloatingLeases(); // We should not return borrowed leases on editor close
        }
        finally
        {
            m_IsDisposed = true;
        }
    }

    /// <summary>
    /// Extends the server lease contract with the local LeaseType, which decides renewal, return
    /// path and cross-process queue membership.
    /// </summary>
    internal class LicenseLease : Server.Shared.Contracts.LicenseLease
    {
        public LicenseLease(Server.Shared.Contracts.LicenseLease lease, LeaseType leaseType)
            : base(lease.State, lease.LeaseToken, lease.ExpirationTime)
        {
            LeaseType = leaseType;
        }

        public LicenseLease(LicenseLeaseState state, string leaseToken, DateTime expirationTime, LeaseType leaseType)
            : base(state, leaseToken, expirationTime)
        {
            LeaseType = leaseType;
        }

        /// <summary>
        /// Borrow files become Acquired borrow leases, so IsActive is true for them. Any other file
        /// becomes an AutoRenew lease in the Unknown state. Expiry comes from the first entitlement
        /// group's ValidTo, and a missing ValidTo becomes DateTime.MinValue, which IsExpired treats
        /// as invalid.
        /// </summary>
        public static LicenseLease FromUnityLicense(UnityLicense floatingLicenseFile)
        {
          var leaseType = LeaseType.AutoRenew;
          var leaseState = LicenseLeaseState.Unknown;

          if (floatingLicenseFile.LicenseType == LicenseType.Borrow)
          {
            leaseState = LicenseLeaseState.Acquired;
            leaseType = LeaseType.Borrow;
          }

          return new LicenseLease(
                leaseState,
                floatingLicenseFile.LeaseToken,
                floatingLicenseFile.EntitlementGroups.First().ValidTo ?? DateTime.MinValue,
                leaseType);
        }

        public LeaseType LeaseType { get; }

        /// <summary>
        /// Both properties test for AutoRenew, so borrow leases are neither auto-renewable nor
        /// floating here.
        /// </summary>
        public bool IsAutoRenewable => LeaseType == LeaseType.AutoRenew;
        public bool IsFloating => LeaseType == LeaseType.AutoRenew;
    }

    /// <summary>
    /// Wraps one lease with its tracking state, optional cross-process queue and renewal scheduler.
    /// Dispose detaches the queue handler, disposes the queue and scheduler, and clears Revoked
    /// subscribers.
    /// </summary>
    internal class TrackedLease : IDisposable
    {
        /// <summary>
        /// ReturnLease compares errors against this exact text to log a shared lease at information
        /// level instead of as an error.
        /// </summary>
        const string k_LeaseIsUsedByAnotherClient = "Lease is used by another client, no return done";
        private ILogger m_Logger;
        private IFloatingLicensingService m_FloatingLicensingService;

        public TrackedLease(LicenseLease lease, IFloatingLicensingService floatingLicensingService, ILogger logger)
        {
            Lease = lease;
            m_Logger = logger;
            m_FloatingLicensingService = floatingLicensingService;
            // Tracking starts from the server-reported state and is then changed by renewals and
            // returns.
            TrackingState = lease.State;

            // Only auto-renew leases join the cross-process queue. Borrow leases leave
            // CrossProcessFloating null, so Start does nothing for them.
            if (lease.IsAutoRenewable)
            {
                CrossProcessFloating = BuildCrossProcessFloatingQueue();
            }
        }

        public void Start()
        {
            CrossProcessFloating?.Start();
        }

        public event Action<TrackedLease> Revoked;

        private CrossProcessFloating BuildCrossProcessFloatingQueue()
        {
            var queue = new CrossProcessFloating(Lease.LeaseToken, m_Logger);
            queue.StartRenewFloating += OnStartRenew;
            return queue;
        }

        /// <summary>
        /// The queue raising StartRenewFloating is what first schedules renewals for this lease.
        /// </summary>
        private void OnStartRenew(string token)
        {
            ScheduleRenew(this);
        }

        public LicenseLease Lease { get; }
        public CrossProcessFloating CrossProcessFloating { get; private set; }

        public LicenseLeaseState TrackingState { get; set; } = LicenseLeaseState.Unknown;
        public Scheduler Scheduler { get; set; }

        /// <summary>
        /// A DateTime.MinValue expiry yields a failed Result carrying false. Otherwise the value is
        /// true when the expiry is earlier than the current UTC time.
        /// </summary>
        public Result<bool> IsExpired
            => Lease.ExpirationTime == DateTime.MinValue
                ? Result.Fail($"ExpirationTime don't have value, so we invalidate that floating ({Lease.LeaseToken})", false)
                : Result.Ok(Lease.ExpirationTime < DateTime.UtcNow);

        /// <summary>
        /// Only Acquired and Borrowed count. Unknown and Revoked leases are treated as inactive,
        /// which lets EnsureLicense acquire a replacement.
        /// </summary>
        public bool IsActive =>
            TrackingState == LicenseLeaseState.Acquired ||
            TrackingState == LicenseLeaseState.Borrowed;

        public async Task ReturnLease(CancellationToken ct = default)
        {
            var leaseToken = Lease.LeaseToken;

            Result returnResult;
            // Auto-renew leases go through the cross-process queue first. Borrow leases are
            // released on the server directly.
            if (Lease.LeaseType == LeaseType.AutoRenew)
            {
                returnResult = await TryReturnFloating(ct);
            }
            else
            {
                returnResult = await m_FloatingLicensingService.ReleaseBorrowLease(leaseToken, ct);
            }

            if (returnResult.Success)
            {
                TrackingState = LicenseLeaseState.Revoked;
                m_Logger.LogInformation("Successfully returned {LeaseType:G} license lease {LeaseToken} to server", Lease.LeaseType, leaseToken);
            }
            else
            {
                // We consider this lease no longer available, seeing as we failed to return it
                if (Lease.LeaseType != LeaseType.Borrow)
                {
                    TrackingState = LicenseLeaseState.Unknown;
                }

                if (returnResult.Error == k_LeaseIsUsedByAnotherClient)
                {
                    m_Logger.LogInformation(returnResult.Error);
                }
                else
                {
                    m_Logger.LogError("An error occurred while returning {LeaseType:G} license lease {LeaseToken} to server. Reason: {Error}", Lease.LeaseType, leaseToken, returnResult.Error);
                }
            }
            // The scheduler is disposed whatever the outcome, so a lease being returned is not
            // renewed.
            Scheduler?.Dispose();
        }

        private async Task<Result> TryReturnFloating(CancellationToken ct = default)
        {
            // The lease is released on the server only when this process is the last one in its
            // queue. Otherwise a failure with the shared-lease message is returned.
            if (CrossProcessFloating.QuitQueueAndCheckIfLast())
            {
                return await m_FloatingLicensingService.ReleaseFloatingLease(Lease.LeaseToken, ct);
            }
            return Result.Fail(k_LeaseIsUsedByAnotherClient);
        }

        private void LogReturnLeaseError(string error)
        {
            m_Logger.LogError("An error occurred while returning {LeaseType:G} license lease {LeaseToken} to server. Reason: {Error}", Lease.LeaseType, Lease.LeaseToken, error);
        }

        /// <summary>
        /// Inactive and borrow leases are not scheduled. The first renewal is due at 75% of the
        /// remaining lifetime, and the Scheduler replaces any earlier reference held in Scheduler.
        /// </summary>
        private void ScheduleRenew(TrackedLease trackedLease)
        {
            if (!trackedLease.IsActive || !trackedLease.Lease.IsAutoRenewable)
            {
                return;
            }

            var dueIn = ComputeNextRenewTime(trackedLease.Lease.ExpirationTime);
            trackedLease.Scheduler = new Scheduler(async () => await RenewLeaseAndLog(trackedLease), dueIn);
            m_Logger.LogInformation("Scheduling lease renew for token: {LeaseToken} [{DueTime}]", trackedLease.Lease.LeaseToken, dueIn);
        }

        /// <summary>
        /// Exceptions are logged with the lease details and rethrown to the Scheduler.
        /// </summary>
        private async Task<TimeSpan> RenewLeaseAndLog(TrackedLease trackedLease)
        {
            try
            {
                m_Logger.LogDebug("Renewing {LeaseType} lease: {LeaseToken} ...", trackedLease.Lease.LeaseType, trackedLease.Lease.LeaseToken);
                return await ScheduledRenewLease(trackedLease);
            }
            catch (Exception e)
            {
                m_Logger.LogError(e, "An error has occured while renewing the {LeaseType} lease: {LeaseToken}", trackedLease.Lease.LeaseType, trackedLease.Lease.LeaseToken);
                throw;
            }
        }

        private async Task<TimeSpan> ScheduledRenewLease(TrackedLease trackedLease)
        {
            using var bgProcessSpan = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(ScheduledRenewLease));

            var renewResult = await m_FloatingLicensingService.RenewFloatingLease(trackedLease.Lease.LeaseToken);
            // A failed renewal without a value sets Unknown, which the switch below turns into a
            // retry one minute later.
            trackedLease.TrackingState = renewResult.Value?.State ?? LicenseLeaseState.Unknown;

            bgProcessSpan.SetExecutionResult(renewResult);
            
            switch (trackedLease.TrackingState)
            {
                case LicenseLeaseState.Unknown:
                    return TimeSpan.FromMinutes(1);
                case LicenseLeaseState.Acquired:
                case LicenseLeaseState.Borrowed:
                    // Renewal succeeded, so the next run is computed from the new expiry the
                    // server returned.
                    return ComputeNextRenewTime(renewResult.Value.ExpirationTime);
                case LicenseLeaseState.Revoked:
                    // Revocation raises Revoked, which the orchestrator handles by cleaning up
                    // this tracker and ensuring a new lease. No further renewal is scheduled.
                    Revoked?.Invoke(this);
                    return Scheduler.Never;
                default:
                    return Scheduler.Never;
            }
        }

        /// <summary>
        /// Returns 75% of the time left, or zero if already expired. For example, an expiry 40
        /// minutes away gives a 30-minute delay, and one 4 minutes away gives 3 minutes.
        /// </summary>
        private static TimeSpan ComputeNextRenewTime(DateTime expiration)
        {
            var now = DateTime.UtcNow;
            return expiration <= now
                ? TimeSpan.Zero
                : TimeSpan.FromMilliseconds((expiration - now).TotalMilliseconds * 0.75);
        }

        public void Dispose()
        {
            if (CrossProcessFloating != null)
            {
                CrossProcessFloating.StartRenewFloating -= OnStartRenew;
                CrossProcessFloating.Dispose();
            }

            Scheduler?.Dispose();
            // Clearing Revoked drops all subscribers, so a disposed tracker cannot trigger another
            // acquisition.
            Revoked = null;

            Scheduler = null;
            CrossProcessFloating = null;
        }
    }

    /// <summary>
    /// Status codes from the borrow request that BorrowLicenseLease passes to its caller unchanged.
    /// Any other code is reported as 502 Bad Gateway.
    /// </summary>
    private static readonly HashSet<int> k_HttpStatusCodesToForward = new HashSet<int>()
    {
        (int)HttpStatusCode.OK, (int)HttpStatusCode.Created,
        (int)HttpStatusCode.Conflict, (int)HttpStatusCode.BadRequest,
        (int)HttpStatusCode.RequestTimeout, (int)HttpStatusCode.TooManyRequests,
        (int)HttpStatusCode.Forbidden
    };
}
