/*
 * Pairs a pipe handler with the disposable scope it belongs to; disposing the connection disposes
 * the handler first and then the scope, and either one may be null.
 */
using System;

namespace Unity.Licensing.Client.Communication
{
    public sealed class PipeConnection : IDisposable
    {
        public IPipeHandler Handler { get; }
        IDisposable m_ConnectionScope;

        public PipeConnection(IPipeHandler pipeHandler, IDisposable connectionScope)
        {
            Handler = pipeHandler;
            // IDisposable that manages the lifetime of the connection scope
            m_ConnectionScope = connectionScope;
        }

        public void Dispose()
        {
            Handler?.Dispose();
            m_ConnectionScope?.Dispose();
        }
    }
}
