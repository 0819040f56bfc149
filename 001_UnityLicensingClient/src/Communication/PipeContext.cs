/*
 * Holds per-connection state that describes the client: user agent, protocol version, correlation
 * and session identifiers, organization and project, and an entitlement grant cache. Update
 * records new client details, recomputes the EnablePacl flag and raises OnPipeContextUpdated with
 * the values as strings. TryGetValue and Keys expose three of these fields as a small key-value
 * view under fixed key names.
 */
using System;
using System.Collections.Generic;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    internal class PipeContext : IMutablePipeContext
    {
        public const string LicenseSessionIdKeyName = "GUID";
        public const string OrganizationKeyName = "OrgId";
        public const string ProjectKeyName = "ProjectId";
        /// <summary>
        /// Holds a placeholder until Update is called, so log lines written before then still have
        /// a value.
        /// </summary>
        public string UserAgent { get; private set; } = "UnknownUserAgent";
        public ClientVersion ProtocolVersion { get; private set; }
        public string ExternalCorrelationId { get; set; }
        public string LicenseSessionId { get; set; }
        public string OrgId { get; set; }
        public string ProjectId { private get; set; }
        /// <summary>
        /// Generated once per instance as 32 hex digits without hyphens (format N).
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString("N");

        public bool EnablePacl { get; set; } = false;

        public EntitlementGrantCache EntitlementGrantCache { get; set; } = new();

        public event Action<string, string, string> OnPipeContextUpdated;

        public void Update(ClientVersion protocolVersion, string userAgent, string externalCorrelationId = null)
        {
            // The flag is reset first so that a later Update can turn it off. Example: protocol
            // 1.6.0 or higher enables it; below that it is enabled only when the user agent starts
            // with the prefix checked below.
            EnablePacl = false;

            ProtocolVersion = protocolVersion;

            if (ProtocolVersion >= new ClientVersion(1,6,0))
            {
                EnablePacl = true;
            }
            else if (userAgent.StartsWith("UnityEditor/2020.3"))
            {
                EnablePacl = true;
            }

            UserAgent = userAgent;
            ExternalCorrelationId = externalCorrelationId;

            // Listeners receive the protocol version through ToString, so they get plain strings
            // rather than a ClientVersion.
            OnPipeContextUpdated?.Invoke(protocolVersion.ToString(), userAgent, externalCorrelationId);
        }

        public Guid ContextId { get; }

        /// <summary>
        /// Only the three constant key names are recognized, and they return true even when the
        /// stored value is null; any other key returns false with a null value.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            switch (key)
            {
                case OrganizationKeyName:
                    value = OrgId;
                    return true;

                case ProjectKeyName:
                    value = ProjectId;
                    return true;

                case LicenseSessionIdKeyName:
                    value = LicenseSessionId;
                    return true;

                default:
                    value = null;
                    return false;
            }
        }

        public IEnumerable<string> Keys
        {
            get
            {
                // Yields the same three names that TryGetValue accepts, in a fixed order.
                yield return OrganizationKeyName;
                yield return LicenseSessionIdKeyName;
                yield return ProjectKeyName;
            }
        }
    }
}
