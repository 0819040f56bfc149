/*
 * Sits in an HttpClient handler chain and writes transport failures and error responses to the
 * supplied writer, while still handing a response back to the caller. An HttpRequestException
 * becomes a 503 response, and responses of 400 and above are logged with their body. That body is
 * then reattached so the caller can still read it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.CommandExecutors
{
    class HttpConsoleHandler : DelegatingHandler
    {
        private readonly TextWriter m_Output;

        /// <summary>
        /// With this constructor, an inner handler must be assigned before the handler is used, as
        /// DelegatingHandler requires.
        /// </summary>
        public HttpConsoleHandler(TextWriter output)
        {
            m_Output = output;
        }

        public HttpConsoleHandler(TextWriter output, HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            m_Output = output;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException e)
            {
                // The inner exception's message is preferred when present. The returned 503 has no
                // content and turns the failure into a status the caller can inspect; other
                // exception types, such as cancellation, propagate unchanged.
                m_Output.WriteLine($"An error occurred while sending request to {request.RequestUri}: {e.InnerException?.Message ?? e.Message}");
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }

            // Any status below 400 passes untouched, including informational and redirect codes;
            // the success check is already covered by this bound.
            if (response.IsSuccessStatusCode || (int)response.StatusCode < 400)
            {
                return response;
            }

            m_Output.WriteLine($"Error [{response.StatusCode:D} {response.ReasonPhrase}] received from: {request.RequestUri}");
            if (response.Content != null)
            {
                var content = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrWhiteSpace(content))
                {
                    try
                    {
                        // Printed as problem details only when the body parses and has a non-blank
                        // title; otherwise the raw text is printed.
                        var problem = JsonConvert.DeserializeObject<ProblemDetails>(content);
                        if (problem != null && !string.IsNullOrWhiteSpace(problem.Title))
                        {
                            m_Output.WriteLine($"[{problem}]");
                        }
                        else
                        {
                            m_Output.WriteLine(content);
                        }
                    }
                    catch (JsonException)
                    {
                        m_Output.WriteLine(content);
                    }

                    // The body is replaced with a string copy so the caller can read it after it
                    // was read here; the media type is kept and the charset becomes UTF-8.
                    response.Content = new StringContent(content, Encoding.UTF8, response.Content.Headers.ContentType?.MediaType);
                }
            }
            return response;
        }
    }
}
