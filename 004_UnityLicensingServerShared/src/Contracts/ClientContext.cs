/*
 * Holds the key/value context a client sends and the names of the keys that carry its user and
 * machine identifiers. The EntitlementContext setter picks a backing dictionary and a read-only
 * view over it, and the internal AddContext and RemoveContext then edit that dictionary. IsValid
 * guards the two identifier getters, and Newtonsoft.Json skips all three derived properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace Unity.Licensing.Server.Shared.Contracts
{
    public class ClientContext
    {
        public IReadOnlyDictionary<string, string> EntitlementContext
        {
            get => m_ReadonlyEntitlementContext;
            set
            {
                // An incoming writable IDictionary is kept by reference, so AddContext and
                // RemoveContext write into the caller's dictionary; read-only maps, such as another
                // context's EntitlementContext, are copied. Null becomes an empty dictionary.
                m_EntitlementContext = value is IDictionary<string, string> { IsReadOnly: false } writable
                    ? writable
                    : new Dictionary<string, string>(value ?? Enumerable.Empty<KeyValuePair<string, string>>());
                // The wrapper is a live view, not a copy, so later AddContext and RemoveContext
                // calls show through the EntitlementContext getter.
                m_ReadonlyEntitlementContext = new ReadOnlyDictionary<string, string>(m_EntitlementContext);
            }
        }

        IReadOnlyDictionary<string, string> m_ReadonlyEntitlementContext { get; set; }

        IDictionary<string, string> m_EntitlementContext { get; set; }


        internal bool RemoveContext(string contextKey)
        {
            return m_EntitlementContext.Remove(contextKey);
        }

        internal void AddContext(string contextKey, string contextValue)
        {
            m_EntitlementContext[contextKey] = contextValue;
        }

        public string UserIdentifierKey { get; set; }

        public string MachineIdentifierKey { get; set; }

        /// <summary>
        /// Returns null instead of throwing when the context is invalid, because IsValid has
        /// already confirmed that the key is present.
        /// </summary>
        [JsonIgnore]
        public string UserIdentifier => this.IsValid ? EntitlementContext[UserIdentifierKey] : null;

        [JsonIgnore]
        public string MachineIdentifier => this.IsValid ? EntitlementContext[MachineIdentifierKey] : null;

        public ClientContext()
        {

        }
        /// <summary>
        /// The two keys go in through a collection initializer, so identical key names throw
        /// ArgumentException here.
        /// </summary>
        public ClientContext(string userIdentifierKey, string userIdentifierValue, string machineIdentifierKey, string machineIdentifierValue)
        {
            UserIdentifierKey = userIdentifierKey;
            MachineIdentifierKey = machineIdentifierKey;
            EntitlementContext = new Dictionary<string, string>()
            {
                { userIdentifierKey, userIdentifierValue },
                { machineIdentifierKey, machineIdentifierValue }
            };
        } 
        
        /// <summary>
        /// Copies keyValues into a fresh writable dictionary, so later internal edits never touch
        /// the caller's map; a null keyValues throws.
        /// </summary>
        public ClientContext(string userIdentifierKey, string machineIdentifierKey, IDictionary<string, string> keyValues)
        {
            UserIdentifierKey = userIdentifierKey;
            MachineIdentifierKey = machineIdentifierKey;
            EntitlementContext = new Dictionary<string, string>(keyValues);
        }

        /// <summary>
        /// Key names are compared ignoring case, so keys "User" and "user" make the context
        /// invalid; a missing key or a blank value also gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsValid =>
            EntitlementContext != null &&
            EntitlementContext.Count > 0 &&
            !string.IsNullOrWhiteSpace(UserIdentifierKey) &&
            !string.IsNullOrWhiteSpace(MachineIdentifierKey) &&
            string.Compare(UserIdentifierKey, MachineIdentifierKey, StringComparison.OrdinalIgnoreCase) != 0 &&
            EntitlementContext.TryGetValue(UserIdentifierKey, out var userValue) &&
            !string.IsNullOrWhiteSpace(userValue) &&
            EntitlementContext.TryGetValue(MachineIdentifierKey, out var machineValue) &&
            !string.IsNullOrWhiteSpace(machineValue);

        /// <summary>
        /// For entries u=a and m=b this gives "[u=a, m=b]"; with no dictionary set it gives "[]".
        /// </summary>
        public override string ToString() => $"[{string.Join(", ", EntitlementContext?.Select(kv => $"{kv.Key}={kv.Value}") ?? Array.Empty<string>())}]";
    }
}
