namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Creates a pipe server for a pipe name, with its connect and disconnect handlers attached.
    /// </summary>
    public interface IMultiClientPipeServerFactory<TServer> where TServer : MultiClientPipeServerBase
    {
        TServer Create(string pipeName, int maxConnections = 20);
    }
}
