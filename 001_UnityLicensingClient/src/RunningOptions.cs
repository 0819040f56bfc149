namespace Unity.Licensing.Client
{
    /// <summary>
    /// Built once from the command line; a missing cloud environment means production.
    /// </summary>
    public class RunningOptions : IRunningOptions
    {
        const string k_DefaultCloudEnvironment = "production";

        public RunningOptions(bool disableFileWatcher, string cloudEnvironment)
        {
            DisableFileWatcher = disableFileWatcher;
            CurrentEnvironmentInfo = new CloudEnvironmentInfo(cloudEnvironment ?? k_DefaultCloudEnvironment);
        }

        public bool DisableFileWatcher { get; }
        public CloudEnvironmentInfo CurrentEnvironmentInfo { get; }
    }
}
