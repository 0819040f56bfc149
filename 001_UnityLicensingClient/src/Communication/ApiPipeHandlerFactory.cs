/*
 * Creates one ApiPipeHandler for each pipe connection inside its own DI scope, so scoped services
 * are shared only within that connection. The scope is passed to PipeConnection together with the
 * handler.
 */
using System;
using System.IO.Pipes;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiPipeHandlerFactory : IPipeHandlerFactory
    {
        private readonly IServiceProvider m_ServiceProvider;

        public ApiPipeHandlerFactory(IServiceProvider serviceProvider)
        {
            m_ServiceProvider = serviceProvider;
        }

        public PipeConnection CreatePipeHandler(Stream serverStream)
        {
            var scope = this.m_ServiceProvider.CreateScope();
            // ActivatorUtilities resolves the remaining constructor parameters from the scope,
            // while the stream and an IPC-encoded serializer are supplied directly.
            return new PipeConnection(
                ActivatorUtilities.CreateInstance<ApiPipeHandler>(
                    scope.ServiceProvider, 
                    serverStream,
                    new JsonSerializer{ Encoding = IpcConst.ByteEncoding }),
                scope);
        }
    }
}
