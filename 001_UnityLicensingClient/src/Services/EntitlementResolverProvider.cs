/*
 * Builds the entitlement resolver from local license files (ULF plus XML licenses), keeps it
 * current as watched directories change, and reports which entitlement groups changed.
 * UpdateResolver runs each request on a background task and cancels the previous one, so callers
 * always receive the outcome of the newest request. UpdateResolverInternal builds a composite
 * resolver with the ULF resolver first and the filtered Unity licenses second, diffs the resulting
 * groups against the last snapshot, and raises change notifications. After the first update that
 * gets that far, directory watchers are started once. Their events go through OnLicenseDirUpdate,
 * which skips reloads while LockFileWatcher handles are held or when every reported file is
 * already loaded at its latest write time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.EntitlementResolverUpdateHandlers;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services;

public sealed partial class EntitlementResolverProvider : IEntitlementResolverProvider, IDisposable
{
 /// <summary>
 /// Kept so BuildResolver can create a dedicated logger for each UnityLicenseResolver it
 /// constructs.
 /// </summary>
 private readonly ILoggerFactory m_LoggerFactory;
 private readonly ILogger<EntitlementResolverProvider> m_Logger;

    /// <summary>
    /// Null until the first update. BuildResolvers replaces it under UpdateTaskLock, or
    /// UpdateResolverInternal assigns a caller-supplied resolver directly. NeedUpdate dereferences
    /// it without a null check, so watcher events are only meaningful after a load.
    /// </summary>
    public IResolver? Resolver { get; set; }
    /// <summary>
    /// Starts true unless file watching is disabled. InitWatchers clears it in its finally block,
    /// so watchers are attempted at most once even if that attempt fails.
    /// </summary>
    internal bool ShouldInitWatchers { get; private set; }
    /// <summary>
    /// Groups excluded by the last build: files the mapper could not read, licenses rejected by a
    /// filter, and groups the UnityLicenseResolver itself dropped. Replaced together with Resolver.
    /// </summary>
    internal IReadOnlyCollection<IEntitlementGroup> FilteredOut { get; private set; } = new List<IEntitlementGroup>();

    /// <summary>
    /// Guards swapping UpdatingTask and its token source, and also the publish step in
    /// BuildResolvers. Because of this, a build whose token was just canceled cannot overwrite
    /// Resolver after a newer request was registered.
    /// </summary>
    private readonly SemaphoreSlim UpdateTaskLock = new (1,1);
    /// <summary>
    /// Starts as an already completed Ok task, so reading it before any update never blocks.
    /// </summary>
    private Task<Result> UpdatingTask = Task.FromResult(Result.Ok());
    /// <summary>
    /// Belongs to the newest update task. Each UpdateResolver call cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource UpdatingTaskCancellationTokenSource = new ();

    /// <summary>
    /// A license is used only if every filter returns success. DefaultFilter is always the first
    /// entry.
    /// </summary>
    private IList<Func<UnityLicense, Result>> m_Filters;
    private readonly IFileSystem m_FileSystem;
    private readonly IContextValidator m_ContextValidator;
    private readonly IRunningOptions m_RunningOptions;
    private readonly LicenseFilesMapper m_LicenseFilesMapper;
    // ReSharper disable once IdentifierTypo
    private DirectoryWatcher? m_UlfWatcher;
    private DirectoryWatcher? m_CommonEntitlementWatcher;
    private DirectoryWatcher? m_UserEntitlementWatcher;
    /// <summary>
    /// Static, so it serialises watcher setup across all instances, not just this one.
    /// </summary>
    private static readonly object k_WatchersLock = new ();

    /// <summary>
    /// Snapshot of the groups last reported. Null before the first notification, so the first Diff
    /// compares against nothing.
    /// </summary>
    private IList<IEntitlementGroup>? m_LastLoadedEntitlementGroups;
    private readonly object m_LastLoadedEntitlementGroupsLock = new();
    /// <summary>
    /// Receives each non-empty change list after the OnResolverChanged event has run.
    /// </summary>
    private EntitlementResolverUpdateDispatcher m_EntitlementResolverUpdateDispatcher;

    public EntitlementResolverProvider(
        ILoggerFactory loggerFactory,
        IFileSystem fileSystem,
        LicenseFilesMapper licenseFilesMapper,
        IContextValidator contextValidator,
        IRunningOptions runningOptions,
        EntitlementResolverUpdateDispatcher entitlementResolverUpdateDispatcher)
    {
        m_LoggerFactory = loggerFactory;
        m_Logger = loggerFactory.CreateLogger<EntitlementResolverProvider>();
        m_FileSystem = fileSystem;
        m_ContextValidator = contextValidator;
        m_LicenseFilesMapper = licenseFilesMapper;
        m_RunningOptions = runningOptions;
        m_EntitlementResolverUpdateDispatcher = entitlementResolverUpdateDispatcher;
        m_Filters = new List<Func<UnityLicense, Result>>();
        AddLicenseFilter(DefaultFilter);
        ShouldInitWatchers = !m_RunningOptions.DisableFileWatcher;
        if (m_RunningOptions.DisableFileWatcher)
        {
            m_Logger.LogWarning("File watchers are disabled via `disable-file-watcher` CLI option or `UNITY_LICENSING_DISABLE_FILE_WATCHER` env var");
        }
    }

    /// <summary>
    /// Increments FileWatcherLockCount immediately and decrements it when the returned handle is
    /// disposed. While the count is above zero, OnLicenseDirUpdate discards watcher events;
    /// discarded events are not replayed later. Wrap calls in a using block so the count always
    /// returns to zero.
    /// </summary>
    public IDisposable LockFileWatcher(UpdateResolverSource source = UpdateResolverSource.Unknown)
    {
        return new DisposableLock(
            () =>
            {
                m_Logger.LogDebug("Locking file watcher (from = {Count}, source = {Source})", FileWatcherLockCount, source);
                Interlocked.Increment(ref FileWatcherLockCount);
            },
            () =>
            {
                m_Logger.LogDebug("Unlocking file watcher (from = {Count}, source = {Source})", FileWatcherLockCount, source);
                Interlocked.Decrement(ref FileWatcherLockCount);
            });
    }

    /// <summary>
    /// Shared lock count. OnLicenseDirUpdate reads it once per event and skips the reload when it
    /// is positive.
    /// </summary>
    private volatile int FileWatcherLockCount = 0;
    /// <summary>
    /// Runs the lock action in its constructor and the unlock action on every Dispose call.
    /// Disposing twice therefore unlocks twice.
    /// </summary>
    private class DisposableLock : IDisposable
    {
        private readonly Action UnlockAction;

        public DisposableLock(Action lockAction, Action unlockAction)
        {
            lockAction();
            UnlockAction = unlockAction;
        }

        public void Dispose()
        {
            UnlockAction();
        }
    }

    /// <summary>
    /// Blocks the caller until the newest update task finishes and returns that task's result. A
    /// null resolver makes the task rebuild from licenseFiles (or default paths); a non-null one is
    /// installed as is.
    /// </summary>
    public Result UpdateResolver(
        IEnumerable<string>? licenseFiles = null,
        IResolver? resolver = null,
        UpdateResolverSource source = UpdateResolverSource.Unknown)
    {
        Task<Result> taskResult;
        using (UpdateTaskLock.Lock())
        {
            // Canceling before creating the new token makes any in-flight build abort at its
            // publish check. The token is passed both as task state and as the StartNew
            // cancellation token, so a queued task that never started ends Canceled without
            // running.
            UpdatingTaskCancellationTokenSource.Cancel();
            UpdatingTaskCancellationTokenSource = new CancellationTokenSource();
            var taskCancellationToken = UpdatingTaskCancellationTokenSource.Token;
            taskResult = this.UpdatingTask = Task.Factory.StartNew(ctArgument =>
            {
                var ct = (CancellationToken) ctArgument!;
                this.m_Logger.LogDebug($"UpdateResolver task starting (task id = {Task.CurrentId}, ct ref = {ct.GetHashCode()})");
                return UpdateResolverInternal(ct, licenseFiles, resolver, source);
            }, taskCancellationToken, taskCancellationToken);
            m_Logger.LogDebug($"UpdateResolver task created (task id: {taskResult.Id}, ct ref = {taskCancellationToken.GetHashCode()})");
        }
        // When the awaited task ends Canceled, the loop picks up whatever UpdatingTask is now and
        // waits again. Example: caller 1 starts task A, caller 2 starts B, which cancels A; caller
        // 1 then waits on B and returns B's result.
        while (true)
        {
            try
            {
                taskResult.Wait();
            }
            catch (Exception exception)
            {
                // Only the first inner exception is checked for cancellation. Any other failure is
                // rethrown to the caller as the AggregateException.
                if (exception is AggregateException aggregateException && aggregateException.InnerExceptions.First() is OperationCanceledException)
                {
                    m_Logger.LogDebug(exception, $"UpdateResolver task canceled (task id = {taskResult.Id}): {exception.Message}");
                }
                else
                {
                    throw;
                }
            }

            if (!taskResult.IsCanceled)
            {
                m_Logger.LogDebug($"Returning task result from UpdateResolver (task id = {taskResult.Id}, status: {taskResult.Status})");
                return taskResult.Result;
            }
            using (UpdateTaskLock.Lock())
            {
                m_Logger.LogInformation($"UpdateResolver task was canceled by newer request. Waiting for the new update task to complete (canceled task id = {taskResult.Id}, newer task id = {UpdatingTask.Id})");
                taskResult = UpdatingTask;
            }
        }
    }

    /// <summary>
    /// A license with a known LicenseType, or with any revocation, always passes. Otherwise it
    /// fails if every group has an expired end date, then if every group has expired updates, then
    /// if every group starts in the future. Note that All is true for an empty sequence, so a
    /// license with no groups fails with ValidityEnd.
    /// </summary>
    internal static Result DefaultFilter(UnityLicense unityLicense)
    {
        if(unityLicense.LicenseType != LicenseType.Unspecified)
            return Result.Ok();

        if (unityLicense.Revocations.Any())
            return Result.Ok();

        // all groups have expired validity
        if(unityLicense.EntitlementGroups.All(group => group.IsEndDateExpired()))
            return Result.Fail(EntitlementGroupError.ValidityEnd.ToString());
        // all groups have expired updates
        if (unityLicense.EntitlementGroups.All(group => group.IsUpdateDateExpired()))
            return Result.Fail(EntitlementGroupError.UpdateEnd.ToString());
        // all valid from dates are in the future
        if (unityLicense.EntitlementGroups.All(group => group.ValidFrom.HasValue && group.ValidFrom.Value > DateTime.UtcNow))
            return Result.Fail(EntitlementGroupError.ValidityStart.ToString());
        return Result.Ok();
    }

    /// <summary>
    /// Completes synchronously; the returned Task is always already completed. It returns at once
    /// after a finished load, waits on the event while a load runs, and otherwise runs a full
    /// update on the calling thread.
    /// </summary>
    public Task WaitForFirstLoad()
    {
        if(m_LoadedAtLeastOneTime)
        {
            m_Logger.LogDebug("Already loaded at least once. Skipping wait");
            return Task.CompletedTask;
        }

        if(m_IsLoading)
        {
            m_Logger.LogDebug("Waiting for the first load to complete");
            // The event is set at the end of every update, not only the first, and it is never
            // reset. A timeout is logged but not reported to the caller.
            if (!m_FirstLoadCompletedEvent.Wait(k_FirstLoadTimeoutMs))
                m_Logger.LogWarning("First load timed out after {TimeoutMs} ms", k_FirstLoadTimeoutMs);
            else
                m_Logger.LogDebug("First load completed");
            return Task.CompletedTask;
        }

        m_Logger.LogDebug("First load not in progress. Starting first load");
        // Passes the current Resolver. If one was assigned externally it is reinstalled without a
        // rebuild; if it is null, the resolver is built from the default license paths.
        UpdateResolver(null, Resolver, UpdateResolverSource.Unknown);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recomputes validation errors on each active group before returning it. Active groups come
    /// before FilteredOut so that de-duplication downstream keeps the resolver-bound copy.
    /// </summary>
    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsDetails()
    {
        if (Resolver is null)
        {
            return Enumerable.Empty<IEntitlementGroup>();
        }

        var allEntitlementGroups = Resolver.GetAllEntitlementGroups().ToList();

        foreach(var entitlementGroup in allEntitlementGroups)
        {
            m_ContextValidator.ComputeValidationErrors(entitlementGroup);
        }

        // it is important we return the context bound collection first, because we want to remove duplicates
        return allEntitlementGroups.Concat(FilteredOut);
    }

    public void AddLicenseFilter(Func<UnityLicense, Result> filter)
    {
        m_Filters.Add(filter);
    }

    /// <summary>
    /// Runs on the background task. The finally block clears m_IsLoading and signals the first-load
    /// event even on failure or cancellation, so WaitForFirstLoad never waits on a dead build.
    /// </summary>
    private Result UpdateResolverInternal(CancellationToken ct, IEnumerable<string>? licenseFiles = null, IResolver? resolver = null, UpdateResolverSource source = UpdateResolverSource.Unknown)
    {
        try
        {
            m_Logger.LogInformation("Updating entitlement resolver (source = {Source}, task id = {UpdateTaskId})", source, Task.CurrentId);
            m_IsLoading = true;
            if (resolver == null)
            {
                BuildResolvers(ct, licenseFiles);
            }
            else
            {
                this.Resolver = resolver;
            }
            NotifyResolverChanged(source);
            if (ShouldInitWatchers)
            {
                m_Logger.LogDebug("Starting watchers");
                // Watcher setup runs on its own thread so it does not delay the update result.
                // Several updates may each start such a thread, which is why InitWatchers checks
                // the flag again under its lock.
                var watcherThread = new Thread(InitWatchers);
                watcherThread.Start();
            }
        }
        catch (Exception exception)
        {
            m_Logger.LogDebug($"BuildResolvers raised exception. Checking for cancellation (task id = {Task.CurrentId}, ct ref = {ct.GetHashCode()})");
            // If this build was superseded, the OperationCanceledException propagates so the task
            // ends Canceled and UpdateResolver moves on to the newer task. Only genuine errors
            // become a failed Result.
            ct.ThrowIfCancellationRequested();
            string errorMessage = "An error occurred while building resolver: " + exception.Message;
            m_Logger.LogError(exception, errorMessage);
            return Result.Fail(exception.Message);
        }
        finally
        {
            m_IsLoading = false;
            m_LoadedAtLeastOneTime = true;
            m_FirstLoadCompletedEvent.Set();
        }
        return Result.Ok();
    }

    public event Action<IList<EntitlementGroupChangeDetails>>? OnResolverChanged;

    /// <summary>
    /// Diffing and replacing the snapshot happen under one lock so each change is reported against
    /// the previous published state. Subscribers are invoked after the lock is released.
    /// </summary>
    private void NotifyResolverChanged(UpdateResolverSource updateResolverSource)
    {
        List<EntitlementGroupChangeDetails> changes;
        // Overlapping updates diff and replace the snapshot one at a time.
        lock (m_LastLoadedEntitlementGroupsLock)
        {
            var currentEntitlementGroups = GetAllEntitlementGroupsDetails().ToList();
            changes = currentEntitlementGroups.Diff(m_LastLoadedEntitlementGroups, updateResolverSource).ToList();
            m_LastLoadedEntitlementGroups = currentEntitlementGroups;
        }
        if (changes.Any())
        {
            NotifyResolverChanged(changes);
        }
    }

    private void BuildResolvers(CancellationToken ct, IEnumerable<string>? licenseFiles = null)
    {
        var filteredOut = new List<IEntitlementGroup>();
        // A null or empty list falls back to the default license file locations.
        if (licenseFiles == null || !licenseFiles.Any())
        {
            licenseFiles = PathProviderUtility.DefaultLicenseFilePaths;
        }

        var mapResult = m_LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, false);

        // Each file the mapper could not read is kept as an InvalidEntitlementGroup carrying that
        // file's entry, so it still shows up in the details.
        filteredOut.AddRange(mapResult.NotMappedLicenses.Select(x => new InvalidEntitlementGroup(x.Key, x.Value)));
        m_Logger.LogInformation("Rebuilding resolvers from local files:  {LicenseFiles} (task id = {TaskId}, ct ref = {ctId})", licenseFiles, Task.CurrentId, ct.GetHashCode());
        var stopwatch = Stopwatch.StartNew();
        var compositeResolver = new CompositeResolver();

        // order is important. The first resolver has the highest priority.
        var ulfLicenseResolver = BuildUlfResolver(mapResult.UlfLicense);
        compositeResolver.ChildResolvers.Add(ulfLicenseResolver);

        var unityLicenseResolver = BuildResolver(mapResult.Licenses, m_Filters, filteredOut);
        if (unityLicenseResolver != null)
        {
            compositeResolver.ChildResolvers.Add(unityLicenseResolver);
        }

        // Checking the token under the same lock UpdateResolver uses to cancel means that either
        // this build publishes before a newer request cancels it, or it sees the cancellation and
        // throws.
        using (UpdateTaskLock.Lock())
        {
            if(ct.IsCancellationRequested)
            {
                m_Logger.LogInformation("Cancellation requested. Aborting resolver build (task id = {UpdateTaskId}, latest update task id = {LatestTaskId}, ct ref = {ctId})", Task.CurrentId, this.UpdatingTask.Id, ct.GetHashCode());
                ct.ThrowIfCancellationRequested();
            }
            // The logged count is the XML licenses plus one if a ULF was found. Example: 3 XML
            // files and a ULF log 4.
            m_Logger.LogInformation("Processed {ProcessedLicenseCount} license files in {stopwatch.Elapsed} (task id = {CurrentTaskId}, ct ref = {ctId})", mapResult.Licenses.Count + (mapResult.UlfLicense != null ? 1 : 0), stopwatch.Elapsed, Task.CurrentId, ct.GetHashCode());
            this.Resolver = compositeResolver;
            FilteredOut = filteredOut;
        }
    }

    /// <summary>
    /// Logs a warning when the ULF is in its grace period. The stated deadline is StopDate plus 7
    /// days, so a stop on day D gives "renew before D+7".
    /// </summary>
    private UlfLicenseResolver BuildUlfResolver(UlfLicense? ulfLicense)
    {
        if (ulfLicense != null)
        {
            m_Logger.LogInformation("Processing ULF license {UlfLicense.Path}", ulfLicense.Path);
            if (ulfLicense.IsInGracePeriod())
            {
                // ReSharper disable once PossibleInvalidOperationException
                    var gracePeriodEnd = ulfLicense.StopDate!.Value.AddDays(7);
                    m_Logger.LogWarning(
                        "License {SerialMasked} is in grace period. Renew before {EndDate:s} to continue working without interruption",
                        ulfLicense.SerialMasked,
                        gracePeriodEnd);
            }
        }

        return new UlfLicenseResolver(ulfLicense, m_ContextValidator);
    }

    /// <summary>
    /// Returns null when no license passes, and the caller then leaves the Unity license resolver
    /// out of the composite. Every rejected license's groups are added to filteredOut along with
    /// the filter errors.
    /// </summary>
    private UnityLicenseResolver? BuildResolver(
        IEnumerable<UnityLicense> licenses,
        IList<Func<UnityLicense, Result>> filters,
        List<IEntitlementGroup> filteredOut)
    {
        var validLicenses = new List<UnityLicense>();
        foreach (var unityLicense in licenses)
        {
            m_Logger.LogInformation("Processing license {UnityLicense.Path}", unityLicense.Path);
            // All filters are run before checking, rather than stopping at the first failure, so
            // every failing error is collected and attached.
            var filterResult = filters.Select(x => x(unityLicense)).ToList();
            var success = filterResult.All(x => x.Success);
            if (success)
            {
                validLicenses.Add(unityLicense);
                continue;
            }

            // ReSharper disable once PossibleMultipleEnumeration
            var errors = filterResult.Where(x => !x.Success)?.Select(x => x.Error)?.ToList();
            AddValidationErrorToEntitlementGroup(unityLicense, errors);
            filteredOut.AddRange(unityLicense.EntitlementGroups);
            m_Logger.LogWarning("Ignoring license: this license does not contain any currently valid entitlement nor any revocation ({Errors})", errors);
        }

        if (validLicenses.Count == 0)
        {
            m_Logger.LogDebug("Found no valid unity license files, skipping resolver: {ResolverType}", nameof(UnityLicenseResolver));
            return null;
        }

        var unityLicenseResolver = new UnityLicenseResolver(m_LoggerFactory.CreateLogger<UnityLicenseResolver>(), validLicenses, m_ContextValidator);
        // Groups that the resolver drops internally are also reported as filtered out.
        filteredOut.AddRange(unityLicenseResolver.FilteredOutEntitlementGroups);
        return unityLicenseResolver;
    }


    /// <summary>
    /// Adds every filter error to every group of the license. Error strings are parsed as
    /// EntitlementGroupError names; a string that does not parse leaves TryParse's default enum
    /// value, which is still added.
    /// </summary>
    private static void AddValidationErrorToEntitlementGroup(UnityLicense license, List<string> errors)
    {
        foreach (var group in license.EntitlementGroups)
        {
            foreach (var errorName in errors)
            {
                Enum.TryParse<EntitlementGroupError>(errorName, out var error);
                group.ValidationErrors.Add(error);
            }
        }
    }

    private void InitWatchers()
    {
        lock (k_WatchersLock)
        {
            if (!ShouldInitWatchers)
            {
                // It seems that two threads can lock on the watchers, while the first thread is already starting them.
                return;
            }
            try
            {
                // Watches ULF files in the common directory and XML licenses under licenses in
                // both the common and user directories. A directory missing now yields a null
                // watcher that is never retried, because the flag is cleared in finally.
                m_UlfWatcher = InitDirectoryWatcher(UnityPaths.UnityCommonDirectory, "*.ulf");
                m_CommonEntitlementWatcher = InitDirectoryWatcher(Path.Combine(UnityPaths.UnityCommonDirectory, "licenses"), "*.xml");
                m_UserEntitlementWatcher = InitDirectoryWatcher(Path.Combine(UnityPaths.UnityUserDirectory, "licenses"), "*.xml");
            }
            catch (Exception exception)
            {
                m_Logger.LogError(exception, "Exception while initializing file watchers:{Message}", exception.Message);
            }
            finally
            {
                ShouldInitWatchers = false;
            }
        }
    }

    /// <summary>
    /// Returns null when the directory does not exist or the watcher cannot be created. Both cases
    /// are only logged, so the remaining watchers still start.
    /// </summary>
    private DirectoryWatcher? InitDirectoryWatcher(string dir, string filter)
    {
        var label = Path.Combine(dir, filter);

        if (!Directory.Exists(dir))
        {
            m_Logger.LogDebug("Skipping directory watcher for: {Label}. Directory doesn't exist", label);
            return null;
        }

        try
        {
            m_Logger.LogDebug("Starting directory watcher: {Label}", label);
            var watcher = new DirectoryWatcher(m_FileSystem, dir, filter, m_Logger);
            watcher.OnDirectoryUpdate += OnLicenseDirUpdate;
            return watcher;
        }
        catch (Exception exception)
        {
            m_Logger.LogError(exception, "Unable to start directory watcher for: {Label}", label);
        }
        return null;
    }

    internal void OnLicenseDirUpdate(object? sender, DirectoryUpdateEventArgs directoryUpdateEventArgs)
    {
        m_Logger.LogInformation("OnLicenseDirUpdate");

        // We lock the file watcher to prevent unexpected update while we are currently updating a local id with the cloud
        var watcherLockLocal = FileWatcherLockCount;
        if(watcherLockLocal > 0)
        {
            m_Logger.LogInformation("File watcher is locked (count = {Count}). Skipping resolver reload", watcherLockLocal);
            return;
        }

        if (NeedUpdate(directoryUpdateEventArgs))
        {
            m_Logger.LogInformation("License file change detected. Reloading the resolver");
            // Runs on the watcher's callback thread and blocks it until the rebuild from default
            // paths completes.
            UpdateResolver(null, null, UpdateResolverSource.FileWatcher);
        }
        else
        {
            m_Logger.LogDebug("License file change detected but all files are up to date. Skipping resolver reload");
        }
    }

    /// <summary>
    /// Maps each loaded group's path to its LastUpdateTime. Returns true for an added or updated
    /// file that is unknown or written later, or for a deleted file that was loaded. Example: a
    /// loaded file at 10:00 rewritten at 10:05 triggers a reload; an event for it with write time
    /// 10:00 does not.
    /// </summary>
    private bool NeedUpdate(DirectoryUpdateEventArgs directoryUpdateEventArgs)
    {

        var updateTimes = new Dictionary<string, DateTime>();
        foreach (var entitlementGroup in this.Resolver!.GetAllEntitlementGroups())
        {
            updateTimes[entitlementGroup.Path] = entitlementGroup.LastUpdateTime;
        }

        foreach (var added in directoryUpdateEventArgs.AddedFiles)
        {
            if (!updateTimes.TryGetValue(added.FullName, out var dt) || dt < added.LastWriteTimeUtc)
            {
                return true;
            }
            m_Logger.LogDebug("Ignoring added file: {AddedFile}: already loaded latest version", added);
        }

        if (directoryUpdateEventArgs.DeletedFiles.Any(deletedFile => updateTimes.ContainsKey(deletedFile)))
        {
            m_Logger.LogDebug("Files deleted: {Deleted}", string.Join(", ", directoryUpdateEventArgs.DeletedFiles));
            return true;
        }

        foreach (var file in directoryUpdateEventArgs.UpdateFiles)
        {
            if (!updateTimes.TryGetValue(file.FullName, out var dt) || dt < file.LastWriteTimeUtc)
            {
                return true;
            }
            m_Logger.LogDebug("Ignoring updated file: {UpdateFile}: already loaded latest version", file);
        }

        return false;
    }

    /// <summary>
    /// Subscriber exceptions are logged and swallowed so they never fail the update. If the event
    /// handler throws, the dispatcher is not called for that change list.
    /// </summary>
    private void NotifyResolverChanged(IList<EntitlementGroupChangeDetails> changes)
    {
        try
        {
            OnResolverChanged?.Invoke(changes);
            this.m_EntitlementResolverUpdateDispatcher.OnUpdate(this, changes);
        }
        catch (Exception exception)
        {
            var errorMessage = "An error occurred while notifying resolver updated: " + exception.Message;
            m_Logger.LogError(exception, errorMessage);
        }
    }

    /// <summary>
    /// Releases only the directory watchers. The semaphore, token source and first-load event are
    /// not disposed here.
    /// </summary>
    public void Dispose()
    {
        m_UlfWatcher?.Dispose();
        m_CommonEntitlementWatcher?.Dispose();
        m_UserEntitlementWatcher?.Dispose();
    }

    /// <summary>
    /// Volatile because the update task writes these flags while WaitForFirstLoad reads them from
    /// other threads.
    /// </summary>
    private volatile bool m_LoadedAtLeastOneTime = false;
    private volatile bool m_IsLoading = false;

    private readonly ManualResetEventSlim m_FirstLoadCompletedEvent = new();
    const int k_FirstLoadTimeoutMs = 5_000; // 5 seconds timeout for the first load to complete

    /// <summary>
    /// A license file that could not be read: reported with its error, grants nothing.
    /// </summary>
    partial class InvalidEntitlementGroup
    {
        const string k_Unknown = "Unknown";

        public string Identifier { get; set; }
        /// <summary>
        /// No license content was read, so there is no hash or subscription end to report.
        /// </summary>
        public string? IdentifierHash => null;
        public IEnumerable<Entitlement> Entitlements { get; set; }
        public string Path { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public DateTime? SubscriptionEndDate => null;
        public ISet<EntitlementGroupError> ValidationErrors { get; set; }
    }
}
