/*
 * Turns messages into JSON bytes with camel-case names and no null properties, and turns bytes
 * back into typed messages. The message type comes from the "messageType" field, looked up in a
 * name-to-type map. The map holds fixed entries first, then every concrete Message class under its
 * own class name. Setting Version rebuilds the map.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;using Newtonsoft.Json.Serialization;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication
{
    internal class JsonSerializer : ISerializer
    {
        /// <summary>
        /// Camel case makes the MessageType property appear as "messageType", which is the field
        /// name Deserialize looks for.
        /// </summary>
        private static readonly JsonSerializerSettings k_JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        private string m_Version;
        private IDictionary<string, Type> m_MessageTypeMap = new Dictionary<string, Type>();

        public JsonSerializer()
        {
            Version = IpcConst.ProtocolVersion;
            Encoding = IpcConst.ByteEncoding;
        }

        public Encoding Encoding { get; set; }

        public string Version
        {
            get => m_Version;
            // Rebuilding the map discards types added through RegisterMessageType, so register
            // only after any Version change.
            set
            {
                m_Version = value;
                InitializeVersion();
            }
        }

        private void InitializeVersion()
        {
            m_MessageTypeMap = new Dictionary<string, Type>
            {
                { HandshakeRequest.RequestMessageType, typeof(HandshakeRequest) },
                { ApiException.MessageType, typeof(Response) },
                { HandshakeResponse.ResponseMessageType, typeof(HandshakeResponse) },
                { EntitlementsRequest.RequestMessageType, typeof(EntitlementsRequest) },
                { EntitlementsResponse.ResponseMessageType, typeof(EntitlementsResponse) },
                { AccessTokenRequest.RequestMessageType, typeof(AccessTokenRequest) },
                { UpdateLicenseRequest.RequestMessageType, typeof(UpdateLicenseRequest) },
            };

            // Every other concrete message is known by its class name, which is its MessageType.
            foreach (var type in typeof(Message).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Message).IsAssignableFrom(t)))
                m_MessageTypeMap.TryAdd(type.Name, type);
        }

        /// <summary>
        /// Overwrites any existing entry, including the fixed ones and the class-name ones.
        /// </summary>
        internal void RegisterMessageType<T>(string messageTypeName) => m_MessageTypeMap[messageTypeName] = typeof(T);

        public byte[] Serialize<T>(T obj)
        {
            var json = JsonConvert.SerializeObject(obj, k_JsonSettings);
            return Encoding.GetBytes(json);
        }

        public object Deserialize(byte[] bytes, int index, int length)
        {
            // The bytes must hold exactly one JSON object. Invalid JSON or a non-object makes
            // Parse throw.
            var jObject = JObject.Parse(Encoding.GetString(bytes, index, length));
            var messageType = jObject.GetValue("messageType").Value<string>();
            // A name not in the map, or a null name, ends in InvalidOperationException, not a null
            // result.
            if (messageType != null && m_MessageTypeMap.TryGetValue(messageType, out var actualMessageType))
                return jObject.ToObject(actualMessageType);

            throw new InvalidOperationException($"Unsuported messageType: {messageType} in version {Version}");
        }
    }
}
