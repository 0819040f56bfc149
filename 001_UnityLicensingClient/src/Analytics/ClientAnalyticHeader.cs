/*
 * Builds the analytics header dictionary for this client. The constructor seeds six fixed fields.
 * Later calls can add the user agent and, on CI builds only, three CI environment variables
 * grouped under one nested 'environmentVariables' dictionary. The first variable added creates
 * that nested dictionary and the rest reuse it.
 */
using System;
using Unity.Licensing.Analytics;
using System.Collections.Generic;

namespace Unity.Licensing.Client.Analytics;

public class ClientAnalyticHeader : AnalyticHeader
{
    public ClientAnalyticHeader(string correlationId, string environment, string licensingClientProtocolVersion, string machineId, string platform, string version) : base(new Dictionary<string, object>
    {
        { "version", version },
        { "licensingClientProtocolVersion", licensingClientProtocolVersion },
        { "machineId", machineId },
        { "platform", platform },
        { "environment", environment},
        { "correlationId", correlationId },
    })
    {
    }

    private const string k_YamatoJobId = "YAMATO_JOB_ID";
    private const string k_YamatoJobFriendlyName = "YAMATO_JOBDEFINITION_FRIENDLY_NAME";
    private const string k_GitRevision = "GIT_REVISION";

    public void AddUserAgent(string userAgent)
    {
        HeaderData.Add("userAgent", userAgent);
    }

    /// <summary>
    /// Does nothing unless the build is flagged as CI; an unset environment variable is stored as a
    /// null value rather than skipped.
    /// </summary>
    public void AddCiEnvironmentVariables()
    {
        if (!LicensingClientAnalytics.IsBuildCi)
        {
            return;
        }

        AddYamatoJobId(Environment.GetEnvironmentVariable(k_YamatoJobId));
        AddYamatoJobName(Environment.GetEnvironmentVariable(k_YamatoJobFriendlyName));
        AddGitRevision(Environment.GetEnvironmentVariable(k_GitRevision));
    }

    public void AddYamatoJobId(string yamatoJobId)
    {
        AddEnvironmentVariable("yamatoJobId", yamatoJobId);
    }

    public void AddYamatoJobName(string yamatoJobName)
    { 
        AddEnvironmentVariable("yamatoJobName", yamatoJobName);
    }

    public void AddGitRevision(string gitRevision)
    {
        AddEnvironmentVariable("gitRevision", gitRevision);
    }

    /// <summary>
    /// The nested entry is a Dictionary, so adding the same key to it twice throws
    /// ArgumentException; each of the three Add methods can run only once per header without
    /// throwing.
    /// </summary>
    private void AddEnvironmentVariable(string key, string value)
    {
        if (HeaderData.ContainsKey("environmentVariables"))
        {
            ((Dictionary<string, object>)HeaderData["environmentVariables"]).Add(key, value);
            return;
        }
        HeaderData.Add("environmentVariables", new Dictionary<string, object>{{key, value}});
    }
}
