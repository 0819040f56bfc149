namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Outcome of the last borrow support check, carried in the borrow feature status
    /// notification. The numbers are part of the wire form, so members keep their values.
    /// </summary>
    public enum BorrowFeatureStatus
    {
        Unknown = 0,
        Success = 1,
        Failure = 2,
        LicenseBorrowForbidden = 3,
        LicenseBorrowNotSupported = 4
    }
}
