/*
 * Fans each entitlement audit out to the given audit services in order. An exception from one
 * service is logged and the remaining services still run, so one failing service does not stop the
 * rest. With no services the call does nothing.
 */
using System;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit;

public class CompositeAuditService : IAuditService
{
    private readonly IAuditService[] m_Services;
    private readonly ILogger<CompositeAuditService> m_Logger;

    public CompositeAuditService(ILogger<CompositeAuditService> logger, params IAuditService[] services)
    {
        m_Services = services;
        m_Logger = logger;
    }

    public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext,
        string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string entitlementGroupId)
    {
        foreach (var service in m_Services)
        {
            try
            {
                service.AuditEntitlementRequest(context, pipeContext, requestedEntitlement, isLicensedPackage, hasBeenGranted,
                    entitlementGroupId);
            }
            catch (Exception e)
            {
                m_Logger.LogError(e, "Exception caught while auditing entitlement");
            }
        }
    }
}
