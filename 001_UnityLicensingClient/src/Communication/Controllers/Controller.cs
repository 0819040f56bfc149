/*
 * Base for typed request controllers, bridging the untyped IController entry point to a typed
 * handler.
 */
using System.Threading;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    public abstract class Controller<TMessage> : IController where TMessage : Message
    {
        public abstract Response HandleRequest(TMessage request, CancellationToken ct = default);

        /// <summary>
        /// A message of any other type makes this cast throw InvalidCastException.
        /// </summary>
        Response IController.HandleRequest(Message request, CancellationToken cancellationToken) => HandleRequest((TMessage)request, cancellationToken);
    }
}
