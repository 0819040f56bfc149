using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// A response whose overall code is 207 and whose real outcomes are per item.
    /// </summary>
    public interface IMultiStatusResponse
    {
        IEnumerable<SubStatus> GetSubStatuses();
    }
}
