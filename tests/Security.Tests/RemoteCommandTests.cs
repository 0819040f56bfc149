/*
 * Drives the licensing client's entry point, MainProgram.Main, through TestHome.Run with every
 * remote service setting pointed at a StubServer. For each run it checks three things: which
 * requests reached the stub, what the console output says, and which ExitCode came back.
 * RunAgainstStub builds a fresh TestHome and StubServer for every call, so each case starts with
 * its own home folder, environment and empty request log, and both are disposed when it returns.
 * The cases fall into two groups. In one, a command must send exactly its own request and fail on
 * the stub's 403. In the other, it must stop before any request because of missing arguments, a
 * missing floating server or an unsigned licence file.
 */
using Unity.Licensing.Client;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The commands that call remote services, run through MainProgram.Main against the stand-in:
/// each sends its real request, prints the executor's refusal and exits with its code.
/// </summary>
public class RemoteCommandTests
{
    /// <summary>
    /// Runs the program against a fresh stand-in; returns the output, exit code and the
    /// "METHOD /path?query" of every request that reached the stand-in, config fetches left out.
    /// </summary>
    static (int ExitCode, string Output, List<string> Requests) RunAgainstStub(string[] args, bool floatingServer = true, Action<TestHome> prepare = null)
    {
        // The home is created first so that PointClientAt's Set calls are recorded in its saved
        // values. Those values are restored when the home is disposed, which happens after the
        // stub is disposed.
        using var home = new TestHome();
        using var stub = new StubServer();
        stub.PointClientAt(home);
        // Clearing the floating server URL after PointClientAt leaves every other service pointed
        // at the stub, so only the floating-server path sees no configuration.
        if (!floatingServer)
        {
            home.Set("UNITY_LICENSING_SERVER_BASE_URL", null);
        }
        // prepare runs after HOME points at home.Path, so files it writes there are what the
        // program reads.
        prepare?.Invoke(home);

        // Run blocks until Main completes, so the log read below already holds every request this
        // run made.
        var (exitCode, output) = TestHome.Run(args);

        // Requests rereads the whole log file, and because this stub is new, it holds only this
        // run's requests.
        var logged = stub.Requests();
        // The stand-in stays honest: every licence route it was asked for was refused.
        Assert.All(logged.Where(r => r.GetProperty("service").GetString() == "licence"),
            r => Assert.Equal(403, r.GetProperty("status").GetInt32()));
        // The query is appended as logged. For example, method HEAD, path /v1/license/borrow and
        // query ?toolset= give "HEAD /v1/license/borrow?toolset=", and an empty query adds
        // nothing.
        var requests = logged.Where(r => r.GetProperty("service").GetString() != "config")
            .Select(r => $"{r.GetProperty("method").GetString()} {r.GetProperty("path").GetString()}{r.GetProperty("query").GetString()}")
            .ToList();
        return (exitCode, output, requests);
    }

    [Fact]
    public void SyncEntitlements_SendsTheReplicationRequestAndFailsOnRefusal()
    {
        var (exitCode, _, requests) = RunAgainstStub(new[] { "--syncEntitlements" });

        Assert.Equal(new[] { "POST /v2/license/sync" }, requests);
        Assert.Equal((int)ExitCode.SyncEntitlementsFailed, exitCode);
    }

