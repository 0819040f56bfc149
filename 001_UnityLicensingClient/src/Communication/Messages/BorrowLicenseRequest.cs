#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to borrow a license for offline use for a number of days.
    /// </summary>
    public class BorrowLicenseRequest : Message
    {
        public int Days { get; set; }
    }
}
