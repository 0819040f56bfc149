using System.Diagnostics;
using System.Text.Json;

namespace Security.Tests;

/// <summary>
/// Starts the stand-in server (stubs/Stubs.csproj, built beside the tests) as a child process on a
/// free 127.0.0.1 port, points the client's settings at it, reads back the requests it logged, and
/// stops it on Dispose.
/// </summary>
public sealed class StubServer : IDisposable
{
    const string k_ListeningPrefix = "listening on ";
    static readonly TimeSpan k_StartTimeout = TimeSpan.FromSeconds(30);

    readonly Process m_Process;

    /// <summary>The stand-in's address, e.g. http://127.0.0.1:41234 (no trailing slash).</summary>
    public string BaseUrl { get; }

    /// <summary>The file the stand-in writes one JSON line per request to.</summary>
    public string LogPath { get; }

    /// <param name="configPath">Optional remote configuration file to serve instead of stubs/remote-config.json.</param>
    public StubServer(string configPath = null)
    {
        LogPath = Path.Combine(Path.GetTempPath(), $"stubs-{Guid.NewGuid():N}.log");
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Stubs.dll"));
        startInfo.ArgumentList.Add("--port");
        startInfo.ArgumentList.Add("0");
        startInfo.ArgumentList.Add("--log");
        startInfo.ArgumentList.Add(LogPath);
        if (configPath != null)
        {
            startInfo.ArgumentList.Add("--config");
            startInfo.ArgumentList.Add(configPath);
        }

        m_Process = Process.Start(startInfo) ?? throw new InvalidOperationException("The stand-in did not start.");
        m_Process.ErrorDataReceived += (_, _) => { };
        m_Process.BeginErrorReadLine();
        var readLine = Task.Run(() =>
        {
            string line;
            while ((line = m_Process.StandardOutput.ReadLine()) != null)
            {
                if (line.StartsWith(k_ListeningPrefix))
                {
                    return line.Substring(k_ListeningPrefix.Length).Trim().TrimEnd('/');
                }
            }
            return null;
        });
        if (!readLine.Wait(k_StartTimeout) || readLine.Result == null)
        {
            Dispose();
            throw new InvalidOperationException("The stand-in did not report its address.");
        }
        BaseUrl = readLine.Result;
        // Keep draining its output so the child never blocks on a full pipe.
        Task.Run(() =>
        {
            try
            {
                while (m_Process.StandardOutput.ReadLine() != null)
                {
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }
        });
    }

    /// <summary>
    /// Points every remote service setting of the client at the stand-in, for the test of <paramref name="home"/> only.
    /// </summary>
    public void PointClientAt(TestHome home)
    {
        home.Set("UNITY_LICENSING_SERVER_BASE_URL", BaseUrl);
        home.Set("UNITY_LICENSING_core", BaseUrl);
        home.Set("UNITY_LICENSING_license", BaseUrl);
        home.Set("UNITY_LICENSING_activation", BaseUrl);
        home.Set("UNITY_LICENSING_identity", BaseUrl);
        home.Set("UNITY_LICENSING_servicesConfigBaseUrl", BaseUrl + "/config");
        home.Set("UNITY_LICENSING_packageAccessControlListBaseUrl", BaseUrl + "/packages");
    }

    /// <summary>The requests logged so far, one parsed JSON line each (method, path, query, status, body...).</summary>
    public IReadOnlyList<JsonElement> Requests()
    {
        var requests = new List<JsonElement>();
        using var stream = new FileStream(LogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length > 0)
            {
                requests.Add(JsonDocument.Parse(line).RootElement.Clone());
            }
        }
        return requests;
    }

    /// <summary>The "METHOD /path" of every request logged so far.</summary>
    public IReadOnlyList<string> RequestLines()
    {
        return Requests().Select(r => $"{r.GetProperty("method").GetString()} {r.GetProperty("path").GetString()}").ToList();
    }

    public void Dispose()
    {
        try
        {
            if (!m_Process.HasExited)
            {
                m_Process.Kill(true);
                m_Process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        m_Process.Dispose();
        try
        {
            File.Delete(LogPath);
        }
        catch (IOException)
        {
        }
    }
}
