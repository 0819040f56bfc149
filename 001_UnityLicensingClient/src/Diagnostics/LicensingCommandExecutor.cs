/*
 * Runs the licensing commands chosen on the command line against the license server and prints
 * each outcome. It builds an HttpClient whose requests pass through LoggingHttpHandler, then
 * HttpConsoleHandler, then the root handler, and hands that client to a LicensingService it owns.
 * Run initializes the service once, then executes every requested command in a fixed order:
 * acquire, renew, return, show entitlements, activate session, destroy session. Commands that need
 * authentication first set the access token, taken either from the option or from the Hub token
 * file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Diagnostics
{
    class LicensingCommandExecutor : IDisposable
    {
        private readonly TextWriter m_Output;
        private readonly LicensingServiceConfiguration m_LicensingConfiguration;
        private readonly LicensingService m_LicensingService;

        public LicensingCommandExecutor(TextWriter output,
            LicensingServiceConfiguration configuration,
            System.Net.Http.HttpMessageHandler httpMessageHandler = default)
        {
            m_Output = output;
            m_LicensingConfiguration = configuration;

            // A supplied handler replaces the whole default root. HttpConsoleHandler still wraps
            // it, so error printing stays in place.
            var rootHttpMessageHandler = httpMessageHandler ?? new HeaderHttpHandler(new System.Net.Http.HttpClientHandler());
            var httpClient = new System.Net.Http.HttpClient(new LoggingHttpHandler<LicensingCommandExecutor>(new HttpConsoleHandler(output, rootHttpMessageHandler)));

            // The service is built with disposeClient left at true, so disposing the executor
            // disposes this client too.
            m_LicensingService = new LicensingService(m_LicensingConfiguration, httpClient);
        }

        public async Task Run(Options options)
        {
            // Nothing runs until initialization succeeds, because every route is relative to the
            // base address it sets.
            if (!m_LicensingService.TryInitialize(out var errorMessage))
            {
                m_Output.WriteLine(errorMessage);
                return;
            }

            // The checks are independent, so one invocation can run several commands. A command
            // that reports failure does not stop the next one.
            if (options.AcquireLicense)
            {
                await AcquireLicense();
            }

            if (options.RenewLease != null)
            {
                await RenewLease(options.RenewLease);
            }

            if (options.ReturnLease != null)
            {
                await ReturnLease(options.ReturnLease);
            }

            if (options.ShowRemoteEntitlements)
            {
                await ShowRemoteEntitlements(options.AccessToken);
            }

            if (options.ActivateSession)
            {
                await ActivateLicenseSession(options.AccessToken, options.Organization);
            }

            if (options.DestroySession)
            {
                await DestroyLicenseSession(options.AccessToken, options.SessionId);
            }
        }

        private async Task ShowRemoteEntitlements(string accessToken)
        {
            if (!m_LicensingService.TrySetupHttpClientAccessToken(accessToken))
            {
                await m_Output.WriteLineAsync("Could not set access token.");
                return;
            }

            // On failure the stream is Stream.Null, so nothing is written here.
            var stream = await m_LicensingService.GetEntitlements().ConfigureAwait(false);
            using var sr = new StreamReader(stream);
            var response = sr.ReadToEnd();
            await m_Output.WriteAsync(response).ConfigureAwait(false);
        }

        private async Task AcquireLicense()
        {
            m_Output.WriteLine($"Trying to acquire floating license from: {m_LicensingConfiguration.LicensingServiceBaseUrl.Host} ...");

            var lease = await m_LicensingService.AcquireFloatingLease();

            // A null lease means the request failed. Any error text has already come from
            // HttpConsoleHandler or the log, so nothing more is printed.
            if (lease == null)
            {
                return;
            }

            m_Output.WriteLine($"License lease {lease.State} with token {lease.LeaseToken}. Expires: {lease.ExpirationTime:F}");
        }

        private async Task ActivateLicenseSession(string accessToken, string orgId)
        {
            // The organization is checked before the token, so a usage error is reported without
            // touching the token file.
            if (string.IsNullOrWhiteSpace(orgId))
            {
                m_Output.WriteLine("Usage: missing organization argument");
                return;
            }

            if (!m_LicensingService.TrySetupHttpClientAccessToken(accessToken))
            {
                await m_Output.WriteLineAsync("Could not set access token.");
                return;
            }

            m_Output.WriteLine("Activating licensing session for org " + orgId);
            // The generated id is sent as the session guid and printed after the server's
            // response, so it can be passed in later to destroy the session.
            var sessionId = m_LicensingService.GenerateSessionId();
            var stream = await m_LicensingService.ActivateLicenseSession(orgId, sessionId.ToString()).ConfigureAwait(false);
            using (var sr = new StreamReader(stream))
            {
                await m_Output.WriteLineAsync(sr.ReadToEnd()).ConfigureAwait(false);
                m_Output.WriteLine("Session id: " + sessionId);
            }
        }

        private async Task DestroyLicenseSession(string accessToken, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                m_Output.WriteLine("Usage: missing sessionId argument");
                return;
            }

            if (!m_LicensingService.TrySetupHttpClientAccessToken(accessToken))
            {
                await m_Output.WriteLineAsync("Could not set access token.");
                return;
            }

            m_Output.WriteLine("Destroying license session " + sessionId);
            var destroyMessage = await m_LicensingService.DestroyLicenseSession(sessionId).ConfigureAwait(false);
            m_Output.WriteLine(destroyMessage);
        }

        private async Task RenewLease(string leaseToken)
        {
            m_Output.WriteLine($"Trying to renew floating license lease ({leaseToken}) from: {m_LicensingConfiguration.LicensingServiceBaseUrl.Host} ...");

            var lease = await m_LicensingService.RenewFloatingLease(leaseToken);

            // Null covers a failed renewal. A lease the server no longer has comes back with state
            // NotFound and is printed like any other.
            if (lease == null)
            {
                return;
            }

            m_Output.WriteLine($"License lease {lease.State} with token {lease.LeaseToken}. Expires: {lease.ExpirationTime:F}");
        }

        private async Task ReturnLease(string leaseToken)
        {
            m_Output.WriteLine($"Trying to return floating license lease ({leaseToken}) to: {m_LicensingConfiguration.LicensingServiceBaseUrl.Host} ...");

            var released = await m_LicensingService.ReleaseFloatingLease(leaseToken);

            // A failed return prints nothing here beyond the handler's own error output.
            if (!released)
            {
                return;
            }

            m_Output.WriteLine("License lease Returned successfully");
        }

        /// <summary>
        /// Disposes the service, which in turn disposes the HttpClient it was given.
        /// </summary>
        public void Dispose()
        {
            m_LicensingService?.Dispose();
        }
    }
}
