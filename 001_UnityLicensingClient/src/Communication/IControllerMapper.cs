using Unity.Licensing.Client.Communication.Controllers;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Picks the controller for a message type; null when no controller handles it.
    /// </summary>
    public interface IControllerMapper
    {
        IController GetController(string messageType, IPipeContext pipeContext);
    }
}
