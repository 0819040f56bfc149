/*
 * Holds the borrow feature status and maximum borrow duration as settable values.
 */
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client;

public class LicensingClientState : ILicensingClientState
{
    public BorrowFeatureStatus BorrowFeatureStatus { get; set; }

    public int MaxBorrowDurationDays { get; set; }
}
