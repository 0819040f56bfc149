/*
 * Wraps an inner HTTP handler to time each request and log how it ended. A debug line is written
 * before sending, an information line with the status code for any response, and a warning with
 * the exception message when the send throws. The sync and async paths share the same three
 * helpers, and the stopwatch returned by LogStart supplies the elapsed milliseconds.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Logs method, address, status and duration of each request; headers and bodies are never
    /// logged. <typeparamref name="T"/> is only the log category.
    /// </summary>
    public class LoggingHttpHandler<T> : DelegatingHandler
    {
        readonly ILogger m_Logger;

        /// <summary>
        /// For the HTTP client factory, which sets the inner handler itself.
        /// </summary>
        public LoggingHttpHandler(ILogger<LoggingHttpHandler<T>> logger)
        {
            // A null logger becomes NullLogger, so the log calls below need no null checks.
            m_Logger = logger ?? (ILogger)NullLogger.Instance;
        }

        public LoggingHttpHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            // This constructor takes no logger, so nothing is logged, although requests still pass
            // through to the inner handler.
            m_Logger = NullLogger.Instance;
        }

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var stopwatch = LogStart(request);
            try
            {
                // A non-success status code does not throw here, so it is logged through LogEnd
                // like any other response.
                var response = base.Send(request, cancellationToken);
                LogEnd(request, response, stopwatch);
                return response;
            }
            catch (Exception e)
            {
                LogFailure(request, e, stopwatch);
                // The bare throw rethrows the original exception with its stack trace after the
                // failure is logged.
                throw;
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var stopwatch = LogStart(request);
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                LogEnd(request, response, stopwatch);
                return response;
            }
            catch (Exception e)
            {
                LogFailure(request, e, stopwatch);
                throw;
            }
        }

        Stopwatch LogStart(HttpRequestMessage request)
        {
            m_Logger.LogDebug("[{Category}] Sending {Method} {Uri}", typeof(T).Name, request.Method, request.RequestUri);
            return Stopwatch.StartNew();
        }

        void LogEnd(HttpRequestMessage request, HttpResponseMessage response, Stopwatch stopwatch)
        {
            // The status code is cast to int, so a not-found response logs as 404 rather than as
            // NotFound.
            m_Logger.LogInformation("[{Category}] {Method} {Uri} responded {StatusCode} in {ElapsedMilliseconds}ms",
                typeof(T).Name, request.Method, request.RequestUri, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
        }

        void LogFailure(HttpRequestMessage request, Exception exception, Stopwatch stopwatch)
        {
            m_Logger.LogWarning("[{Category}] {Method} {Uri} failed after {ElapsedMilliseconds}ms: {Error}",
                typeof(T).Name, request.Method, request.RequestUri, stopwatch.ElapsedMilliseconds, exception.Message);
        }
    }
}
