/*
 * Runs the client process: initializes the program, opens an analytics span, awaits the executor
 * and turns its outcome into an exit code. It then records that code on the span and disposes the
 * initializer, whether or not the executor threw.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.CommandExecutors.Startup;

namespace Unity.Licensing.Client;

internal class Program
{
    private readonly ILogger<Program> m_Logger;
    private readonly IExecutor m_Executor;
    public IExecutor Executor => m_Executor;
    private readonly ProgramInitializer m_ProgramInitializer;

    public Program(ILogger<Program> logger, IExecutor executor, ProgramInitializer programInitializer)
    {
        m_Logger = logger;
        m_Executor = executor;
        m_ProgramInitializer = programInitializer;
    }

    /// <summary>
    /// Synchronous entry point that blocks until RunAsync finishes and returns its exit code.
    /// </summary>
    public ExitCode Run() => RunAsync().ConfigureAwait(false).GetAwaiter().GetResult();

    public virtual async Task<ExitCode> RunAsync()
    {
        m_ProgramInitializer.Initialize();

        using var clientRunningSpan = LicensingClientAnalytics.ClientProcessSpanStart();

        m_Logger.LogInformation($"Analytics CorrelationId: {clientRunningSpan.CorrelationId}");
        var exitCode = ExitCode.UnknownError;

        try
        {
            // exitCode stays UnknownError only when the executor throws.
            return exitCode = await m_Executor.RunAsync();
        }
        catch (Exception e)
        {
            // The exception is reported to analytics and not rethrown, so control falls through
            // and the method returns UnknownError.
            LicensingClientAnalytics.SendTopApplicationError(e.Message);
        }
        finally
        {
            // Runs before the method returns, so the span records either the executor's code or
            // UnknownError.
            clientRunningSpan.SetExitCode((int)exitCode);
            clientRunningSpan?.Dispose();
            m_ProgramInitializer.Dispose();
        }

        return exitCode;
    }
}
