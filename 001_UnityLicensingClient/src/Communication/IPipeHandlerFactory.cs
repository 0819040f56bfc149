using System.IO;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Creates the handler for one connected server stream.
    /// </summary>
    public interface IPipeHandlerFactory
    {
        PipeConnection CreatePipeHandler(Stream serverStream);
    }
}
