/*
 * Exposes values of an existing IConfiguration under alias keys. MappedKeyConfigurationSource
 * collects alias mappings through chained AddMapping calls. When the builder builds, the source
 * hands its configuration and mapping dictionary to a MappedKeyConfigurationProvider, which
 * answers a lookup for an alias by reading the original key.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Client.Infrastructure
{
    [ExcludeFromCodeCoverage]
    public class MappedKeyConfigurationSource : IConfigurationSource
    {
        readonly IConfiguration m_SourceConfiguration;

        readonly IDictionary<string, string> m_KeysMapping = new Dictionary<string, string>();

        public MappedKeyConfigurationSource(
            IConfiguration sourceConfiguration)
        {
            m_SourceConfiguration = sourceConfiguration;
        }

        public MappedKeyConfigurationSource AddMapping(string keyFrom, string keyTo)
        {
            // The mapping is stored as alias to original. Mapping the same alias twice throws,
            // because Dictionary.Add rejects duplicate keys.
            m_KeysMapping.Add(keyTo, keyFrom);
            return this;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            // The provider receives this same dictionary instance, so mappings added after Build
            // are visible to it.
            return new MappedKeyConfigurationProvider(m_SourceConfiguration, m_KeysMapping);
        }
    }

    /// <summary>
    /// A configuration provider which is able to provide aliases for a source configuration provider
    /// The key is the alias and the value is the original key name
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class MappedKeyConfigurationProvider : ConfigurationProvider
    {
        readonly IConfiguration m_Data;
        readonly IDictionary<string, string> m_KeysMapping = new Dictionary<string, string>();

        public MappedKeyConfigurationProvider(IConfiguration data, IDictionary<string, string> keysMapping)
        {
            m_Data = data;
            m_KeysMapping = keysMapping;
        }

        public override bool TryGet(string key, out string value)
        {
            // An alias whose original key has no value reports not found. Keys with no mapping
            // fall back to the base provider's own lookup.
            if (m_KeysMapping.TryGetValue(key, out var mappedKey))
            {
                value = m_Data.GetValue<string>(mappedKey);
                return value != null;
            }

            return base.TryGet(key, out value);
        }
    }
}
