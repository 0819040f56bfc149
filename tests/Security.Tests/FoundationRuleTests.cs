/*
 * Checks two analytics rules through the program's real dependency injection. The first rule is
 * that the HTTP export sends only events that have a schema, and only that schema's fields. The
 * second is that the process span records the run's exit code. Build parses arguments with the
 * real parser and lets the program register its services. It can also swap the primary handler of
 * one named HTTP client for Capture, so the export's posts are recorded instead of leaving the
 * machine.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Rules of the first-commit parts the jobs rest on: the analytics event schemas, through the
/// program's own DI.
/// </summary>
public class FoundationRuleTests
{
    /// <summary>
    /// Records each outgoing request as its body text, or as the URI path when it has no body, and
    /// answers every request with 200 OK.
    /// </summary>
    sealed class Capture : HttpMessageHandler
    {
        public List<string> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.Content == null ? request.RequestUri!.AbsolutePath : await request.Content.ReadAsStringAsync(ct));
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK);
        }
    }

    static ServiceProvider Build(Capture capture, string httpClient, params string[] args)
    {
        // The cast assumes the arguments parse: a NotParsed result makes it throw
        // InvalidCastException. AllowMultiInstance lets an option be given more than once.
        var options = ((Parsed<Options>)new Parser(s => s.AllowMultiInstance = true).ParseArguments<Options>(args)).Value;
        var services = Unity.Licensing.Client.DependencyInjection.ConfigureServices(new ServiceCollection(), options, TextWriter.Null);
        if (capture != null)
        {
            // This configuration runs after the program's own for the same client name, so Capture
            // ends up as the primary handler of that client.
            services.AddHttpClient(httpClient).ConfigurePrimaryHttpMessageHandler(() => capture);
        }
        return services.BuildServiceProvider();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnalyticsExport_SendsOnlyEventsWithASchema_AndOnlyTheirSchemaFields(bool enabled)
    {
        using var home = new TestHome();
        // Only the enabled case clears TestingEnvironment. The disabled case expects nothing from
        // this operation to be sent.
        if (enabled)
        {
            home.Set("TestingEnvironment", null);
        }
        home.Set("UNITY_LICENSING_analyticsExportUrl", "http://127.0.0.1:9/events");
        var capture = new Capture();
        // A fresh GUID lets the assertions pick out this run's event from anything else the sink
        // sent.
        var operation = "op-" + Guid.NewGuid();
        using (var provider = Build(capture, "HttpAnalyticsSink", "--showContext"))
        {
            var service = provider.InitAnalytics();

            using (var span = new ClientCliCommandSpan(operation))
            {
                // The tag is outside the event schema, and the key check below fails if it reaches
                // the export. Activity is null when no listener samples the span, hence the ?.
                span.Activity?.SetTag("secret", "outside the schema");
            }
            // An event type without a schema, started and stopped at once. It must never appear in
            // any captured batch.
            AnalyticService.StartActivity("licensing.client.noSchema.v1")?.Dispose();
            await service.ForceFlush(5000);
        }

        // Each captured body is JSON with an items array, and items from all requests are merged
        // into one list.
        var items = capture.Requests.SelectMany(body => JsonNode.Parse(body)!["items"]!.AsArray()).ToList();
        Assert.DoesNotContain(items, item => (string)item!["type"] == "licensing.client.noSchema.v1");
        var sent = items.Where(item => (string)item!["msg"]!["operation"] == operation).ToList();
        if (!enabled)
        {
            Assert.Empty(sent);
            return;
        }
        var msg = Assert.Single(sent)!["msg"]!.AsObject();
        Assert.Equal(ClientCliCommandSpan.EventTypeName, (string)sent[0]!["type"]);
        // Every key sent in msg must be a schema key, so a leaked tag such as secret fails here.
        Assert.All(msg.Select(p => p.Key), key => Assert.Contains(key, ClientCliCommandSpan.EventSchema.Keys));
        Assert.Equal(("clientCommandLine", false), ((string)msg["productAgent"], (bool)msg["isSuccess"]!));
    }

    [Fact]
    public void ClientRunningSpan_RecordsTheExitCodeOfTheRun()
    {
        using var home = new TestHome();
        home.Set("UNITY_LICENSING_servicesConfigBaseUrl", "http://127.0.0.1:9/config");
        var recorded = new List<object>();
        // Sampling with AllData records tags on every Licensing.Client activity, whether or not
        // the export is on. Only the exitCode of stopped process spans is kept.
        using var listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "Licensing.Client",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = activity =>
            {
                if (activity.OperationName == ClientProcessSpan.EventTypeName)
                {
                    recorded.Add(activity.GetTagItem("exitCode"));
                }
            }
        };
        ActivitySource.AddActivityListener(listener);

        var (exitCode, _) = TestHome.Run("--showContext");

        Assert.Equal((int)ExitCode.Success, exitCode);
        // Assert.Single also proves exactly one process span stopped during the run. Equal
        // compares the boxed tag, so it must be an int.
        Assert.Equal(exitCode, Assert.Single(recorded));
    }
}
