/*
 * Stands in for a license file that failed validation, so the file can still be listed as an
 * entitlement group that carries its error. It has no entitlements, no validity or update dates
 * and an unspecified license type. Its identifier, path and timestamp all come from the file path
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services
{
    public sealed partial class EntitlementResolverProvider : IEntitlementResolverProvider, IDisposable
    {
        partial class InvalidEntitlementGroup : IEntitlementGroup, IContextBoundData
        {
            public InvalidEntitlementGroup(string path, EntitlementGroupError validationError)
            {
                // Derived from the path, so the same bad file keeps its identifier across reloads.
                this.Identifier = string.Format(
                    "{0}{1}",
                    nameof(InvalidEntitlementGroup),
                    new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(path)))).ToString("D"));

                // Empty, so the group grants nothing but can still be enumerated like a valid one.
                this.Entitlements = new List<Entitlement>();

                var licenseFileInfo = new FileInfo(path);

                // FullName resolves a relative path against the current directory, the same way as
                // the full path hashed for the identifier.
                this.Path = licenseFileInfo.FullName;

                this.LastUpdateTime = licenseFileInfo.Exists 
                    ? licenseFileInfo.LastWriteTimeUtc 
                    : DateTime.UtcNow; // If the file doesn't exist we assume now

                // Holds only the one error passed in; the constructor adds no others.
                this.ValidationErrors = new HashSet<EntitlementGroupError>
                {
                    validationError
                };
            }

            public IEnumerable<KeyValuePair<string, string>> RequiredContext => null;
            public DateTime? ValidFrom => null;
            public DateTime? ValidTo => null;
            public DateTime? UpdateDate => null;
            public EntitlementResolver.License.Xml.Schema.LicenseType? LicenseType => EntitlementResolver.License.Xml.Schema.LicenseType.Unspecified;
            public string ProductName => k_Unknown;
        }
    }
}
