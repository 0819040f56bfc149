/*
 * Tests floating-license behaviour with the server base URL pointed at loopback and the typed
 * floating and replication clients answered by one scripted handler, so Requests records the
 * traffic of both. The tests cover how borrow refusals become exit codes or results, lease renewal
 * that ends in 410 Gone, and parsing of the borrow-information header. They also cover the order
 * in which cached remote settings, the services configuration file and environment variables
 * override one another.
 */
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Server.Shared.Contracts;
using Xunit;
using static Security.Tests.AnsweringHandler;

namespace Security.Tests;

/// <summary>
/// Floating licensing rules, through the services as the program's own DI joins them; the
/// floating server's answers come from a handler given to the typed floating and replication clients.
/// </summary>
public class FloatingRuleTests
{
    /// <summary>
    /// The refusal message "Conflict - no seats" is built from this problem body's title and
    /// detail.
    /// </summary>
    const string k_Refusal = "{\"title\":\"Conflict\",\"detail\":\"no seats\",\"status\":409}";

    static ServiceProvider Build(TestHome home, Options options, AnsweringHandler handler, TextWriter output = null)
    {
        home.Set("UNITY_LICENSING_SERVER_BASE_URL", "http://127.0.0.1:9/");
        var services = new ServiceCollection().ConfigureServices(options, output ?? TextWriter.Null);
        services.AddHttpClient<IFloatingLicensingService, FloatingLicensingService>().ConfigurePrimaryHttpMessageHandler(() => handler);
        services.AddHttpClient<IReplicationService, ReplicationService>().ConfigurePrimaryHttpMessageHandler(() => handler);
        return services.BuildServiceProvider();
    }

    [Theory]
    [InlineData(404, ExitCode.LicenseBorrowNotSupported)]
    [InlineData(403, ExitCode.LicenseBorrowNotAllowed)]
    [InlineData(412, ExitCode.UnknownError)]
    [InlineData(200, ExitCode.LicenseBorrowFailed)]
    public async Task RefusedBorrow_ExitsWithTheCodeOfItsFailure(int borrowCheckStatus, ExitCode expected)
    {
        using var home = new TestHome();
        var handler = new AnsweringHandler(request => request.Method == HttpMethod.Head
            ? Reply(borrowCheckStatus)
            : Reply(409, "application/problem+json", k_Refusal));
        using var provider = Build(home, new Options { BorrowLicense = 3 }, handler);

        var exitCode = await provider.GetRequiredService<IExecutor>().RunAsync();

        Assert.Equal(expected, exitCode);
        Assert.NotEmpty(handler.Requests);
    }

    [Fact]
    public async Task RenewAnsweredGone_EndsTheLease_SoTheNextEnsureAcquiresAnother()
    {
        using var home = new TestHome();
        home.Set("TMPDIR", home.Path);
        // The first lease has already expired, so its renewal is due at once; the second one is not.
        var leases = new Queue<(string Token, DateTime Expiry)>(new[] { (Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddHours(-1)), (Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddHours(1)) });
        string NextLease()
        {
            var (token, expiry) = leases.Dequeue();
            return $"{{\"state\":\"Acquired\",\"leaseToken\":\"{token}\",\"expirationTime\":\"{expiry:O}\"}}";
        }
        // Acquisition POSTs get the next lease, every PUT (the renewal) gets 410 Gone, the sync
        // POST gets an empty list, and everything else gets 200.
        var handler = new AnsweringHandler(request => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/v1/license/floating") => Reply(200, "application/json", NextLease()),
            ("PUT", _) => Reply(410),
            ("POST", "/v2/license/sync") => Reply(200, "application/json", "[]"),
            _ => Reply(200)
        });
        using var provider = Build(home, new Options { DisableFileWatcher = true }, handler);
        var orchestrator = (LicensingOrchestrator)provider.GetRequiredService<ILicensingOrchestrator>();
        // The orchestrator must be initialized before EnsureLicense.
        Assert.True(orchestrator.TryInitialize(out var error), error);

        await orchestrator.EnsureLicense();
        var first = orchestrator.TrackedLeasesByToken.Values.Single();
        // This waits up to 5 s for the background renewal of the expired lease to hit 410.
        // SpinUntil does not fail on timeout; the assertions below do.
        SpinWait.SpinUntil(() => first.TrackingState == LicenseLeaseState.NotActivated, TimeSpan.FromSeconds(5));
        await orchestrator.EnsureLicense();

