/*
 * Activates a license from the serial in the request and then refreshes the licensing resolver.
 * The file watcher is locked for the whole request, covering both the activation and the resolver
 * refresh. An activation failure returns the service's code and error unchanged. A resolver
 * failure after a successful activation is logged and reported as 500. Otherwise the service's
 * code and value are returned.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// This controller is called when "ULFActivationRequest" is sent to licensing-client
    /// </summary>
    internal class ULFActivationController : Controller<ULFActivationRequest>
    {
        private readonly ILogger<ULFActivationController> m_Logger;
        private readonly IGenesisLicensingService m_GenesisLicensingService;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

        public ULFActivationController(
            ILogger<ULFActivationController> logger,
            IGenesisLicensingService genesisLicensingService,
            IEntitlementResolverProvider entitlementResolverProvider
        ) {
            m_GenesisLicensingService = genesisLicensingService;
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_Logger = logger;
        }

        public override Response HandleRequest(ULFActivationRequest request, CancellationToken ct = default)
        {
            // The using declaration holds the lock until the method returns, so it is released on
            // every exit path, including the early failure returns.
            using var _ = m_EntitlementResolverProvider.LockFileWatcher(UpdateResolverSource.Unknown);
            var result = m_GenesisLicensingService.ActivateUlfLicense(request.Serial, cancellationToken: ct)
                                                  .ConfigureAwait(false)
                                                  .GetAwaiter()
                                                  .GetResult();
            // When activation fails, the resolver is not refreshed.
            if (!result.Success)
            {
                return new ULFActivationResponse { ResponseCode = result.Code, ResponseStatus = result.Error };
            }

            var updateResolverResult = m_EntitlementResolverProvider.UpdateResolver(source: UpdateResolverSource.Unknown);
            if (!updateResolverResult.Success)
            {
                var errorDetails = $"Activation was successful, but could not update licensing resolver. Details: {updateResolverResult.Error}";
                m_Logger.LogError(errorDetails);
                return new ULFActivationResponse { ResponseCode = 500, ResponseStatus = errorDetails };
            }

            // On full success the status text is the activation result's Value, not a fixed
            // message.
            return new ULFActivationResponse { ResponseCode = result.Code, ResponseStatus = result.Value };
        }
    }
}
