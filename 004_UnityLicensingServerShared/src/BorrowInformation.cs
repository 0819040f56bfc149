using System.Collections.Generic;

namespace Unity.Licensing.Server.Shared
{
    /// <summary>
    /// Client-side configuration for borrowing.
    /// </summary>
    public class BorrowInformation
    {
        /// <summary>
        /// Maps feature name to duration
        /// </summary>
        public Dictionary<string, int> MaxBorrowDurationDays { get; set; }
    }
}
