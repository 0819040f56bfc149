namespace Unity.Licensing.Client.Services;

/// <summary>
/// Polls the floating license server for borrow support and tells connected clients about it.
/// </summary>
internal interface IPeriodicBorrowFeatureStatusService : IDisposable
{
    void Start();
}
