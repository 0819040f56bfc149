using System;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Audit;

public class BatchedRemoteAuditServiceConfiguration : IBatchedRemoteAuditServiceConfiguration
{

    public BatchedRemoteAuditServiceConfiguration(IServicesConfiguration configuration)
    {
        Uri? parsedUrl = null;
        IsValid = configuration.TryGetConfiguration<string>("RemoteAuditPublisherEntitlementBaseUrl", out var entitlementBaseUrlRaw) && 
                    CommonUtils.TryGetValidServiceUrl(entitlementBaseUrlRaw, out parsedUrl) && 
                    Uri.TryCreate($"{parsedUrl.AbsoluteUri.TrimEnd('/')}/v1/audit/entitlements", UriKind.Absolute, out parsedUrl);

        // RemoteUri stays null when IsValid is false.
        if (IsValid)
        {
            RemoteUri = parsedUrl!;
        }

        // If no values are configured, batches hold 100 entries and are posted every 10 seconds.
        MaxBatchSize = configuration.GetConfigurationOrDefault("RemoteAuditPublisherMaxBatchSize", 100);
        PeriodicPostPeriod = configuration.GetConfigurationOrDefault("RemoteAuditPublisherAutomaticPostPeriod", TimeSpan.FromSeconds(10));
    }

    public bool IsValid { get; }
    public Uri? RemoteUri { get; }
    public int MaxBatchSize { get; }
    public TimeSpan PeriodicPostPeriod { get; }
}
