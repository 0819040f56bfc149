/*
 * Lets a client borrow a license lease for a number of days through the licensing orchestrator.
 * Counts below 1 are rejected with 400 before the orchestrator is called. Otherwise the
 * orchestrator's async call is waited on synchronously, and its code, together with its error or a
 * success text, forms the response.
 */
using System.Threading;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class BorrowLicenseController:Controller<BorrowLicenseRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;

        public BorrowLicenseController(ILicensingOrchestrator orchestrator)
        {
            m_Orchestrator = orchestrator;
        }

        public override Response HandleRequest(BorrowLicenseRequest licenseRequest, CancellationToken ct = default)
        {
            // For example Days = 0 gives the status "Cannot borrow license for 0 days. Must be a
            // valid number over 0."
            if (licenseRequest.Days < 1)
            {
                return new BorrowLicenseResponse
                {
                    ResponseCode = 400, ResponseStatus = $"Cannot borrow license for {licenseRequest.Days} days. Must be a valid number over 0."
                };
            }

            var borrowTask = m_Orchestrator.BorrowLicenseLease(licenseRequest.Days, ct);

            var result = borrowTask.ConfigureAwait(false).GetAwaiter().GetResult();
            if(!result.Success)
            {
                return new BorrowLicenseResponse
                {
                    ResponseCode = result.Code, ResponseStatus = result.Error
                };
            }

            // The orchestrator's own code is passed on for success as well, not a fixed 200.
            return new BorrowLicenseResponse{ResponseCode = result.Code, ResponseStatus = $"Successfully borrowed license for {licenseRequest.Days} days"};
        }
    }
}
