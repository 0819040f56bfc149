/*
 * Writes each entitlement audit as one information-level log entry. isLicensedPackage is passed
 * pre-formatted with a trailing comma and left-aligned in seven characters. 'True,' therefore gets
 * two spaces of padding and 'False,' gets one, which keeps the text after it aligned across
 * entries.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit;

public sealed class LoggerAuditService : IAuditService
{
    private readonly ILogger<LoggerAuditService> m_AuditLogger;

    public LoggerAuditService(ILogger<LoggerAuditService> auditLogger)
    {
        m_AuditLogger = auditLogger;
    }

    public void AuditEntitlementRequest(IContextProvider context,
        IPipeContext pipeContext,
        string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string entitlementGroupId)
    {
        m_AuditLogger.LogInformation(
            "User Agent: [{UserAgent}], Protocol version: [{IpcProtocolVersion}], Session Id: [{IpcSessionId}], Licensed Package: {IsLicensedPackage,-7}Entitlement requested: [{RequestedEntitlement}], Result: [granted: {HasBeenGranted}, group: {EntitlementGroupId}]",
            pipeContext.UserAgent, pipeContext.ProtocolVersion, pipeContext.SessionId,
            $"{isLicensedPackage},", requestedEntitlement, hasBeenGranted, entitlementGroupId);
    }
}
