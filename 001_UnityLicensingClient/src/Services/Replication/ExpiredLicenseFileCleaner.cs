/*
 * Deletes license files whose every entitlement group has fully expired. Clean maps the given
 * paths into parsed licenses using the certificate store, logs them, filters them with
 * IsLicenseDeletable and deletes each match. It counts only successful deletions. A file that
 * cannot be deleted is logged and skipped, so one failure never stops the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using log4net;

namespace Unity.Licensing.Client.Services.Replication
{
    public static class ExpiredLicenseFileCleaner
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ExpiredLicenseFileCleaner));

        public static void Clean(IEnumerable<string> licenseFiles, ILicensePublicKeyCertificateStore publicKeyCertificateStore)
        {
            var mapResult = LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, publicKeyCertificateStore, true);

            k_Log.Info("Start cleaning expired license file(s): " + Environment.NewLine +
                       string.Join(Environment.NewLine, mapResult.Licenses.Select(x => x.Path)));

            var deleted = 0;
            // The query is lazy, so IsLicenseDeletable runs as the loop enumerates it, after the
            // full path list has been logged.
            var deletableLicenseFiles = mapResult.Licenses.Where(IsLicenseDeletable)
                .Select(l => l.Path);

            foreach (var deletableLicenseFile in deletableLicenseFiles)
            {
                k_Log.Info("Deleting " + deletableLicenseFile);

                try
                {
                    File.Delete(deletableLicenseFile);
                    deleted++;
                }
                catch (Exception e)
                {
                    k_Log.Warn("Unable to delete " + deletableLicenseFile + ". This file is ignored", e);
                }
            }

            k_Log.Info($"Cleanup finished successfully, deleted {deleted} expired license file(s)");
        }

        private static bool IsLicenseDeletable(UnityLicense license)
        {
            // Any revocation keeps the file, whatever its dates say.
            if (license.Revocations != null && license.Revocations.Any())
            {
                return false;
            }

            // Every group needs both dates set and already in the past, so a group with a missing
            // date or with ValidTo tomorrow keeps the file. An empty group list passes All, so
            // such a license is deletable.
            return license.EntitlementGroups.All(x =>
                x.ValidFrom.HasValue
                && x.ValidFrom.GetValueOrDefault() < DateTime.UtcNow
                && x.ValidTo.HasValue
                && x.ValidTo.GetValueOrDefault() < DateTime.UtcNow);
        }
    }
}
