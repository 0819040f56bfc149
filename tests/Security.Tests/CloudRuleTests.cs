/*
 * Tests the cloud licensing services with every licensing endpoint pointed at a loopback address
 * and the named "GenesisClient" HTTP client replaced by a scripted handler. Each test builds the
 * container from the program's own service registration and calls one service. It then checks the
 * mapped result (success, code and message) and the exact requests that reached the handler. When
 * no handler is given, any cloud call throws and fails the test.
 */
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Genesis.Models;
using Xunit;
using static Security.Tests.AnsweringHandler;

namespace Security.Tests;

/// <summary>
/// Cloud licensing rules, through the services as the program's own DI joins them; the
/// cloud answers come from a handler given to the "GenesisClient" HTTP client.
/// </summary>
public class CloudRuleTests
{
    static ServiceProvider Build(TestHome home, Options options, AnsweringHandler handler = null)
    {
        foreach (var key in new[] { "core", "license", "activation", "identity" })
        {
            // Every endpoint points at port 9 on loopback, so no base URL falls back to a real
            // service.
            home.Set("UNITY_LICENSING_" + key, "http://127.0.0.1:9");
        }
        var services = new ServiceCollection().ConfigureServices(options, TextWriter.Null);
        services.AddHttpClient("GenesisClient")
            .ConfigurePrimaryHttpMessageHandler(() => handler ?? new AnsweringHandler(_ => throw new InvalidOperationException("no cloud call expected")));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Problem JSON with an errorCode keeps that code and otherwise falls back to the HTTP status,
    /// with its message joined as "title: detail". A full_messages list is joined with ", ". An
    /// HTML body containing a bracketed number takes that number as its code. Anything else keeps
    /// the status and names the path and status in the message.
    /// </summary>
    [Theory]
    [InlineData(403, "application/problem+json", "{\"title\":\"Denied\",\"detail\":\"no seat\",\"status\":403,\"errorCode\":20130}", 20130, "Denied: no seat")]
    [InlineData(409, "application/problem+json", "{\"title\":\"Denied\",\"detail\":\"no seat\",\"status\":409}", 409, "Denied: no seat")]
    [InlineData(400, "application/json", "{\"full_messages\":[\"serial invalid\",\"try again\"]}", 400, "serial invalid, try again")]
    [InlineData(400, "text/html", "<p>Error [20100] not assigned</p>", 20100, "<p>Error [20100] not assigned</p>")]
    [InlineData(404, "text/html", "<p>gone</p>", 404, "/licenses/v1/seats) failed [404 Not Found]: <p>gone</p>")]
    public async Task CloudRefusal_MapsToCodeAndMessage(int status, string mediaType, string body, int code, string message)
    {
        using var home = new TestHome();
        var handler = new AnsweringHandler(_ => Reply(status, mediaType, body), recordAuthorization: true);
        using var provider = Build(home, new Options { ShowSeats = true, AccessToken = "tok" }, handler);

        var result = await provider.GetRequiredService<IGenesisLicensingService>().GetSeats(new GetSeatsRequest());

        Assert.False(result.Success);
        Assert.Equal(code, result.Code);
        Assert.EndsWith(message, result.Error);
        // Exactly one request is sent, and it carries the access token from the options as a
        // bearer token.
        Assert.Equal("GET /licenses/v1/seats Bearer tok", Assert.Single(handler.Requests));
    }

    /// <summary>
    /// The text of a 422 refusal picks the code: known phrases map to fixed codes, a bracketed
    /// number is used as it is, and any other text keeps 422.
    /// </summary>
    [Theory]
    [InlineData("serial is invalid", 20110)]
    [InlineData("serial has reached the maximum number of activations.", 20111)]
    [InlineData("rejected: Error [20150]", 20150)]
    [InlineData("serial is valid from 2031-01-01", 20112)]
    [InlineData("something else", 422)]
    public async Task UlfTransactionRefusal_MapsItsMessageToAnActivationCode(string refusal, int code)
    {
        using var home = new TestHome();
        // The non-PUT step returns a license response with rx-1 so that the flow reaches the PUT,
        // which makes two requests in all.
        var handler = new AnsweringHandler(request => request.Method == HttpMethod.Put
            ? Reply(422, "application/json", "{\"full_messages\":[\"" + refusal + "\"]}")
            : Reply(200, "text/xml", "<LicenseResponse><Rx>rx-1</Rx></LicenseResponse>"));
        using var provider = Build(home, new Options { ActivateUlf = true, AccessToken = "tok" }, handler);

        var result = await provider.GetRequiredService<IGenesisLicensingService>().ValidateSerialNumber("SN-1234");

        Assert.Equal(code, result.Code);
        Assert.Equal(refusal, result.Error);
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task UlfActivation_SendsTheWholeLicenceRequestInItsFirstAndLastStep()
    {
        using var home = new TestHome();
        var bodies = new List<string>();
        // The number of bodies seen so far drives the answer: the first step gets XML with rx-1,
        // the second gets JSON with rx-2, and the third is refused with 403.
        var handler = new AnsweringHandler(request =>
        {
            bodies.Add(request.Content!.ReadAsStringAsync().Result);
            return bodies.Count switch
            {
                1 => Reply(200, "text/xml", "<LicenseResponse><Rx>rx-1</Rx></LicenseResponse>"),
                2 => Reply(200, "application/json", "{\"transaction\":{\"rx\":\"rx-2\"}}"),
                _ => Reply(403, "text/plain", "refused")
            };
        });
        using var provider = Build(home, new Options { ActivateUlf = true, AccessToken = "tok" }, handler);

        var result = await provider.GetRequiredService<IGenesisLicensingService>().ActivateUlfLicense("SN-1234");

        Assert.Equal((false, 403), (result.Success, result.Code));
        Assert.Equal(3, bodies.Count);
        Assert.Contains("<License", bodies[0]);
        // The last step must resend the first step's licence request exactly, not a shortened form
        // of it.
        Assert.Equal(bodies[0], bodies[2]);
    }

    [Fact]
    public async Task ReturnSeats_CountsSeatsByTheirOwnStatus_AndNoActivationLeftRemovesTheEntitlementFile()
    {
        using var home = new TestHome();
        // The batch answer is 200, but seat B carries its own 409 and message, and B's result must
        // follow that per-seat status.
        var deactivation = Reply(200, "application/json",
            "{\"results\":[{\"seatId\":\"A\",\"statusCode\":200},{\"seatId\":\"B\",\"statusCode\":409,\"message\":\"busy\"}]}");
        var handler = new AnsweringHandler(request => request.Method == HttpMethod.Patch
            ? deactivation
            : Reply(404, "application/problem+json", "{\"title\":\"Not found\",\"detail\":\"none\",\"status\":404,\"errorCode\":404005}"));
        using var provider = Build(home, new Options { AccessToken = "tok" }, handler);
        var service = provider.GetRequiredService<IReturnEntitlementGroupService>();
        Directory.CreateDirectory(Path.GetDirectoryName(LicensingClientPaths.UnityEntitlementLicenseFilePath)!);
        // The file is created first so that its removal can be checked.
        File.WriteAllText(LicensingClientPaths.UnityEntitlementLicenseFilePath, "<license/>");

        var seats = (await service.ReturnAssignedLicenses(new[] { "A", "B" })).ToList();

        Assert.True(seats[0].Success);
        Assert.Equal(("A", 200), (seats[0].Value, seats[0].Code));
        Assert.Equal((false, "B", 409, "Seat deactivation failed with error: busy"), (seats[1].Success, seats[1].Value, seats[1].Code, seats[1].Error));
        Assert.False(File.Exists(LicensingClientPaths.UnityEntitlementLicenseFilePath));
    }

    [Theory]
    [InlineData("text/plain", "expired")]
    [InlineData("application/problem+json", "{\"title\":\"Unauthorized\",\"detail\":\"expired\",\"status\":401}")]
    public async Task TokenRequiredCall_FailsWith401WithoutARequest_WhenThereIsNoToken(string mediaType, string body)
    {
        using var home = new TestHome();
        var handler = new AnsweringHandler(_ => Reply(401, mediaType, body), recordAuthorization: true);
        // The options give no AccessToken, so the first call must fail with 401 before any request
        // is sent.
        using var provider = Build(home, new Options { ShowSeats = true }, handler);
        var service = provider.GetRequiredService<IGenesisLicensingService>();

        var withoutToken = await service.GetSeats(new GetSeatsRequest());
        // After a token is cached, the next call sends it and receives 401. The single recorded
        // request shows that the third call does not send the refused token again.
        provider.GetRequiredService<TokenCacheManager>()
            .AddOrUpdateToken("GenesisAccessToken", new AuthenticationToken { AccessToken = "cached", ExpiresIn = 600 });
        var refusedToken = await service.GetSeats(new GetSeatsRequest());
        var afterRefusal = await service.GetSeats(new GetSeatsRequest());

        Assert.Equal((401, 401, 401), (withoutToken.Code, refusedToken.Code, afterRefusal.Code));
        Assert.Equal("No valid access token found in the token cache.", withoutToken.Error);
        Assert.Equal("GET /licenses/v1/seats Bearer cached", Assert.Single(handler.Requests));
    }
}
