/*
 * Process exit codes for the client; spans such as BackgroundProcessSpan record their integer
 * values.
 */
namespace Unity.Licensing.Client
{
    public enum ExitCode
    {
        /// <summary>
        /// Ok is an alias for Success, so both are 0. The members after it count up from there:
        /// InvalidArguments is 1 and ContextProviderException is 37. Inserting a member in this run
        /// renumbers every later one, while UnknownError stays fixed at 1000.
        /// </summary>
        Success = 0,
        Ok = Success,
        InvalidArguments,
        InvalidCredentials,
        OrgIdMissing,
        PaclDownloadFailed,
        ContextInitializationFailed,
        ReplicationServiceInitializationFailed,
        OrchestratorInitializationFailed,
        FloatingServiceInitializationFailed,
        PackageServiceInitializationFailed,
        AccessTokenInitializationFailed,
        MultiClientPipeServerStartFailed,
        GenerateLicenseActivationFailed,
        SyncEntitlementsFailed,
        NoValidEntitlementFound,
        UpdateLicenseFailed,
        GetSeatsFailed,
        SeatsUpdateFailed,
        GetEntitlementsFailed,
        AcquireLicenseFailed,
        RenewLeaseFailed,
        ReturnLeaseFailed,
        LicenseBorrowNotSupported,
        LicenseBorrowFailed,
        InvalidUserInput,
        MachineContextNotRegistered,
        UlfActivationFailed,
        UlfUpdateFailed,
        UlfReturnFailed,
        ActivateSessionFailed,
        DestroySessionFailed,
        PaclFileNotFound,
        LicenseBorrowNotAllowed,
        ParsingError,
        InstanceAlreadyRunning,
        OptionError,
        InternalError,
        ContextProviderException,
        UnknownError = 1000
    }
}
