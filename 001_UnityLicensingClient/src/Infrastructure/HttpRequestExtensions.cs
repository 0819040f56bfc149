using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Unity.Licensing.Infrastructure
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Appends a path segment to the builder's path with exactly one slash between them.
        /// </summary>
        public static UriBuilder SetOrAppendPath(this UriBuilder builder, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return builder;
            }

            var basePath = builder.Path ?? string.Empty;
            builder.Path = basePath.TrimEnd('/') + "/" + path.TrimStart('/');
            return builder;
        }

        /// <summary>
        /// Serializes the payload as the JSON body of the request; a null payload leaves no body.
        /// </summary>
        public static Task SetJsonContent(this HttpRequestMessage request, object payload)
        {
            if (payload != null)
            {
                var json = JsonConvert.SerializeObject(payload);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the stream as a text/xml body; a null stream leaves no body.
        /// </summary>
        public static void SetXmlContent(this HttpRequestMessage request, Stream payload)
        {
            if (payload == null)
            {
                return;
            }

            var content = new StreamContent(payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            request.Content = content;
        }
    }
}
