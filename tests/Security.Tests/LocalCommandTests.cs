/*
 * Runs the program's local commands end to end through TestHome.Run, checking exit codes, console
 * output and the files written. Each test starts from NewHome, a fresh test home whose remote
 * configuration and package list URLs point at a closed port. Licence files go either into the
 * licenses folder under UnityFolder, which the listing commands read, or elsewhere in the home and
 * are then passed with --license. The fixed licence parses as XML, but its signature never
 * verifies, so every test sees it as invalid.
 */
using Unity.Licensing.Client;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The commands that run on this machine alone, through the program's own entry point.
/// </summary>
public class LocalCommandTests
{
    // A signature that cannot verify (no licence file can pass the check).
    const string k_BadSignature =
        "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>" +
        "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"/>" +
        "<SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\"/><Reference URI=\"#Terms\">" +
        "<Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"/></Transforms>" +
        "<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/><DigestValue>AAAA</DigestValue></Reference>" +
        "</SignedInfo><SignatureValue>AAAA</SignatureValue></Signature>";

    // A well-formed licence in the layout UnityLicense reads, with that signature.
    const string k_TamperedLicense =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><License Id=\"Terms\" Type=\"Floating\">" +
        "<EntitlementGroup Id=\"group-1\" ProductName=\"Editor Pro\" ValidTo=\"2099-01-01T00:00:00Z\">" +
        "<Entitlement Id=\"com.example.editor\" Count=\"1\"/></EntitlementGroup></License>" + k_BadSignature + "</root>";

    /// <summary>A test home whose remote configuration points at a closed port on this machine.</summary>
    static TestHome NewHome()
    {
        var home = new TestHome();
        home.Set("UNITY_LICENSING_servicesConfigBaseUrl", "http://127.0.0.1:9/config");
        home.Set("UNITY_LICENSING_packageAccessControlListBaseUrl", "http://127.0.0.1:9/packages");
        return home;
    }

    /// <summary>
    /// The per-user data folder inside the test home. The tests below expect licences, the log, the
    /// package list and default activation files under it.
    /// </summary>
    static string UnityFolder(TestHome home) => Path.Combine(home.Path, ".local", "share", "Unity");

