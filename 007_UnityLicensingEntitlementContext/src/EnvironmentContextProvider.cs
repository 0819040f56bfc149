/*
 * Answers a single key with the name of the operating system user that runs this process.
 */
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Supplies the name of the operating system user running this process.
    /// </summary>
    public class EnvironmentContextProvider : IContextProvider
    {
        public const string EnvironmentUserKey = "EnvironmentUser";

        readonly ILogger<EnvironmentContextProvider> m_Logger;

        public EnvironmentContextProvider(ILogger<EnvironmentContextProvider> logger)
        {
            m_Logger = logger;
        }

        public IEnumerable<string> Keys { get; } = new[] { EnvironmentUserKey };

        public Guid ContextId { get; } = Guid.NewGuid();

        public bool TryGetValue(string key, out string value)
        {
            value = null;
            // Any other key returns false, letting a composite ask its next child.
            if (key != EnvironmentUserKey)
            {
                return false;
            }

            try
            {
                value = Environment.UserName;
            }
            catch (Exception exception)
            {
                // A failed read is only logged: the key still reports true with a null value, as
                // the context interface allows for unavailable values.
                m_Logger.LogWarning(exception, "Unable to read the environment user name: {Message}", exception.Message);
            }

            return true;
        }
    }
}
