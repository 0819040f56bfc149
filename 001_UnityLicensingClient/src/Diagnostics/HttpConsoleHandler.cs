/*
 * Middle handler in the executors' HTTP chain that reports failures to the console output. A
 * transport error becomes a synthetic 503 response, so callers see a failed status instead of an
 * exception. Statuses below 400 pass through untouched. For error statuses it prints the status
 * line and then the body, using Title and Detail when the body parses as problem details.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Diagnostics
{
    class HttpConsoleHandler : DelegatingHandler
    {
        private readonly TextWriter m_Output;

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
            catch (HttpRequestException ex)
            {
                m_Output.WriteLine($"An error occured while sending request to {request.RequestUri}: {ex.InnerException?.Message ?? ex.Message}");
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }

            // A 302 or 304 returns here without being printed, while a 404 or 500 falls through.
            if (response.IsSuccessStatusCode || (int)response.StatusCode < 400) // successful or redirection status codes
            {
                return response;
            }

            m_Output.WriteLine($"Error [{(int)response.StatusCode:D} {response.ReasonPhrase}] received from: {request.RequestUri}");

            var content = response.Content == null ? null : await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(content))
            {
                return response;
            }

            try
            {
                var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(content);

                // If both fields are blank, for example a JSON object with unrelated keys, the
                // body is printed raw. With title Forbidden and detail No seat, the printed line
                // reads [Forbidden]: No seat.
                if (problemDetails == null ||
                    string.IsNullOrWhiteSpace(problemDetails.Title) &&
                    string.IsNullOrWhiteSpace(problemDetails.Detail))
                {
                    m_Output.WriteLine(content); // not a problem details message, simply output the raw content of response
                }
                else
                {
                    m_Output.WriteLine("[" + problemDetails.Title + "]: " + problemDetails.Detail);
                }
            }
            catch (JsonException)
            {
                m_Output.WriteLine(content);
            }

            // The body is replaced with a string copy of the text read above, keeping its media
            // type, so callers still receive the same content.
            response.Content = new StringContent(content, Encoding.UTF8, response.Content.Headers.ContentType?.MediaType);
            return response;
        }
    }
}
