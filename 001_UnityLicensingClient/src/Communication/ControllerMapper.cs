/*
 * Adapts a delegate to IControllerMapper: GetController calls the supplied function with the
 * message type and pipe context and returns whatever it yields, null included.
 */
using System;
using Unity.Licensing.Client.Communication.Controllers;

namespace Unity.Licensing.Client.Communication
{
    internal class ControllerMapper : IControllerMapper
    {
        readonly Func<string, IPipeContext, IController> m_ControllerMapper;

        public ControllerMapper(Func<string, IPipeContext, IController> controllerMapper)
        {
            m_ControllerMapper = controllerMapper;
        }

        public IController GetController(string messageType, IPipeContext pipeContext)
        {
            return m_ControllerMapper(messageType, pipeContext);
        }
    }
}
