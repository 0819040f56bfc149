namespace Unity.Licensing.Client
{
    /// <summary>
    /// Options of this run that services read after start-up.
    /// </summary>
    public interface IRunningOptions
    {
        bool DisableFileWatcher { get; }
        CloudEnvironmentInfo CurrentEnvironmentInfo { get; }
    }
}
