/*
 * Refreshes the entitlement resolver from the license files in the options, then prints the
 * entitlement groups as text. If the refresh fails, the error is printed and
 * NoValidEntitlementFound is returned. DisplayEntitlements is static and builds the whole output.
 * By default it drops groups that have validation errors; with showAllEntitlements it shows every
 * group with its status and errors. Each group lists only the fields that have values, then its
 * entitlements sorted by identifier, with any custom XML indented beneath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.Enums;

namespace Unity.Licensing.Client.CommandExecutors;

class ShowEntitlementsCommandExecutor : IExecutor
{
    readonly Options m_Options;
    readonly TextWriter m_Output;
    readonly IEntitlementResolverProvider m_ResolverProvider;

    public ShowEntitlementsCommandExecutor(
        Options opts,
        TextWriter consoleOut,
        IEntitlementResolverProvider resolverProvider)
    {
        m_Options = opts;
        m_Output = consoleOut;
        m_ResolverProvider = resolverProvider;
    }

    public async Task<ExitCode> RunAsync()
    {
        // The span name tells the two command variants apart in analytics.
        using var span = LicensingClientAnalytics
            .ClientCliCommandSpan(m_Options.ShowAllEntitlements ? "ShowAllEntitlements" : "ShowEntitlements");

        var result = m_ResolverProvider.UpdateResolver(m_Options.LicenseFiles, source: UpdateResolverSource.Unknown);
        if (!result.Success)
        {
            await m_Output.WriteLineAsync("There was a problem while resolving entitlements: " + result.Error);
            span.SetIsSuccess(false);
            return ExitCode.NoValidEntitlementFound;
        }

        // The enumeration is materialized because DisplayEntitlements takes an IList and may
        // enumerate it more than once.
        var allLicenseInformation = m_ResolverProvider.GetAllEntitlementGroupsDetails().ToList();
        await m_Output.WriteAsync(DisplayEntitlements(allLicenseInformation, m_Options.ShowAllEntitlements));
        span.SetIsSuccess(true);
        return ExitCode.Success;
    }

    public static string DisplayEntitlements(IList<IEntitlementGroup> allLicenseInformation, bool showAllEntitlements = false)
    {
        // Filtering happens before the empty check. If every group has validation errors, the
        // output is "No licenses were found." unless showAllEntitlements is set.
        if (!showAllEntitlements)
            allLicenseInformation = allLicenseInformation
                .Where(x => !x.ValidationErrors.Any())
                .ToList();

        StringBuilder sb = new StringBuilder();

        if (!allLicenseInformation.Any())
        {
            sb.AppendLine("No licenses were found.");
            return sb.ToString();
        }

        foreach (var entitlementGroup in allLicenseInformation)
        {
            sb.AppendLine($"Path: {entitlementGroup.Path}");
            // A lease token is printed only for UnityLicenseEntitlementGroup instances whose token
            // is non-empty.
            if (entitlementGroup is UnityLicenseEntitlementGroup ulf && !string.IsNullOrEmpty(ulf.LeaseToken))
            {
                sb.AppendLine($"Lease Token: {ulf.LeaseToken}");
            }
            if (!string.IsNullOrEmpty(entitlementGroup.ProductName))
            {
                sb.AppendLine($"Product Name: {entitlementGroup.ProductName}");
            }

            if (entitlementGroup.LicenseType is not null)
            {
                sb.AppendLine($"License Type: {entitlementGroup.LicenseType}");
            }

            if (entitlementGroup.ValidFrom.HasValue)
            {
                sb.AppendLine($"Start Date: {entitlementGroup.ValidFrom.Value.ToDisplayLocal()}");
            }
            if (entitlementGroup.ValidTo.HasValue)
            {
                sb.AppendLine($"Expiration Date: {entitlementGroup.ValidTo.Value.ToDisplayLocal()}");
            }

            // The subscription end date is shown only for groups that are assigned or flagged
            // IsUlf, even if other groups have a value.
            if (entitlementGroup.IsAssigned || entitlementGroup.IsUlf)
            {
                if (entitlementGroup.SubscriptionEndDate.HasValue)
                {
                    sb.AppendLine($"Subscription End Date: {entitlementGroup.SubscriptionEndDate.Value.ToDisplayLocal()}");
                }
            }

            if (entitlementGroup.UpdateDate.HasValue)
            {
                sb.AppendLine($"Update Date: {entitlementGroup.UpdateDate.Value.ToDisplayLocal()}");
            }

            if (showAllEntitlements)
            {
                sb.AppendLine($"Status: {entitlementGroup.GetStatus().ToString()}");

                foreach (EntitlementGroupError validationError in entitlementGroup.ValidationErrors)
                {
                    sb.AppendLine($"\tvalidation error: {validationError.GetDescription()}");
                }
            }
            if (!string.IsNullOrEmpty(entitlementGroup.Identifier))
            {
                sb.AppendLine($"EntitlementGroupId: {entitlementGroup.Identifier}");//For Debug purposes
            }

            // Sorting by identifier gives each group's entitlements a fixed display order.
            foreach (var entitlement in entitlementGroup.Entitlements.OrderBy(e => e.Identifier))
            {
                sb.AppendLine("\t" + entitlement.Identifier);
                if (entitlement.CustomData != null)
                {
                    // The custom data's OuterXml is reparsed through XElement so that ToString
                    // gives indented XML. It is then split into lines so each line can carry two
                    // leading tabs.
                    foreach (var line in XElement
                             .Parse(entitlement.CustomData.OuterXml)
                             .ToString()
                             .Split('\n'))
                    {
                        sb.AppendLine("\t\t" + line);
                    }
                }
            }

            // A blank line separates consecutive groups.
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