    static string WriteLicense(string folder, string name, string content)
    {
        // Creating the folder first keeps WriteAllText from failing on a missing directory. A file
        // of the same name is overwritten, and the full path is returned for output checks.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// For --help, the pattern needs --showContext on one line and --version with its help text on
    /// a later line, with (.*\n)* spanning the lines between. For --version, the whole output must
    /// be a name and a three-part version.
    /// </summary>
    [Theory]
    [InlineData("--help", @"--showContext .*\n(.*\n)*  --version +Display version information\.")]
    [InlineData("--version", @"^\S+ \d+\.\d+\.\d+\s*$")]
    public void HelpAndVersion_PrintAndExitZero(string option, string expected)
    {
        using var home = NewHome();

        var (exitCode, output) = TestHome.Run(option);

        // Help and version are expected to exit with ExitCode.Ok, not the ExitCode.Success the
        // commands below expect.
        Assert.Equal((int)ExitCode.Ok, exitCode);
        Assert.Matches(expected, output);
    }

    [Fact]
    public void WrongOption_PrintsParseErrorAndExitsOptionError()
    {
        using var home = NewHome();

        var (exitCode, output) = TestHome.Run("--no-such-option");

        Assert.Equal((int)ExitCode.OptionError, exitCode);
        // The parser's error type name and its message both reach the console.
        Assert.Contains("UnknownOptionError", output);
        Assert.Contains("Option 'no-such-option' is unknown.", output);
    }

    [Fact]
    public void ShowContext_PrintsThisMachinesContextValues()
    {
        using var home = NewHome();

        var (exitCode, output) = TestHome.Run("--showContext");

        // Passing output as the message shows the program's console text whenever the exit code is
        // wrong.
        Assert.True(exitCode == (int)ExitCode.Success, output);
        Assert.Matches(@"Using \d+ context values:", output);
        // Regex.Escape keeps a machine name with dots or other regex characters from changing the
        // pattern. The name must follow the tab after DeviceName and end the line.
        Assert.Matches($@"\t\s*DeviceName\t{System.Text.RegularExpressions.Regex.Escape(Environment.MachineName)}\r?\n", output);
        Assert.Contains($"EnvironmentUser\t{Environment.UserName}", output);
    }

    [Fact]
    public void ShowAllEntitlements_ListsTamperedLicenceFileAsInvalid()
    {
        using var home = NewHome();
        var path = WriteLicense(Path.Combine(UnityFolder(home), "licenses"), "tampered.xml", k_TamperedLicense);

        var (exitCode, output) = TestHome.Run("--showAllEntitlements");

        Assert.True(exitCode == (int)ExitCode.Success, output);
        // The tampered file is listed by path and reported as corrupted.
        Assert.Contains($"Path: {path}", output);
        Assert.Contains("Status: LicenseFileCorrupted", output);
        Assert.Contains("\tvalidation error: The license file is corrupted or its signature is invalid", output);
        // No entitlement id from a file whose signature fails may appear.
        Assert.DoesNotContain("com.example.editor", output);
    }

    [Fact]
    public void ShowEntitlements_HidesInvalidLicenceFiles()
    {
        using var home = NewHome();
        var path = WriteLicense(Path.Combine(UnityFolder(home), "licenses"), "tampered.xml", k_TamperedLicense);

        var (exitCode, output) = TestHome.Run("--showEntitlements");

        Assert.True(exitCode == (int)ExitCode.Success, output);
        // With only an invalid file present, the listing reports no licences at all and never
        // names the file.
        Assert.Contains("No licenses were found.", output);
        Assert.DoesNotContain(path, output);
    }

    [Fact]
    public void ShowAllEntitlements_WithRepeatedLicenseOption_ListsOnlyTheGivenFiles()
    {
        using var home = NewHome();
        var inFolder = WriteLicense(Path.Combine(UnityFolder(home), "licenses"), "in-folder.xml", k_TamperedLicense);
        var unsigned = WriteLicense(home.Path, "unsigned.xml", "<License Id=\"Terms\"><EntitlementGroup Id=\"g\"/></License>");
        var missing = Path.Combine(home.Path, "missing.xml");

        // Giving --license twice limits the listing to those two paths, and the file in the
        // licenses folder is skipped. An unsigned file is reported LicenseFileCorrupted, and a
        // path that does not exist is reported InternalError.
        var (exitCode, output) = TestHome.Run("--showAllEntitlements", "--license", unsigned, "--license", missing);

        Assert.True(exitCode == (int)ExitCode.Success, output);
        // With carriage returns removed, the newline after the path checks that the whole path is
        // printed and ends the line.
        Assert.Contains($"Path: {unsigned}\n", output.Replace("\r", ""));
        Assert.Contains("Status: LicenseFileCorrupted", output);
        Assert.Contains($"Path: {missing}", output);
        Assert.Contains("Status: InternalError", output);
        Assert.DoesNotContain(inFolder, output);
    }

    [Fact]
    public void GenerateActivationRequest_WritesRequestFromThisMachinesContext()
    {
        using var home = NewHome();
        var folder = Path.Combine(home.Path, "requests");

        // The requests folder is not created beforehand, so the command must create it before
        // writing licenseActivationFile.alf there.
        var (exitCode, output) = TestHome.Run("--generate-activation-request", "--activation-folder-path", folder,
            "--activation-product-name", "Editor", "--activation-product-version", "6000.0.1");

        Assert.True(exitCode == (int)ExitCode.Success, output);
        var file = Path.Combine(folder, "licenseActivationFile.alf");
        Assert.Contains(file, output);
        var request = File.ReadAllText(file);
        Assert.Contains("<ProductName>Editor</ProductName>", request);
        Assert.Contains("<ProductVersion>6000.0.1</ProductVersion>", request);
        Assert.Contains($"<ComputerName>{Environment.MachineName}</ComputerName>", request);
        // The machine id is checked only for presence, because its value depends on the machine.
        Assert.Contains("<MachineID Value=\"", request);
    }

    [Fact]
    public void GenerateActivationRequest_WithoutFolder_WritesToTheUserFolder()
    {
        using var home = NewHome();

        var (exitCode, output) = TestHome.Run("--generate-activation-request",
            "--activation-product-name", "Editor", "--activation-product-version", "1");

        Assert.True(exitCode == (int)ExitCode.Success, output);
        // Without --activation-folder-path, the request file lands directly in the user data
        // folder.
        Assert.True(File.Exists(Path.Combine(UnityFolder(home), "licenseActivationFile.alf")), output);
    }

    [Fact]
    public void GenerateAlfRequest_WritesRequestAtTheGivenPath()
    {
        using var home = NewHome();
        var file = Path.Combine(home.Path, "requests", "manual.alf");

        // This command takes a full file path rather than a folder, and puts the version into
        // UnityVersion rather than ProductVersion.
        var (exitCode, output) = TestHome.Run("--generate-alf-request", "--activation-file-path", file,
            "--activation-product-version", "6000.0.1");

        Assert.True(exitCode == (int)ExitCode.Success, output);
        Assert.Contains(file, output);
        var request = File.ReadAllText(file);
        Assert.Contains("<UnityVersion>6000.0.1</UnityVersion>", request);
        Assert.Contains($"<ComputerName>{Environment.MachineName}</ComputerName>", request);
    }

    [Theory]
    [InlineData("Product name can't be empty.", "--generate-activation-request", "--activation-folder-path", "requests", "--activation-product-version", "1")]
    [InlineData("Product name and Product version can't both be empty", "--generate-activation-request", "--activation-folder-path", "requests")]
    [InlineData("it must have file extension .alf", "--generate-alf-request", "--activation-file-path", "requests/manual.txt")]
    public void ActivationRequest_WithMissingInput_FailsWithGenerateError(string error, params string[] args)
    {
        using var home = NewHome();
        // Arguments that begin with requests are rebased onto the home path, so every case writes
        // inside the test home.
        args = args.Select(a => a.StartsWith("requests") ? Path.Combine(home.Path, a) : a).ToArray();

        var (exitCode, output) = TestHome.Run(args);

        // Each case leaves out a needed input or uses a wrong extension. All of them must fail
        // with the same exit code and their own message.
        Assert.Equal((int)ExitCode.GenerateLicenseActivationFailed, exitCode);
        Assert.Contains(error, output);
        // A failed request writes no file: the requests folder either does not exist or is empty.
        Assert.False(Directory.Exists(Path.Combine(home.Path, "requests")) && Directory.EnumerateFiles(Path.Combine(home.Path, "requests")).Any());
    }

    [Fact]
    public void PackagesShowAcl_WithoutCachedList_FailsWithPaclFileNotFound()
    {
        using var home = NewHome();

        var (exitCode, output) = TestHome.Run("--packages-show-acl");

        Assert.Equal((int)ExitCode.PaclFileNotFound, exitCode);
        // The message names the exact path expected for the cached list, under licenses/packages
        // in the user data folder.
        Assert.Contains("Local PACL file not found: " + Path.Combine(UnityFolder(home), "licenses", "packages", "packageAccessControlList.xml"), output);
    }

    [Fact]
    public void PackagesShowAcl_WithCachedList_ShowsItOnlyWhenItsSignatureVerifies()
    {
        using var home = NewHome();
        // A cached list carrying the unverifiable signature.
        WriteLicense(Path.Combine(UnityFolder(home), "licenses", "packages"), "packageAccessControlList.xml",
            "<root><PackageAccessControlList Id=\"Terms\"><LicensedPackages><Package Id=\"com.example.pkg\"/></LicensedPackages>" +
            "</PackageAccessControlList>" + k_BadSignature + "</root>");

        var (exitCode, output) = TestHome.Run("--packages-show-acl");

        // The command still succeeds and prints its heading, but no package id from the unverified
        // list appears.
        Assert.True(exitCode == (int)ExitCode.Success, output);
        Assert.Contains("LicensedPackages in local package access control list:", output);
        Assert.DoesNotContain("com.example.pkg", output);
    }

    [Fact]
    public void Debug_LogsToConsoleAndToTheLogFileUnderHome()
    {
        using var home = NewHome();

        var (exitCode, output) = TestHome.Run("--showContext", "--debug");

        Assert.True(exitCode == (int)ExitCode.Success, output);
        // --debug sends debug lines to the console, tagged with the logging class's full name.
        Assert.Contains("DEBUG [Unity.Licensing.Client.CommandExecutors.Startup.ProgramInitializer]", output);
        var logFile = Path.Combine(UnityFolder(home), "Unity.Licensing.Client.log");
        Assert.True(File.Exists(logFile), output);
        // FileShare.ReadWrite lets the test read the log even while a writer still holds it open.
        using var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var log = reader.ReadToEnd();
        // The log records the command-line arguments of the run.
        Assert.Contains("Command line arguments:  --showContext --debug", log);
        Assert.Contains("DEBUG", log);
    }
}