        Assert.Equal(LicenseLeaseState.NotActivated, first.TrackingState);
        Assert.False(first.IsActive);
        // Exactly one renewal per ended lease, and a second acquisition show that the second
        // EnsureLicense took a new lease instead of reusing the ended one.
        Assert.Equal(1, handler.Count("PUT /v1/license/floating/" + first.Lease.LeaseToken));
        Assert.Equal(2, handler.Count("POST /v1/license/floating"));
        Assert.Contains(orchestrator.TrackedLeasesByToken.Values, lease => lease.IsActive);
    }

    [Theory]
    [InlineData(409, "application/problem+json", k_Refusal, 409, "Conflict - no seats")]
    [InlineData(404, "application/problem+json", k_Refusal, 502, "Conflict - no seats")]
    [InlineData(403, "text/plain", "forbidden", 403, "Could not acquire borrow lease.")]
    public async Task RefusedBorrow_ForwardsOnlyKnownCodes(int status, string mediaType, string body, int code, string message)
    {
        using var home = new TestHome();
        var handler = new AnsweringHandler(_ => Reply(status, mediaType, body));
        using var provider = Build(home, new Options { DisableFileWatcher = true }, handler);
        var orchestrator = provider.GetRequiredService<ILicensingOrchestrator>();
        Assert.True(orchestrator.TryInitialize(out var error), error);

        var borrowed = await orchestrator.BorrowLicenseLease(3);

        Assert.Equal((false, code, message), (borrowed.Success, borrowed.Code, borrowed.Error));
    }

    [Theory]
    [InlineData(200, null, true, 30)]
    [InlineData(200, " ", true, 0)]
    [InlineData(200, "{\"MaxBorrowDurationDays\":{\"editor\":14,\"old\":-1,\"build\":7}}", true, 7)]
    [InlineData(200, "{\"MaxBorrowDurationDays\":{\"editor\":-1}}", true, 0)]
    [InlineData(200, "not json", true, 0)]
    [InlineData(403, "{\"MaxBorrowDurationDays\":{\"editor\":14}}", false, 0)]
    public async Task BorrowStatusHeader_GivesTheMaximumDays(int status, string header, bool success, int days)
    {
        using var home = new TestHome();
        var handler = new AnsweringHandler(_ =>
        {
            var response = Reply(status);
            if (header != null)
            {
                response.Headers.TryAddWithoutValidation("Unity-BorrowInformation", header);
            }
            return response;
        });
        using var provider = Build(home, new Options { BorrowLicense = 3 }, handler);
        var service = provider.GetRequiredService<IFloatingLicensingService>();
        // The service is used without the orchestrator, so it is initialized directly here.
        Assert.True(service.TryInitialize(out var error), error);

        var maximum = await service.CheckBorrowSupportAndMaxDuration();

        Assert.Equal((success, days), (maximum.Success, maximum.Value));
    }

    [Theory]
    [InlineData(false, "file")]
    [InlineData(true, "remote")]
    public void ConfigurationLayers_OverrideInTheDocumentedOrder(bool servicesFileMalformed, string fromFile)
    {
        using var home = new TestHome();
        var cached = UnityPaths.GetCachedRemoteServicesConfigurationFilePath("production");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // licensingServiceBaseUrl in this cached remote file is the value that the final assertion
        // expects.
        File.WriteAllText(cached, "{\"a\":\"remote\",\"b\":\"remote\",\"c\":\"remote\",\"licensingServiceBaseUrl\":\"http://127.0.0.1:7/\"}");
        Directory.CreateDirectory(Path.GetDirectoryName(UnityPaths.ServicesConfigurationFile)!);
        File.WriteAllText(UnityPaths.ServicesConfigurationFile, servicesFileMalformed ? "{ \"b\": " : "{\"b\":\"file\",\"c\":\"file\"}");
        home.Set("UNITY_LICENSING_c", "environment");
        home.Set("UNITY_LICENSING_currentEnvironment", "staging");
        home.Set("UNITY_LICENSING_licensingDisableAnalytics", "false");
        using var provider = Build(home, new Options { SyncEntitlements = true }, new AnsweringHandler(_ => Reply(200)));
        // An unparsable server URL is set after the build but before LicensingServiceConfiguration
        // is resolved, and it gives way to the configured key.
        home.Set("UNITY_LICENSING_SERVER_BASE_URL", "not a url");
        var configuration = provider.GetRequiredService<IServicesConfiguration>();

        string Value(string key) => configuration.TryGetConfiguration<string>(key, out var value) ? value : null;

        Assert.Equal(("remote", fromFile, "environment"), (Value("a"), Value("b"), Value("c")));
        Assert.Equal(("production", "true"), (Value("currentEnvironment"), Value("licensingDisableAnalytics")));
        // An invalid server URL from the environment falls back to the configured key.
        Assert.Equal(new Uri("http://127.0.0.1:7/"), provider.GetRequiredService<LicensingServiceConfiguration>().LicensingServiceBaseUrl);
    }
}
