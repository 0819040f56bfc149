using System.Reflection;

namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    /// Constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Logging repository.
        /// </summary>
        public static readonly Assembly LoggingRepository = Assembly.GetAssembly(typeof(Constants));

        /// <summary>
        /// Audits logging repository.
        /// </summary>
        public static readonly Assembly AuditsLoggingRepository = LoggingRepository;
    }
}
