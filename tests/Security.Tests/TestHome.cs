using System.Text;
using Unity.Licensing.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Points HOME (and the XDG folders the paths read) at a new temporary folder for one test, with
/// analytics off, and puts everything back on Dispose.
/// </summary>
public sealed class TestHome : IDisposable
{
    static readonly string[] k_Variables = { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TestingEnvironment" };
    readonly Dictionary<string, string> m_Saved = new();

    public string Path { get; } = Directory.CreateTempSubdirectory("security-tests-").FullName;

    public TestHome()
    {
        foreach (var name in k_Variables)
        {
            m_Saved[name] = Environment.GetEnvironmentVariable(name);
        }
        Set("HOME", Path);
        Set("XDG_DATA_HOME", null);
        Set("XDG_CONFIG_HOME", null);
        Set("TestingEnvironment", "1");
    }

    /// <summary>Sets an environment variable for this test only.</summary>
    public void Set(string name, string value)
    {
        m_Saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Runs the program's own entry point and returns its exit code and console output.</summary>
    public static (int ExitCode, string Output) Run(params string[] args)
    {
        var output = new StringWriter(new StringBuilder());
        var (savedOut, savedError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            var exitCode = MainProgram.Main(args).GetAwaiter().GetResult();
            return (exitCode, output.ToString());
        }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedError);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in m_Saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        try
        {
            Directory.Delete(Path, true);
        }
        catch (IOException)
        {
        }
    }
}
