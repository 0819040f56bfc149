using Unity.Licensing.Client.Communication;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// Keeps the floating and borrow leases of this process in step with the editors connected to it
/// and with the entitlement resolver.
/// </summary>
internal interface ILicensingOrchestrator : IDisposable
{
    bool TryInitialize(out string errorMessage);
    bool IsFloatingLicensingEnabled { get; }
    void OnClientConnected(object sender, IPipeHandler pipeHandler);
    void OnClientDisconnected(object sender, IPipeHandler pipeHandler);
    Task<Result> UpdateFloatingLicense(IPipeContext pipeContext, CancellationToken ct = default);
    bool TryReturnLicense(string sessionId, CancellationToken ct = default);
    bool TryReturnBorrowLicense(string leaseToken, out string errorMessage, CancellationToken ct = default);
    Task<Result> EnsureLicense(CancellationToken ct = default);
    Task<ResultWithCode<Server.Shared.Contracts.LicenseLease>> BorrowLicenseLease(int days, CancellationToken ct = default);
    bool TryUpdateResolver(out string errorMessage);
}
