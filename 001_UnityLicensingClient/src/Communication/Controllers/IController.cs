using System.Threading;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// Handles one request synchronously and returns its response.
    /// </summary>
    public interface IController
    {
        Response HandleRequest(Message request, CancellationToken cancellationToken = default);
    }
}
