/*
 * Creates a TPipeHandler for each incoming server stream, each in its own DI scope, with a logger
 * whose category is the handler type plus a per-type sequence number. The scope is handed to the
 * PipeConnection together with the handler.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Unity.Licensing.Client.Communication
{
    internal class ScopedPipeHandlerFactory<TPipeHandler> : IPipeHandlerFactory
        where TPipeHandler : IPipeHandler
    {
        private readonly IServiceProvider m_ServiceProvider;

        public ScopedPipeHandlerFactory(IServiceProvider serviceProvider) => m_ServiceProvider = serviceProvider;

        public PipeConnection CreatePipeHandler(Stream serverStream)
        {
            IServiceScope currentScope = m_ServiceProvider.CreateScope();
            // AddOrUpdate stores 0 on the first call for the type and otherwise stores the
            // previous value plus one, returning the stored value; the next line adds one, so the
            // first handler gets id 1 and the second gets id 2.
            int pipeHandlerCount = s_InstanceCounts.AddOrUpdate(typeof(TPipeHandler), 0, (_, cnt) => Interlocked.Increment(ref cnt)); //Thread-safe counter of PipeHandler instances of a given type
            int pipeHandlerId = Interlocked.Increment(ref pipeHandlerCount);
            string categoryName = $"{typeof(TPipeHandler)}#{pipeHandlerId}";
            // Falls back to NullLogger when the scope has no ILoggerFactory.
            ILogger logger = currentScope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(categoryName) ?? NullLogger.Instance;

            // The logger and stream are passed as explicit constructor arguments, and
            // ActivatorUtilities resolves any other constructor parameters from the new scope.
            return new PipeConnection(ActivatorUtilities.CreateInstance<TPipeHandler>(currentScope.ServiceProvider, logger, serverStream), currentScope);
        }

        /// <summary>
        /// Being static in a generic class, one dictionary exists per TPipeHandler, and it outlives
        /// any factory instance.
        /// </summary>
        private static ConcurrentDictionary<Type, int> s_InstanceCounts = new();
    }
}