    /// <summary>
    /// Each row gives the single expected request, a message fragment and the exit code, and ends
    /// with the command-line arguments, which params collects.
    /// </summary>
    [Theory]
    [InlineData("POST /v1/license/floating", "Could not acquire floating lease.", ExitCode.AcquireLicenseFailed, "--acquire-floating")]
    [InlineData("PUT /v1/license/floating/T1", "Could not renew floating lease.", ExitCode.RenewLeaseFailed, "--renew-floating", "T1")]
    [InlineData("DELETE /v1/license/floating/T1", "Could not return floating lease.", ExitCode.ReturnLeaseFailed, "--return-floating", "T1")]
    [InlineData("HEAD /v1/license/borrow?toolset=", "License borrow is not allowed.", ExitCode.LicenseBorrowNotAllowed, "--borrow-license", "3")]
    [InlineData("DELETE /v1/license/borrow/T1", "Failed to return borrow lease", ExitCode.ReturnLeaseFailed, "--return-borrow", "T1")]
    [InlineData("GET /v1/activation/entitlements/license", "Could not get entitlements.", ExitCode.GetEntitlementsFailed, "--showRemoteEntitlements", "--accessToken", "TOK")]
    [InlineData("POST /v1/activation/session", "Could not activate license session.", ExitCode.ActivateSessionFailed, "--activateSession", "--organization", "O", "--accessToken", "TOK")]
    [InlineData("DELETE /v1/activation/session/S1", "Failed to destroy session S1", ExitCode.DestroySessionFailed, "--destroySession", "--sessionId", "S1", "--accessToken", "TOK")]
    public void FloatingServerCommand_SendsItsRequestAndReportsTheRefusal(string request, string message, ExitCode expected, params string[] args)
    {
        var (exitCode, output, requests) = RunAgainstStub(args);

        // Comparing with a one-element array fails the test on any extra or repeated call, not
        // only a wrong one.
        Assert.Equal(new[] { request }, requests);
        Assert.Contains("403 Forbidden", output);
        Assert.Contains(message, output);
        Assert.Equal((int)expected, exitCode);
    }

    [Theory]
    [InlineData("--acquire-floating")]
    [InlineData("--destroySession", "--sessionId", "S1", "--accessToken", "TOK")]
    public void FloatingServerCommand_WithoutAServer_ReportsItWithoutARequest(params string[] args)
    {
        // Only the floating server base URL is removed, so the failure must come from floating
        // service setup, with no fallback request to another service.
        var (exitCode, output, requests) = RunAgainstStub(args, floatingServer: false);

        Assert.Empty(requests);
        Assert.Contains("Floating license server is not configured", output);
        Assert.Equal((int)ExitCode.FloatingServiceInitializationFailed, exitCode);
    }

    /// <summary>
    /// Each row's arguments are rejected before any network call. For example, "--borrow-license 0"
    /// fails the positive-days check, and "--activate-all --deactivate-all" is refused even with a
    /// token present.
    /// </summary>
    [Theory]
    [InlineData("Usage: please specify a positive value for the number of days", ExitCode.InvalidArguments, "--borrow-license", "0")]
    [InlineData("Usage: missing organization argument", ExitCode.OrgIdMissing, "--activateSession", "--accessToken", "TOK")]
    [InlineData("Usage: missing sessionId argument.", ExitCode.InvalidArguments, "--destroySession", "--accessToken", "TOK")]
    [InlineData("Could not set access token.", ExitCode.AccessTokenInitializationFailed, "--showRemoteEntitlements")]
    [InlineData("Usage: --update-license should be used with --accessToken or --username and --password", ExitCode.InvalidCredentials, "--update-license", "--username", "U")]
    [InlineData("Usage: --username and --password must be specified.", ExitCode.InvalidUserInput, "--get-access-token", "--username", "U")]
    [InlineData("--activate-all and --deactivate-all cannot be used together.", ExitCode.InvalidArguments, "--activate-all", "--deactivate-all", "--accessToken", "TOK")]
    public void RemoteCommand_MissingValue_GivesTheExecutorsErrorWithoutARequest(string message, ExitCode expected, params string[] args)
    {
        var (exitCode, output, requests) = RunAgainstStub(args);

        Assert.Empty(requests);
        Assert.Contains(message, output);
        Assert.Equal((int)expected, exitCode);
    }

