/*
 * Runs the entitlement sync command inside an analytics span: it initializes the replication
 * service, replicates once and maps the outcome to an exit code. If initialization fails, the
 * error is both logged and printed, and the method returns ReplicationServiceInitializationFailed
 * before any success flag is set on the span.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Services.Replication;

namespace Unity.Licensing.Client.CommandExecutors;

class SyncEntitlementsCommandExecutor : IExecutor
{
    readonly TextWriter m_Output;
    readonly ILogger<SyncEntitlementsCommandExecutor> m_Logger;
    readonly IReplicationService m_Replicator;

    public SyncEntitlementsCommandExecutor(
        TextWriter output,
        ILogger<SyncEntitlementsCommandExecutor> logger,
        IReplicationService replicationService)
    {
        m_Output = output;
        m_Logger = logger;
        m_Replicator = replicationService;
    }

    public async Task<ExitCode> RunAsync()
    {
        using var span = LicensingClientAnalytics.ClientCliCommandSpan("SyncEntitlements");

        if (!m_Replicator.TryInitialize(out var error))
        {
            m_Logger.LogError(error);
            await m_Output.WriteLineAsync(error);
            return ExitCode.ReplicationServiceInitializationFailed;
        }

        // Replication runs once. A false result is recorded on the span and returned as
        // SyncEntitlementsFailed.
        var success = await m_Replicator.Replicate();
        span.SetIsSuccess(success);

        if (!success)
            return ExitCode.SyncEntitlementsFailed;

        return ExitCode.Success;
    }
}
