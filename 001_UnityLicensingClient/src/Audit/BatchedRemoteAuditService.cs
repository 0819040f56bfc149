/*
 * Collects entitlement audit records into a batch and posts them as JSON to a remote endpoint.
 * BatchedRemoteAuditService reads the user and machine identifiers from the request context and
 * hands each record to the nested BatchAuditPublisher, which holds the batch under a lock. The
 * batch is posted when it reaches the configured maximum size, on each timer tick, when the user
 * or machine identity changes, and once more when the publisher is disposed. A batch whose post
 * throws is logged and dropped, not retried.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Server.Shared.Contracts;
using Unity.ProxyHelper;
using static Newtonsoft.Json.JsonConvert;


namespace Unity.Licensing.Client.Audit;

public class BatchedRemoteAuditService : IAuditService, IDisposable
{
    private readonly IBatchedRemoteAuditServiceConfiguration m_Configuration;
    private readonly ClientContextConfiguration m_ContextConfiguration;
    private readonly BatchAuditPublisher m_BatchAuditPublisher;

    /// <summary>
    /// Fires OnTick first after one PeriodicPostPeriod and then once each period, so a partly
    /// filled batch waits roughly one period at most.
    /// </summary>
    private readonly Timer m_Timer;

    public BatchedRemoteAuditService(IBatchedRemoteAuditServiceConfiguration configuration,
        ClientContextConfiguration contextConfiguration, BatchAuditPublisher publisher)
    {
        m_Configuration = configuration;
        m_ContextConfiguration = contextConfiguration;
        m_BatchAuditPublisher = publisher;
        m_Timer = new Timer(OnTick, state: null, configuration.PeriodicPostPeriod, configuration.PeriodicPostPeriod);
    }

    public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext,
        string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string entitlementGroupId)
    {
        (string userId, string machineId) = GetIdentificationData(context);

        // The returned count is the batch size after this record, and equality with MaxBatchSize
        // triggers a post; with the default of 100 the 100th queued record sends the batch. The
        // batch grows by only one record per call, so the test is met as the limit is reached.
        if (m_BatchAuditPublisher.EnqueueEntitlement((userId, machineId), context.ContextId,
                pipeContext, requestedEntitlement, hasBeenGranted, entitlementGroupId) == m_Configuration.MaxBatchSize)
        {
            m_BatchAuditPublisher.PostQueue();
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException when either identifier is missing or empty, so no record is
    /// queued; a caller such as the composite audit service logs the exception.
    /// </summary>
    private (string userId, string machineId) GetIdentificationData(IContextProvider context)
    {
        if (!context.TryGetValue(m_ContextConfiguration.UserIdentifierKey, out string userIdentifier) || 
            string.IsNullOrEmpty(userIdentifier))
        {
            throw new KeyNotFoundException($"Key '{m_ContextConfiguration.UserIdentifierKey}' not found in context");
        }

        if (!context.TryGetValue(m_ContextConfiguration.MachineIdentifierKey, out string machineIdentifier) ||
            string.IsNullOrEmpty(machineIdentifier))
        {
            throw new KeyNotFoundException($"Key '{m_ContextConfiguration.MachineIdentifierKey}' not found in context");
        }

        return (userIdentifier, machineIdentifier);
    }

    internal void OnTick(object? obj)
    {
        m_BatchAuditPublisher.PostQueue();
    }

    /// <summary>
    /// The timer is disposed first so ticks stop being scheduled before the publisher flushes its
    /// last batch and disposes its HTTP client.
    /// </summary>
    public void Dispose()
    {
        m_Timer.Dispose();
        m_BatchAuditPublisher.Dispose();
    }


    /// <summary>
    /// Owns the pending batch, the identity it belongs to and the HTTP client; every read or change
    /// of the batch and identity takes m_Lock.
    /// </summary>
    public class BatchAuditPublisher : IDisposable, IAsyncDisposable
    {
        private readonly object m_Lock = new();
        private readonly ILogger<BatchAuditPublisher> m_Logger;
        private readonly HttpClient m_HttpClient;

        private readonly Uri m_RemoteUri;

        private readonly List<EntitlementAudit> m_Batch = new();

        /// <summary>
        /// Starts as a pair of nulls, so the first enqueue always counts as an identity change;
        /// that flush finds an empty batch and returns at once.
        /// </summary>
        private (string userId, string machineId) m_CurrentClientContext;
        private bool m_Disposing;

        public BatchAuditPublisher(ILogger<BatchAuditPublisher> logger,
            HttpClient httpClient, IBatchedRemoteAuditServiceConfiguration configuration)
        {
            m_Logger = logger;
            m_HttpClient = httpClient;

            m_RemoteUri = configuration.RemoteUri;
        }

        public int EnqueueEntitlement((string userId, string machineId) userIdentificationData, Guid contextId,
            IPipeContext pipeContext,
            string requestedEntitlement, bool hasBeenGranted, string entitlementGroupId)
        {
            // Once disposal has begun, records are dropped and 0 is returned without touching the
            // batch.
            if (m_Disposing)
            {
                return 0;
            }

            lock (m_Lock)
            {
                if (!m_CurrentClientContext.Equals(userIdentificationData))
                {
                    //clientContext changed, post the content of the current batch and replace user & machine Id
                    PostQueue();
                    m_CurrentClientContext = userIdentificationData;
                }

                m_Batch.Add(new EntitlementAudit
                {
                    AuditTimestampUtc = DateTime.UtcNow,
                    ContextId = contextId.ToString(),
                    SessionId = pipeContext.SessionId.ToString(),
                    ProtocolVersion = pipeContext.ProtocolVersion?.ToString(),
                    UserAgent = pipeContext.UserAgent,
                    Entitlement = requestedEntitlement,
                    HasBeenGranted = hasBeenGranted,
                    EntitlementGroupId = entitlementGroupId
                });

                return m_Batch.Count;
            }
        }

        /// <summary>
        /// Snapshots and clears the batch inside the lock, then serializes and posts outside it, so
        /// new records can be queued while the request is in flight.
        /// </summary>
        public async Task PostQueue()
        {
            EntitlementAuditBatch batch = new();

            lock (m_Lock)
            {
                if (m_Batch.Count == 0)
                {
                    //nothing to send
                    return;
                }

                // Every record in the snapshot was queued under this identity, because an identity
                // change flushes the batch first.
                batch.ContextInfo = new ClientContext("USER_IDENTIFIER",
                    m_CurrentClientContext.userId, "MACHINE_IDENTIFIER", m_CurrentClientContext.machineId);
                batch.Audits = m_Batch.ToArray();
                m_Batch.Clear();
            }

            try
            {
                using StringContent content =
                    new(SerializeObject(batch), Encoding.UTF8, "application/json");
                // An exception from serializing or sending is caught below, and the snapshot is
                // lost because the batch was already cleared.
                await m_HttpClient.PostAsync(m_RemoteUri, content);
            }
            catch (Exception e)
            {
                m_Logger.LogError(e,
                    "Exception caught while trying to publish entitlement batch to server, discarding this batch");
            }
        }

        #region IDisposable

        /// <summary>
        /// Setting m_Disposing before the final flush stops new records from being queued behind
        /// it; the HTTP client is disposed only after that post finishes.
        /// </summary>
        protected virtual async Task DisposeAsync(bool disposing)
        {
            if (disposing)
            {
                m_Disposing = true;
                //let's try to post whatever's was left in the queue
                await PostQueue();
                m_HttpClient.Dispose();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await DisposeAsync(true);
            GC.SuppressFinalize(this);   
        }

        /// <summary>
        /// Blocks the calling thread until the asynchronous disposal, including the final post,
        /// completes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DisposeAsync(disposing).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it neither flushes the batch nor disposes the HTTP
        /// client.
        /// </summary>
        ~BatchAuditPublisher()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        #endregion
    }
}
