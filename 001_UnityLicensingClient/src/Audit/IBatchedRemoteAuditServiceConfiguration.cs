/*
 * Read-only settings: optional remote address, largest batch size, and posting period.
 */
using System;

namespace Unity.Licensing.Client.Audit;

public interface IBatchedRemoteAuditServiceConfiguration
{
    Uri? RemoteUri { get; }
    int MaxBatchSize { get; }
    TimeSpan PeriodicPostPeriod { get; }
}
