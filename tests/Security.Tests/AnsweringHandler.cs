/*
 * Acts as a test HTTP handler that makes no network call: it logs each request and then answers it
 * at once with the given function. The test reads the same Requests list, so additions and counts
 * lock on the list itself in case requests are sent from several threads.
 */
using System.Net;
using System.Text;

namespace Security.Tests;

/// <summary>
/// Answers each request with the given function and records it as "METHOD path", followed by its
/// Authorization header where asked.
/// </summary>
sealed class AnsweringHandler : HttpMessageHandler
{
    readonly Func<HttpRequestMessage, HttpResponseMessage> m_Answer;
    readonly bool m_RecordAuthorization;
    public List<string> Requests { get; } = new();

    public AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer, bool recordAuthorization = false)
    {
        m_Answer = answer;
        m_RecordAuthorization = recordAuthorization;
    }

    /// <summary>
    /// A null body leaves Content null. The int cast lets tests pass raw codes such as 410 or 422.
    /// </summary>
    public static HttpResponseMessage Reply(int status, string mediaType = null, string body = null)
        => new((HttpStatusCode)status) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, mediaType) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Requests)
        {
            // Produces entries like "GET /licenses/v1/seats Bearer tok". The query string is
            // dropped because only AbsolutePath is used, and a request with no Authorization
            // header ends in a trailing space.
            Requests.Add($"{request.Method} {request.RequestUri!.AbsolutePath}" + (m_RecordAuthorization ? $" {request.Headers.Authorization}" : ""));
        }
        return Task.FromResult(m_Answer(request));
    }

    public int Count(string request)
    {
        lock (Requests)
        {
            return Requests.Count(x => x == request);
        }
    }
}
