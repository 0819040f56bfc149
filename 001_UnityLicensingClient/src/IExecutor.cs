/*
 * Contract for a component that runs asynchronously and reports an ExitCode.
 */
using System.Threading.Tasks;

namespace Unity.Licensing.Client
{
    internal interface IExecutor
    {
        Task<ExitCode> RunAsync();
    }
}
