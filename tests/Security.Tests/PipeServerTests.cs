/*
 * Drives the background server end to end. ServerRun starts the program on a background task with
 * --namedPipe and a unique name, with its home pointed at a StubServer. PipeClient then talks to
 * the server over that named pipe. Messages are UTF-8 JSON, each ended by a form feed; clients
 * handshake first, and the ids of requests are echoed in answers. The tests cover shutdown after
 * the last client, one instance per pipe name, Ctrl-C, errors for bad messages, each controller's
 * request type and notifications on a second pipe. Dispose on ServerRun clears the process-wide
 * access token, so tests do not leak state into each other.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Services;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The background server (no command): started through MainProgram.Main on a unique pipe name, with
/// every service URL on the stand-in, and spoken to over the real pipe with form-feed framed JSON.
/// </summary>
public class PipeServerTests
{
    /// <summary>
    /// One timeout shared by connecting, reading an answer and waiting for the server to exit.
    /// </summary>
    static readonly TimeSpan k_Timeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A handshake for protocol 1.6.0, the version the handshake test expects back.
    /// </summary>
    const string k_Handshake = "{\"messageType\":\"HandshakeRequest\",\"id\":\"1\",\"protocolVersion\":\"1.6.0\",\"userAgent\":\"Tests/1.0\"}";
    /// <summary>
    /// A licence with an empty Signature element, so it parses as XML but cannot verify. The
    /// controller test writes it as both .xml and .ulf to reach both import paths.
    /// </summary>
    const string k_UnsignedLicence =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><License id=\"Terms\"><Foo/></License>" +
        "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"></Signature></root>";

    /// <summary>
    /// POSIX kill from libc, which Interrupt uses to send signal 2 (SIGINT) to this process. It
    /// needs a platform that provides libc.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);

    /// <summary>One server run in a background task; Dispose makes sure it has stopped.</summary>
    sealed class ServerRun : IDisposable
    {
        public TestHome Home { get; } = new();
        public StubServer Stub { get; } = new();
        /// <summary>
        /// Twelve hex digits of a new GUID keep each run's pipe name distinct.
        /// </summary>
        public string PipeName { get; } = "pst-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly Task<(int ExitCode, string Output)> m_Task;

        public ServerRun(params string[] extraArgs)
        {
            Stub.PointClientAt(Home);
            var args = new[] { "--namedPipe", PipeName }.Concat(extraArgs).ToArray();
            // TestHome.Run blocks until the program exits, so it runs on a pool thread. The task's
            // result is the exit code and console output.
            m_Task = Task.Run(() => TestHome.Run(args));
        }

        /// <summary>
        /// A suffix reaches another pipe of the same server, such as the one named with
        /// -notifications.
        /// </summary>
        public PipeClient Connect(string suffix = "") => new(PipeName + suffix);

        public bool HasExited => m_Task.IsCompleted;

        public (int ExitCode, string Output) WaitForExit()
        {
            // Fails the test if the server has not stopped within the timeout. Result is read only
            // after that, so it does not block.
            Assert.True(m_Task.Wait(k_Timeout), "The server did not stop.");
            return m_Task.Result;
        }

        /// <summary>Ctrl-C: the server's own handler cancels the signal and shuts the server down.</summary>
        public void Interrupt()
        {
            // A client that connects proves the server listens, so its Ctrl-C handler is in place.
            using (Connect())
            {
            }
            // A server with auto-shutdown may already have stopped once that client left, and then
            // no signal is sent. Otherwise SIGINT goes to the test process itself, and the
            // server's handler catches it. kill returns 0 when the signal was sent.
            if (!m_Task.Wait(TimeSpan.FromMilliseconds(500)))
            {
                Assert.Equal(0, kill(Environment.ProcessId, 2));
            }
        }

        public void Dispose()
        {
            try
            {
                // Clients are gone by now: a server with auto-shutdown stops by itself.
                if (!m_Task.Wait(TimeSpan.FromSeconds(5)))
                {
                    // A server still running after five seconds, such as one with auto-shutdown
                    // disabled, gets Ctrl-C. The result of the last wait is not checked, so the
                    // cleanup below always runs.
                    Interrupt();
                    m_Task.Wait(k_Timeout);
                }
            }
            finally
            {
                // The access token controller sets a process-wide token; later tests start without one.
                HeaderHttpHandler.TokenInfo = (string.Empty, DateTime.UnixEpoch);
                // The stub and the home are disposed only after the server has stopped or the wait
                // has timed out.
                Stub.Dispose();
                Home.Dispose();
            }
        }
    }

    /// <summary>A pipe client: sends UTF-8 JSON followed by 0x0C and reads answers up to the next 0x0C.</summary>
    sealed class PipeClient : IDisposable
    {
        readonly NamedPipeClientStream m_Stream;
        readonly List<byte> m_Buffer = new();

        public PipeClient(string pipeName)
        {
            // CurrentUserOnly connects only to a pipe created by the same user. Connect waits up
            // to the timeout for the server to create the pipe.
            m_Stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            m_Stream.Connect((int)k_Timeout.TotalMilliseconds);
        }

        public void Send(params string[] messages)
        {
            // All messages go out in one write, so the server has to split them on the form feed
            // itself.
            m_Stream.Write(Encoding.UTF8.GetBytes(string.Concat(messages.Select(m => m + "\f"))));
            m_Stream.Flush();
        }

        public JsonElement Receive(TimeSpan? timeout = null)
        {
            // When the timeout passes, ReadAsync is cancelled and an OperationCanceledException
            // reaches the caller. The notification test catches it to end an attempt.
            using var cancel = new CancellationTokenSource(timeout ?? k_Timeout);
            var chunk = new byte[16384];
            int end;
            // Bytes read past a terminator stay in m_Buffer for the next call, so several answers
            // arriving in one read are returned one by one, in order.
            while ((end = m_Buffer.IndexOf(0x0C)) < 0)
            {
                var read = m_Stream.ReadAsync(chunk, cancel.Token).AsTask().GetAwaiter().GetResult();
                if (read == 0)
                {
                    throw new EndOfStreamException("The server closed the pipe.");
                }
                m_Buffer.AddRange(chunk.Take(read));
            }
            // Example: with {"a":1}\f{"b" buffered, end is 7. The call returns {"a":1}, and
            // RemoveRange drops eight bytes, keeping {"b" for the next call.
            var message = Encoding.UTF8.GetString(m_Buffer.GetRange(0, end).ToArray());
            m_Buffer.RemoveRange(0, end + 1);
            // Clone gives an element that does not depend on the parsed document.
            return JsonDocument.Parse(message).RootElement.Clone();
        }

        public JsonElement Call(string message)
        {
            Send(message);
            // Takes the next answer as this request's answer. This relies on nothing else arriving
            // first on this pipe.
            return Receive();
        }

        public void Dispose() => m_Stream.Dispose();
    }

    static void AssertAnswer(JsonElement answer, string messageType, int code, string id = null)
    {
        Assert.Equal(messageType, answer.GetProperty("messageType").GetString());
        Assert.Equal(code, answer.GetProperty("responseCode").GetInt32());
        // The id is compared only when given, because answers to unparsable messages carry none.
        if (id != null)
        {
            Assert.Equal(id, answer.GetProperty("id").GetString());
        }
    }

    [Fact]
    public void Server_ListensOnThePipePath_AndExitsWhenTheLastClientLeaves()
    {
        using var run = new ServerRun();
        using (var first = run.Connect())
        using (var second = run.Connect())
        {
            AssertAnswer(first.Call(k_Handshake), "HandshakeResponse", 200);
            // Answered once, the second client is counted before the first one leaves.
            AssertAnswer(second.Call(k_Handshake), "HandshakeResponse", 200);
            // Disposing the first client here leaves the second alone on the server. The using
            // block disposes it again at the end, which streams allow.
            first.Dispose();
            // One API client is still connected: no shutdown yet.
            AssertAnswer(second.Call(k_Handshake), "HandshakeResponse", 200);
            Assert.False(run.HasExited);
        }

        // Both clients have left by now, so the server is expected to shut down on its own with
        // Success.
        var (exitCode, output) = run.WaitForExit();

        Assert.Equal((int)ExitCode.Success, exitCode);
        // On Unix, .NET backs a named pipe with a socket file CoreFxPipe_ plus the pipe name in
        // the temp folder, and the server prints that path.
        Assert.Contains($"Waiting for clients to connect on {Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + run.PipeName)}", output);
        Assert.EndsWith("Shut down.", output.TrimEnd());
        // The background services the server starts (resolver, periodic updates, PACL, opt-out) logged no error.
        var log = File.ReadAllText(Path.Combine(run.Home.Path, ".local", "share", "Unity", "Unity.Licensing.Client.log"));
        Assert.DoesNotContain(" ERROR ", log);
    }

    [Fact]
    public void SecondInstance_OnTheSamePipeName_ExitsWithInstanceAlreadyRunning()
    {
        using var run = new ServerRun();
        using (var client = run.Connect())
        {
            // A second instance on the same pipe name runs to completion inside the test, while
            // the first still has a client.
            var (exitCode, output) = TestHome.Run("--namedPipe", run.PipeName);

            Assert.Equal((int)ExitCode.InstanceAlreadyRunning, exitCode);
            Assert.Contains("Another instance", output);
            // The first instance still serves its clients.
            AssertAnswer(client.Call(k_Handshake), "HandshakeResponse", 200);
        }
        // Once the client leaves, the first instance still shuts down normally.
        Assert.Equal((int)ExitCode.Success, run.WaitForExit().ExitCode);
    }

    [Fact]
    public void DisableAutoShutdown_KeepsServingAfterTheLastClient_UntilCtrlC()
    {
        using var run = new ServerRun("--disable-auto-shutdown");
        using (var client = run.Connect())
        {
            AssertAnswer(client.Call(k_Handshake), "HandshakeResponse", 200);
        }
        // The pauses give the server time to stop after each client leaves. The reconnection and
        // the HasExited check then prove it kept serving.
        Thread.Sleep(300);
        using (var client = run.Connect())
        {
            AssertAnswer(client.Call(k_Handshake), "HandshakeResponse", 200);
        }
        Thread.Sleep(300);
        Assert.False(run.HasExited);

        // Only Ctrl-C stops a server with auto-shutdown disabled, and it still exits with Success.
        run.Interrupt();

        var (exitCode, output) = run.WaitForExit();
        Assert.Equal((int)ExitCode.Success, exitCode);
        Assert.EndsWith("Shut down.", output.TrimEnd());
    }

    [Fact]
    public void Handshake_AnswersProtocolVersionAndContext()
    {
        using var run = new ServerRun();
        using var client = run.Connect();

        var answer = client.Call(k_Handshake);

        AssertAnswer(answer, "HandshakeResponse", 200, "1");
        Assert.Equal("1.6.0", answer.GetProperty("protocolVersion").GetString());
        // The session id is checked only to be present and non-empty.
        Assert.False(string.IsNullOrEmpty(answer.GetProperty("sessionId").GetString()));
        // The handshake's context carries the current user's name.
        Assert.Equal(Environment.UserName, answer.GetProperty("context").GetProperty("environmentUser").GetString());
    }

    [Fact]
    public void Handshake_WithAnUnparsableOrUnsupportedVersion_Answers505()
    {
        using var run = new ServerRun();
        using var client = run.Connect();

        var unparsable = client.Call("{\"messageType\":\"HandshakeRequest\",\"id\":\"1\",\"protocolVersion\":\"x\"}");
        var unsupported = client.Call("{\"messageType\":\"HandshakeRequest\",\"id\":\"2\",\"protocolVersion\":\"99.0.0\"}");

        // An unparsable version and an unsupported one both get 505, and each answer echoes its
        // request's id.
        AssertAnswer(unparsable, "ApiErrorResponse", 505, "1");
        AssertAnswer(unsupported, "ApiErrorResponse", 505, "2");
        Assert.Contains("Unsupported protocol version", unsupported.GetProperty("responseStatus").GetString());
    }

    [Fact]
    public void UnknownOrMalformedMessages_Answer415WithoutId()
    {
        using var run = new ServerRun();
        using var client = run.Connect();
        var messages = new[] { "not json", "{\"messageType\":\"NoSuchRequest\",\"id\":\"2\"}" };

        // Both bad messages go in one write. Each must get its own answer, in order, which also
        // tests splitting on the form feed.
        client.Send(messages);

        foreach (var message in messages)
        {
            var answer = client.Receive();
            AssertAnswer(answer, "ApiErrorResponse", 415);
            Assert.Equal("Unable to parse request message: " + message, answer.GetProperty("responseStatus").GetString());
            // No id is returned, not even for the second message that had one. An unknown type is
            // rejected as unparsable before its id is read.
            Assert.False(answer.TryGetProperty("id", out _));
        }
    }

    [Fact]
    public void TwoRequestsOnOneConnection_AnswerInOrderWithTheirIds()
    {
        using var run = new ServerRun();
        using var client = run.Connect();

        // The second request's id is a JSON number, yet the answer's id must read back as the
        // string 2.
        client.Send(k_Handshake, "{\"messageType\":\"EntitlementsRequest\",\"id\":2,\"entitlements\":[]}");

        AssertAnswer(client.Receive(), "HandshakeResponse", 200, "1");
        AssertAnswer(client.Receive(), "EntitlementsResponse", 200, "2");
    }

    /// <summary>
    /// Each request type the controller mapper maps, after a handshake and an access token, answered by
    /// its controller. {home} stands for the test's home folder, which holds unsigned.xml and
    /// unsigned.ulf (licence files whose signature does not verify).
    /// </summary>
    [Theory]
    // Answered locally.
    [InlineData("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[]}", "EntitlementsResponse", 200, "Found 0 entitlements")]
    [InlineData("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\"com.example.pkg\",\"com.example.pkg\"]}", "EntitlementsResponse", 200, "\"com.example.pkg\":\"Package")]
    [InlineData("{\"messageType\":\"EntitlementDetailsRequest\",\"entitlementIds\":[\"com.example.a\"]}", "EntitlementDetailsResponse", 404, "Found 0 entitlement groups")]
    [InlineData("{\"messageType\":\"EntitlementGroupsDetailsRequest\"}", "EntitlementGroupsDetailsResponse", 200, "found: 0 groups")]
    [InlineData("{\"messageType\":\"AlfGenerationRequest\",\"filePath\":\"{home}/request.alf\",\"unityVersion\":\"6000.0.1f1\"}", "AlfGenerationResponse", 201, "{home}/request.alf")]
    [InlineData("{\"messageType\":\"ManualLicenseActivationRequest\",\"filePath\":\"{home}\",\"productName\":\"Editor\",\"productVersion\":\"6000.0.1f1\"}", "ManualLicenseActivationResponse", 201, "{home}/licenseActivationFile.alf")]
    [InlineData("{\"messageType\":\"LicenseImportRequest\",\"licensePath\":\"{home}/unsigned.xml\"}", "LicenseImportResponse", 400, "Invalid entitlement license file")]
    [InlineData("{\"messageType\":\"LicenseImportRequest\",\"licensePath\":\"{home}/unsigned.ulf\"}", "LicenseImportResponse", 400, "digital signature in the license is invalid")]
    [InlineData("{\"messageType\":\"ReturnLicenseRequest\"}", "ReturnLicenseResponse", 502, "Did not return license for sessionId")]
    [InlineData("{\"messageType\":\"ReturnBorrowRequest\",\"leaseToken\":\"T1\"}", "ReturnBorrowResponse", 404, "Lease token not found.")]
    [InlineData("{\"messageType\":\"ReturnEntitlementGroupRequest\",\"entitlementGroupIds\":[\"G1\"]}", "ReturnEntitlementGroupResponse", 207, "Entitlement group is unknown")]
    [InlineData("{\"messageType\":\"ReturnEntitlementGroupRequestV2\",\"entitlementGroupIds\":[\"G1\"]}", "ReturnEntitlementGroupResponseV2", 207, "Entitlement group is unknown")]
    // Sent to the licence server, whose refusal the controller maps.
    [InlineData("{\"messageType\":\"GetSeatsRequest\"}", "GetSeatsResponse", 403, "stand-in", true)]
    [InlineData("{\"messageType\":\"ActivationManagementRequest\",\"activate\":{\"all\":true}}", "ActivationManagementResponse", 403, "stand-in", true)]
    [InlineData("{\"messageType\":\"ULFActivationRequest\",\"serial\":\"XX-XXXX\"}", "ULFActivationResponse", 403, "stand-in", true)]
    [InlineData("{\"messageType\":\"SerialNumberValidationRequest\",\"serial\":\"XX-XXXX\"}", "SerialNumberValidationResponse", 403, "\"isValid\":false", true)]
    [InlineData("{\"messageType\":\"UpdateLicenseRequest\",\"licenseTypes\":[1]}", "UpdateLicenseResponse", 403, "Unable to update unified license", true)]
    [InlineData("{\"messageType\":\"UpdateLicenseRequestV2\",\"licenseTypes\":[4]}", "UpdateLicenseResponseV2", 207, "{\"id\":\"entitlement\",\"statusCode\":403", true)]
    [InlineData("{\"messageType\":\"BorrowLicenseRequest\",\"days\":3}", "BorrowLicenseResponse", 403, "stand-in", true)]
    [InlineData("{\"messageType\":\"FeatureStatusRequest\",\"feature\":\"borrow\"}", "FeatureStatusResponse", 403, "Borrowing licenses is not allowed", true)]
    // A required field missing.
    [InlineData("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[\"\"]}", "ApiErrorResponse", 400, "Invalid entitlement requested")]
    [InlineData("{\"messageType\":\"EntitlementDetailsRequest\"}", "EntitlementDetailsResponse", 400, "missing one of required fields")]
    [InlineData("{\"messageType\":\"LicenseImportRequest\"}", "LicenseImportResponse", 400, "'LicensePath' cannot be null")]
    [InlineData("{\"messageType\":\"ReturnBorrowRequest\"}", "ReturnBorrowResponse", 400, "'LeaseToken' cannot be null")]
    [InlineData("{\"messageType\":\"SerialNumberValidationRequest\"}", "SerialNumberValidationResponse", 400, "'Serial' cannot be null")]
    [InlineData("{\"messageType\":\"ManualLicenseActivationRequest\",\"filePath\":\"{home}\"}", "ManualLicenseActivationResponse", 400, "can't both be empty")]
    [InlineData("{\"messageType\":\"BorrowLicenseRequest\",\"days\":0}", "BorrowLicenseResponse", 400, "Cannot borrow license for 0 days")]
    [InlineData("{\"messageType\":\"FeatureStatusRequest\"}", "FeatureStatusResponse", 1400, "missing the required field 'Feature'")]
    public void Request_IsAnsweredByItsController(string request, string messageType, int code, string expectedText, bool reachesLicenceServer = false)
    {
        using var run = new ServerRun();
        // Both unsigned files sit in the home root, where the import requests point through
        // {home}.
        File.WriteAllText(Path.Combine(run.Home.Path, "unsigned.xml"), k_UnsignedLicence);
        File.WriteAllText(Path.Combine(run.Home.Path, "unsigned.ulf"), k_UnsignedLicence);
        using var client = run.Connect();
        AssertAnswer(client.Call(k_Handshake), "HandshakeResponse", 200);
        // A handshake and an access token come first, so every request below is handled as on a
        // set-up session.
        AssertAnswer(client.Call("{\"messageType\":\"AccessTokenRequest\",\"id\":\"2\",\"value\":\"TOKEN\"}"), "AccessTokenResponse", 200, "2");
        // Counting earlier licence-service calls lets the check below credit only calls caused by
        // this request.
        var licenceRequestsBefore = LicenceRequests(run.Stub);

        // Insert(1, ...) puts the id right after the opening brace. For example,
        // {"messageType":"GetSeatsRequest"} becomes {"id":"7","messageType":"GetSeatsRequest"}.
        var answer = client.Call(request.Replace("{home}", run.Home.Path).Insert(1, "\"id\":\"7\","));

        AssertAnswer(answer, messageType, code, "7");
        // GetRawText is the answer's serialized JSON, so expectedText must match keys and values
        // as written there, such as "isValid":false.
        Assert.Contains(expectedText.Replace("{home}", run.Home.Path), answer.GetRawText());
        if (reachesLicenceServer)
        {
            Assert.True(LicenceRequests(run.Stub) > licenceRequestsBefore, "The request did not reach the licence server.");
        }
        if (code == 201)
        {
            // A 201 answer means a file was created, and its filePath must exist.
            Assert.True(File.Exists(answer.GetProperty("filePath").GetString()));
        }
    }

    /// <summary>
    /// Counts the stub's recorded requests whose service field is licence.
    /// </summary>
    static int LicenceRequests(StubServer stub) =>
        stub.Requests().Count(r => r.GetProperty("service").GetString() == "licence");

    [Fact]
    public void LicenceFileAdded_IsPickedUp_AndALicenseUpdateNotificationGoesOut()
    {
        using var run = new ServerRun();
        // The licenses folder is created after the server started, under the user data folder it
        // watches.
        var licences = Directory.CreateDirectory(Path.Combine(run.Home.Path, ".local", "share", "Unity", "licenses")).FullName;
        using var client = run.Connect();
        using var notifications = run.Connect("-notifications");
        // Waits for the first load of the licence folder, after which the folder watchers start.
        AssertAnswer(client.Call(k_Handshake), "HandshakeResponse", 200);
        AssertAnswer(client.Call("{\"messageType\":\"EntitlementsRequest\",\"entitlements\":[]}"), "EntitlementsResponse", 200);

        // A default JsonElement has ValueKind Undefined, which marks that no update has arrived
        // yet.
        JsonElement update = default;
        // Up to ten attempts, each writing a new invalid licence file and waiting two seconds for
        // the notification. A file written before the watchers are ready is missed, so the next
        // file tries again.
        for (var attempt = 0; attempt < 10 && update.ValueKind == JsonValueKind.Undefined; attempt++)
        {
            File.WriteAllText(Path.Combine(licences, $"unsigned{attempt}.xml"), k_UnsignedLicence);
            try
            {
                JsonElement notification;
                do
                {
                    notification = notifications.Receive(TimeSpan.FromSeconds(2));
                }
                while (notification.GetProperty("messageType").GetString() != "LicenseUpdateNotification");
                update = notification;
            }
            catch (OperationCanceledException)
            {
            }
        }

        Assert.NotEqual(JsonValueKind.Undefined, update.ValueKind);
        var details = update.GetProperty("details")[0];
        // The new invalid file shows up as a change in validation errors on a group whose id
        // begins with InvalidEntitlementGroup.
        Assert.Equal("ValidationErrorsModified", details.GetProperty("reason").GetString());
        Assert.StartsWith("InvalidEntitlementGroup", details.GetProperty("entitlementGroupId").GetString());
    }
}
