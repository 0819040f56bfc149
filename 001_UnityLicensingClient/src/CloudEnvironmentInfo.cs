namespace Unity.Licensing.Client
{
    /// <summary>
    /// Splits an environment such as "production-china" into its base name ("production") and
    /// its extension ("china"). A value without separator has an empty extension.
    /// </summary>
    public class CloudEnvironmentInfo
    {
        const char k_Separator = '-';

        public CloudEnvironmentInfo(string environment)
        {
            FullName = environment;
            var separatorIndex = environment.IndexOf(k_Separator);
            Name = separatorIndex < 0 ? environment : environment.Substring(0, separatorIndex);
            Extension = separatorIndex < 0 ? string.Empty : environment.Substring(separatorIndex + 1);
        }

        public string FullName { get; }
        public string Name { get; }
        public string Extension { get; }
    }
}
