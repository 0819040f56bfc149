using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.Platform.FileSystem;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Rules of the first-commit parts the jobs rest on (issue 2): the Linux system values, the
/// analytics event schemas and the ULF result railway, through the program's own DI.
/// </summary>
public class FoundationRuleTests
{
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
        var options = ((Parsed<Options>)new Parser(s => s.AllowMultiInstance = true).ParseArguments<Options>(args)).Value;
        var services = Unity.Licensing.Client.DependencyInjection.ConfigureServices(new ServiceCollection(), options, TextWriter.Null);
        if (capture != null)
        {
            services.AddHttpClient(httpClient).ConfigurePrimaryHttpMessageHandler(() => capture);
        }
        return services.BuildServiceProvider();
    }

    [Fact]
    public void LinuxSystemValues_FallBackToThisMachine_WhenTheNativeBindingsAreAbsent()
    {
        using var home = new TestHome();
        using var provider = Build(null, null, "--showContext");
        var systemInfo = SystemInfoProvider.GetSystemInfo();

        var context = provider.GetRequiredService<IContextProvider>().Dump();

        Assert.IsType<SystemInfoLinux>(systemInfo);
        Assert.Throws<DllNotFoundException>(() => systemInfo.DeviceName);
        var memTotalKb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        var cpuModel = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim();
        Assert.Equal((memTotalKb / 1024).ToString(), context["PhysicalMemoryMB"]);
        Assert.Equal(cpuModel ?? RuntimeInformation.ProcessArchitecture.ToString(), context["ProcessorType"]);
        Assert.Equal(RuntimeInformation.OSDescription, context["OperatingSystem"]);
        Assert.Equal(Environment.MachineName, context["DeviceName"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnalyticsExport_SendsOnlyEventsWithASchema_AndOnlyTheirSchemaFields(bool enabled)
    {
        using var home = new TestHome();
        if (enabled)
        {
            home.Set("TestingEnvironment", null);
        }
        home.Set("UNITY_LICENSING_analyticsExportUrl", "http://127.0.0.1:9/events");
        var capture = new Capture();
        var operation = "op-" + Guid.NewGuid();
        using (var provider = Build(capture, "HttpAnalyticsSink", "--showContext"))
        {
            var service = provider.InitAnalytics();

            using (var span = new ClientCliCommandSpan(operation))
            {
                span.Activity?.SetTag("secret", "outside the schema");
            }
            AnalyticService.StartActivity("licensing.client.noSchema.v1")?.Dispose();
            await service.ForceFlush(5000);
        }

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
        Assert.All(msg.Select(p => p.Key), key => Assert.Contains(key, ClientCliCommandSpan.EventSchema.Keys));
        Assert.Equal(("clientCommandLine", false), ((string)msg["productAgent"], (bool)msg["isSuccess"]!));
    }

    [Theory]
    [InlineData("--return-ulf")]
    [InlineData("--update-ulf")]
    public async Task UlfReturnAndUpdate_StopAtTheFirstFailedStep(string command)
    {
        using var home = new TestHome();
        foreach (var key in new[] { "core", "license", "activation", "identity" })
        {
            home.Set("UNITY_LICENSING_" + key, "http://127.0.0.1:9");
        }
        var capture = new Capture();
        using var provider = Build(capture, "GenesisClient", command, "--accessToken", "tok");
        var service = provider.GetRequiredService<IGenesisLicensingService>();
        Func<Task<Unity.Licensing.Infrastructure.ResultWithCode<string>>> run = command == "--return-ulf"
            ? () => service.ReturnUlfLicense()
            : () => service.UpdateUlfLicense();

        var missing = await run();
        Directory.CreateDirectory(UnityPaths.UnityCommonDirectory);
        File.WriteAllText(UnityPaths.UlfLicensePath, "<root><License id=\"Terms\"/></root>");
        var unsigned = await run();

        Assert.Equal((false, 1404), (missing.Success, missing.Code));
        Assert.Equal((false, 1400), (unsigned.Success, unsigned.Code));
        Assert.StartsWith("Cannot load ULF license", unsigned.Error);
        Assert.Empty(capture.Requests);
        Assert.True(File.Exists(UnityPaths.UlfLicensePath));
    }
}
