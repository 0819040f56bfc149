using Microsoft.Extensions.Logging;

namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Supplies the domain account (DOMAIN\user) of the user running this process; the value is
    /// null when the user is not signed in to a domain.
    /// </summary>
    public class ActiveDirectoryUserIdentityContextProvider : IContextProvider
    {
        public const string ActiveDirectoryUserKey = "ActiveDirectoryUser";

        readonly ILogger<ActiveDirectoryUserIdentityContextProvider> m_Logger;

        public ActiveDirectoryUserIdentityContextProvider(ILogger<ActiveDirectoryUserIdentityContextProvider> logger)
        {
            m_Logger = logger;
        }

        public IEnumerable<string> Keys { get; } = new[] { ActiveDirectoryUserKey };

        public Guid ContextId { get; } = Guid.NewGuid();

        public bool TryGetValue(string key, out string value)
        {
            value = null;
            if (key != ActiveDirectoryUserKey)
            {
                return false;
            }

            try
            {
                var domain = Environment.UserDomainName;
                // A local account reports the machine name as its domain.
                if (!string.IsNullOrEmpty(domain)
                    && !string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    value = domain + "\\" + Environment.UserName;
                }
                else
                {
                    m_Logger.LogInformation("The current user is not signed in to a domain");
                }
            }
            catch (Exception exception)
            {
                m_Logger.LogWarning(exception, "Unable to read the domain user: {Message}", exception.Message);
            }

            return true;
        }
    }
}
