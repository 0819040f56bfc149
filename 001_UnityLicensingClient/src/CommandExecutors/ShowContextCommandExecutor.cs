/*
 * Prints every key/value pair dumped by the context provider: first a count line, then one
 * tab-indented row per pair with right-aligned keys. Success is recorded on an analytics span.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.CommandExecutors;

class ShowContextCommandExecutor : IExecutor
{
    readonly TextWriter m_Output;
    readonly IContextProvider m_ContextProvider;

    public ShowContextCommandExecutor(
        TextWriter output,
        IContextProvider contextProvider)
    {
        m_Output = output;
        m_ContextProvider = contextProvider;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task; Success is the only exit code this
    /// method returns.
    /// </summary>
    public Task<ExitCode> RunAsync()
    {
        using var span = LicensingClientAnalytics.ClientCliCommandSpan("ShowContext");
        DisplayContext(m_ContextProvider);
        span.SetIsSuccess(true);
        return Task.FromResult(ExitCode.Success);
    }

    private void DisplayContext(IContextProvider contextProvider)
    {
        IDictionary<string, string> info = contextProvider.Dump();

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"Using {info.Count} context values:");
        // DefaultIfEmpty(0) keeps Max from throwing on an empty dump. For keys "a" and "abcd" the
        // width is 4, so "a" prints as "   a".
        int longestKeyLength = info.Keys.Select(k => k.Length).DefaultIfEmpty(0).Max();
        foreach (var pair in info)
        {
            sb.AppendLine($"\t{pair.Key.PadLeft(longestKeyLength, ' ')}\t{pair.Value}");
        }
        sb.AppendLine();

        m_Output.Write(sb.ToString());
    }
}
