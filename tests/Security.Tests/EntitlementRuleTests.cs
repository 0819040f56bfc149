/*
 * Checks how license files and context bindings are judged, building the services from parsed
 * command-line arguments the way the program does. Files are written into a TestHome directory.
 * Every missing, corrupted, unsigned or foreign-signed file must come back as a group carrying
 * validation errors and granting nothing, while UpdateResolver still reports success. The last
 * test builds groups that require a single context key and checks which values the validator
 * flags.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Entitlement rules, through the resolver, context provider and validator as the
/// program's own DI builds them for the parsed command line.
/// </summary>
public class EntitlementRuleTests
{
    /// <summary>
    /// Id "Terms" gives the signature reference "#Terms" a target, and the far-off ValidTo leaves
    /// the signature as the only reason to reject the terms.
    /// </summary>
    const string k_Terms = "<License Id=\"Terms\" Type=\"Floating\"><EntitlementGroup Id=\"g1\" ProductName=\"P\" ValidTo=\"2099-01-01T00:00:00Z\">"
        + "<Entitlement Id=\"com.example.feature\"/></EntitlementGroup></License>";

    static ServiceProvider Build(params string[] args)
    {
        // AllowMultiInstance lets an option repeat, and the cast throws if parsing failed, so bad
        // arguments fail the test at once.
        var options = ((Parsed<Options>)new Parser(s => s.AllowMultiInstance = true).ParseArguments<Options>(args)).Value;
        return DependencyInjection.ConfigureServices(new ServiceCollection(), options, TextWriter.Null).BuildServiceProvider();
    }

    /// <summary>The terms signed with a key of our own: well formed, but not by the pinned certificate.</summary>
    static string SignedByAnotherKey()
    {
        // PreserveWhitespace keeps the text exactly as it was digested, because any whitespace
        // change would alter the signed content.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml("<root>" + k_Terms + "</root>");
        using var key = RSA.Create(2048);
        var signedXml = new SignedXml(document) { SigningKey = key };
        var reference = new Reference("#Terms");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(reference);
        // The signature carries its own RSA public key, so it checks against itself but does not
        // come from the pinned certificate.
        signedXml.KeyInfo.AddClause(new RSAKeyValue(key));
        signedXml.ComputeSignature();
        document.DocumentElement!.AppendChild(document.ImportNode(signedXml.GetXml(), true));
        return document.OuterXml;
    }

    [Theory]
    [InlineData("unsigned.xml")]
    [InlineData("foreign.xml")]
    [InlineData("foreign.ulf")]
    public void LicenseFileWithoutValidSignature_IsAnInvalidGroupThatGrantsNothing(string name)
    {
        using var home = new TestHome();
        var path = Path.Combine(home.Path, name);
        // The "foreign" files get the self-signed terms, and unsigned.xml gets the same terms with
        // no signature at all.
        File.WriteAllText(path, name.StartsWith("foreign") ? SignedByAnotherKey() : "<root>" + k_Terms + "</root>");
        using var provider = Build("--showAllEntitlements", "--license", path);
        var resolverProvider = provider.GetRequiredService<IEntitlementResolverProvider>();

        var result = resolverProvider.UpdateResolver(new[] { path });

        // The load as a whole succeeds; the failure appears only on the group.
        Assert.True(result.Success, result.Error);
        var group = Assert.Single(resolverProvider.GetAllEntitlementGroupsDetails());
        Assert.Equal(path, group.Path);
        Assert.Equal(new[] { EntitlementGroupError.LicenseFileCorrupted }, group.ValidationErrors);
        Assert.Empty(group.Entitlements);
        Assert.Empty(resolverProvider.Resolver!.GetAllEntitlementGroupsValidInContext());
    }

    /// <summary>
    /// A missing file and an empty .ulf are internal errors, while truncated XML counts as a
    /// corrupted license file.
    /// </summary>
    [Theory]
    [InlineData("missing.xml", null, EntitlementGroupError.InternalError)]
    [InlineData("broken.xml", "<License Id=", EntitlementGroupError.LicenseFileCorrupted)]
    [InlineData("empty.ulf", "", EntitlementGroupError.InternalError)]
    public void UnreadableLicenseFile_IsReportedNotThrown(string name, string content, EntitlementGroupError error)
    {
        using var home = new TestHome();
        var path = Path.Combine(home.Path, name);
        if (content != null)
        {
            File.WriteAllText(path, content);
        }
        using var provider = Build("--showAllEntitlements", "--license", path);
        var resolverProvider = provider.GetRequiredService<IEntitlementResolverProvider>();

        var result = resolverProvider.UpdateResolver(new[] { path });

        Assert.True(result.Success, result.Error);
        var group = Assert.Single(resolverProvider.GetAllEntitlementGroupsDetails());
        Assert.Equal((path, error), (group.Path, Assert.Single(group.ValidationErrors)));
    }

    [Theory]
    [InlineData("Legacy.MachineBinding1", null, true)]
    [InlineData("Legacy.MachineBinding1", "another-machine", false)]
    [InlineData("Legacy.MachineBinding2", "another-board", false)]
    [InlineData("EnvironmentUser", "someone-else", false)]
    [InlineData("Some.Unknown.Key", "x", true)]
    public void ContextValidation_RejectsAGroupBoundToAnotherMachine(string key, string value, bool valid)
    {
        using var home = new TestHome();
        using var provider = Build("--showEntitlements");
        var validator = provider.GetRequiredService<IContextValidator>();
        var group = new UnityLicenseEntitlementGroup
        {
            RequiredContext = new[] { KeyValuePair.Create(key, value ?? provider.GetRequiredService<IContextProvider>().GetValue(key)) }
        };

        var validation = validator.GetContextValidation(group);
        // ComputeValidationErrors writes into group.ValidationErrors, which is checked apart from
        // validation.IsValid.
        validator.ComputeValidationErrors(group);

        Assert.Equal(valid, validation.IsValid);
        Assert.Equal(valid, !group.ValidationErrors.Contains(EntitlementGroupError.LicenseInvalidBindings));
        Assert.Equal(key == "Some.Unknown.Key", validation.NoLicenseContextKeySupported);
        Assert.Equal(key.StartsWith("Legacy") && !valid, validation.IsLegacyMachineBindingFailedValidation);
    }
}
