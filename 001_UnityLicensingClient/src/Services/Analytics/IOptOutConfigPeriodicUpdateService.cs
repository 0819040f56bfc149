namespace Unity.Licensing.Client.Services.Analytics;

/// <summary>
/// Keeps the analytics opt-out configuration value in line with the user's choice.
/// </summary>
public interface IOptOutConfigPeriodicUpdateService : IDisposable
{
    void Start();
}