    /// <summary>
    /// Several expected requests are joined with '|' in call order. For example, a username and
    /// password update first posts /api/login and then /licenses/v1/context.
    /// </summary>
    [Theory]
    [InlineData("POST /licenses/v1/context", "Failed to update license file.", ExitCode.UpdateLicenseFailed, "--update-license", "--accessToken", "TOK")]
    [InlineData("POST /api/login|POST /licenses/v1/context", "Status: 403", ExitCode.UpdateLicenseFailed, "--update-license", "--username", "U", "--password", "P")]
    [InlineData("GET /licenses/v1/seats?orgId=O", "An error occured. Details:", ExitCode.GetSeatsFailed, "--show-seats", "--organization", "O", "--accessToken", "TOK")]
    [InlineData("PATCH /licenses/v1/seats|POST /licenses/v1/context", "An error occured during Activation.", ExitCode.UpdateLicenseFailed, "--activate-all", "--include-personal", "--accessToken", "TOK")]
    [InlineData("PATCH /licenses/v1/seats|POST /licenses/v1/context", "An error occured during Deactivation.", ExitCode.UpdateLicenseFailed, "--deactivate-all", "--accessToken", "TOK")]
    [InlineData("POST /api/login|POST /update/poll?cmd=1", "An error occured while trying to activate the ULF license.", ExitCode.UlfActivationFailed, "--activate-ulf", "--serial", "SC-1234-5678", "--username", "U", "--password", "P")]
    [InlineData("GET /packages/packageAccessControlList.xml", "An error occurred while downloading PACL file.", ExitCode.PaclDownloadFailed, "--packages-download-acl")]
    public void CloudCommand_SendsItsRequestAndReportsTheRefusal(string expectedRequests, string message, ExitCode expected, params string[] args)
    {
        var (exitCode, output, requests) = RunAgainstStub(args);

        var expectedList = expectedRequests.Split('|');
        // The count is checked first because Zip stops at the shorter list and would otherwise
        // ignore extra or missing requests.
        Assert.Equal(expectedList.Length, requests.Count);
        // StartsWith matches only the expected prefix of each actual request, so text after it,
        // such as further query parameters after "?cmd=1", does not fail the test.
        Assert.All(expectedList.Zip(requests), pair => Assert.StartsWith(pair.First, pair.Second));
        Assert.Contains(message, output);
        // This check is looser than the floating tests' "403 Forbidden", and the status number is
        // asserted only where the row's message carries it.
        Assert.Contains("Forbidden", output);
        Assert.Equal((int)expected, exitCode);
    }

    [Fact]
    public void GetAccessToken_SignsInAndPrintsTheToken()
    {
        var (exitCode, output, requests) = RunAgainstStub(new[] { "--get-access-token", "--username", "U", "--password", "P" });

        Assert.Equal(new[] { "POST /api/login" }, requests);
        // The trimmed output must be exactly 48 lowercase hex characters, so anything else printed
        // on success fails the test.
        Assert.Matches("^[0-9a-f]{48}$", output.Trim());
        Assert.Equal((int)ExitCode.Success, exitCode);
    }

    /// <summary>
    /// Update and return read the local ULF first: without one, or with an unsigned one, they stop
    /// before any request.
    /// </summary>
    [Theory]
    [InlineData(false, "Ulf license file not found", ExitCode.UlfUpdateFailed, "--update-ulf", "--accessToken", "TOK")]
    [InlineData(true, "The license must contain exactly one digital signature", ExitCode.UlfUpdateFailed, "--update-ulf", "--accessToken", "TOK")]
    [InlineData(true, "The license must contain exactly one digital signature", ExitCode.UlfReturnFailed, "--return-ulf")]
    public void UlfCommand_WithoutASignedLicenceFile_StopsBeforeAnyRequest(bool writeUnsignedFile, string message, ExitCode expected, params string[] args)
    {
        // When writeUnsignedFile is false, no licence file exists and the run must report it as
        // not found.
        var (exitCode, output, requests) = RunAgainstStub(args, prepare: home =>
        {
            if (writeUnsignedFile)
            {
                // The file goes under HOME/.local/share/Unity because TestHome clears
                // XDG_DATA_HOME. It holds a License element with MachineBindings but no signature,
                // so reading it fails the exactly-one-signature rule.
                var folder = Directory.CreateDirectory(Path.Combine(home.Path, ".local", "share", "Unity")).FullName;
                File.WriteAllText(Path.Combine(folder, "Unity_lic.ulf"),
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><License id=\"Terms\"><MachineBindings/></License></root>");
            }
        });

        Assert.Empty(requests);
        Assert.Contains(message, output);
        Assert.Equal((int)expected, exitCode);
    }
}
