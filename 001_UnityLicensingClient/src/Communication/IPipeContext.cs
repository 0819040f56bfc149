using System;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Identity and protocol state of one pipe connection. It is also a context provider, so its
    /// keyed values can join the entitlement context.
    /// </summary>
    public interface IPipeContext : IContextProvider
    {
        /// <summary>
        /// Random per connection, 32 hex digits.
        /// </summary>
        string SessionId { get; }
        string UserAgent { get; }

        /// <summary>
        /// Null until the client's handshake.
        /// </summary>
        ClientVersion ProtocolVersion { get; }
        string LicenseSessionId { get; }
        bool EnablePacl { get; }
        EntitlementGrantCache EntitlementGrantCache { get; }

        /// <summary>
        /// Raised by a handshake with the protocol version, user agent and external correlation id.
        /// </summary>
        event Action<string, string, string> OnPipeContextUpdated;
    }
}
