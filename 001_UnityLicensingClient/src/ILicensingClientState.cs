/*
 * Mutable client state: the current borrow feature status and the maximum borrow duration in days.
 */
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client
{
    public interface ILicensingClientState
    {
        BorrowFeatureStatus BorrowFeatureStatus { get; set; }
        int MaxBorrowDurationDays { get; set; }
    }
}
