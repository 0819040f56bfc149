/*
 * Serializes requests to, and parses responses from, JSON with Newtonsoft.Json, omitting null
 * properties.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Unity.Licensing.Client.Services
{
    public static class HttpExtensions
    {
        private const string k_ApplicationJsonContentType = "application/json";
        private const string k_ApplicationProblemJsonContentType = "application/problem+json";

        /// <summary>
        /// Applied both ways: nulls are left out when writing, and JSON nulls are skipped when
        /// reading, so those properties keep their defaults.
        /// </summary>
        private static readonly JsonSerializerSettings k_JsonSettings = new() { NullValueHandling = NullValueHandling.Ignore };

        private static readonly HashSet<string?> k_SupportedTypes = new() { k_ApplicationJsonContentType, k_ApplicationProblemJsonContentType };

        public static HttpContent CreateJsonRequestContent<TRequest>(TRequest request)
        {
            return new StringContent(JsonConvert.SerializeObject(request, k_JsonSettings), Encoding.UTF8, k_ApplicationJsonContentType);
        }

        public static async Task<TResponse?> ReadAsAsync<TResponse>(this HttpContent content, CancellationToken ct = default)
        where TResponse : class
        {
            // Gives null instead of throwing for a missing body or a media type other than the two
            // JSON ones. MediaType excludes parameters, so "application/json; charset=utf-8" is
            // accepted, while "text/html" yields null.
            if (content == null || !k_SupportedTypes.Contains(content.Headers.ContentType?.MediaType))
            {
                return default(TResponse);
            }

            return JsonConvert.DeserializeObject<TResponse>(await content.ReadAsStringAsync(ct), k_JsonSettings);
        }
    }
}
