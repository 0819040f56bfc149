/*
 * Compares a previous and a current set of entitlement groups and reports each change as an
 * EntitlementGroupChangeDetails, which pairs a change reason with the groups it affects. Diff
 * first matches groups by Identifier (ordinal) to find removed groups, added groups and invalid
 * groups that appeared or vanished. It then pairs the groups present on both sides and tests each
 * pair for entitlement, date, product name, validation and update date changes. ChangeType folds
 * each reason into None, Added, Modified or Removed for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Extensions
{
    public class EntitlementGroupChangeDetails
    {
        public EntitlementGroupChangeDetails(
            EntitlementGroupChangeReason changeReason = EntitlementGroupChangeReason.None,
            IEnumerable<IEntitlementGroup> entitlementGroups = null)
        {
            ChangeReason = changeReason;
            EntitlementGroups = entitlementGroups;
        }

        /// <summary>
        /// Reason for change of <see cref="IEntitlementGroup"/>
        /// </summary>
        public EntitlementGroupChangeReason ChangeReason { get; }

        /// <summary>
        /// All <see cref="IEntitlementGroup"/> with <see cref="ChangeReason"/>
        /// </summary>
        public IEnumerable<IEntitlementGroup> EntitlementGroups { get; }

        /// <summary>
        /// FirstLoad and each field-level change count as Modified, and only EntitlementGroupAdded
        /// counts as Added. Removal, revocation, return and either expiry count as Removed.
        /// </summary>
        public EntitlementGroupChangeType ChangeType
        {
            get
            {
                switch (ChangeReason)
                {
                    case EntitlementGroupChangeReason.None:
                        return EntitlementGroupChangeType.None;
                    case EntitlementGroupChangeReason.EndDateModified:
                    case EntitlementGroupChangeReason.ValidationErrorsModified:
                    case EntitlementGroupChangeReason.ProductNameModified:
                    case EntitlementGroupChangeReason.EntitlementsAdded:
                    case EntitlementGroupChangeReason.EntitlementsRemoved:
                    case EntitlementGroupChangeReason.FirstLoad:
                    case EntitlementGroupChangeReason.UpdateDateModified:
                        return EntitlementGroupChangeType.Modified;
                    case EntitlementGroupChangeReason.EntitlementGroupAdded:
                        return EntitlementGroupChangeType.Added;
                    case EntitlementGroupChangeReason.EntitlementGroupRemoved:
                    case EntitlementGroupChangeReason.EntitlementGroupRevoked:
                    case EntitlementGroupChangeReason.EntitlementGroupReturned:
                    case EntitlementGroupChangeReason.EntitlementGroupEndDateExpired:
                    case EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired:
                        return EntitlementGroupChangeType.Removed;
                    // A reason value outside the listed members throws rather than getting a kind.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }

    public static class EntitlementGroupExtensions
    {
        /// <summary>
        /// Compare previously cached <see cref="IEntitlementGroup"/> with newly resolved <see cref="IEntitlementGroup"/> and
        /// detect which <see cref="IEntitlementGroup"/> were added/removed or if e.g. the validations of an
        /// <see cref="IEntitlementGroup"/> have changed.
        /// </summary>
        /// <param name="currentEntitlementGroups"></param>
        /// <param name="previousEntitlementGroups"></param>
        /// <returns></returns>
        public static IEnumerable<EntitlementGroupChangeDetails> Diff(
            this IEnumerable<IEntitlementGroup> currentEntitlementGroups,
            IEnumerable<IEntitlementGroup> previousEntitlementGroups,
            UpdateResolverSource updateResolverSource)
        {
            // Entries are appended in a fixed order: removed, added, validation-error changes,
            // then the per-pair changes.
            var entitlementGroupChangeDetailsList = new List<EntitlementGroupChangeDetails>();

            //Because there were no previous entitlement groups, the cache was empty. Therefore, this is the first load
            if (previousEntitlementGroups == null)
            {
                // With no previous set, every current group, valid or not, goes under one
                // FirstLoad entry, and no other comparison runs.
                entitlementGroupChangeDetailsList.Add(new EntitlementGroupChangeDetails(
                    EntitlementGroupChangeReason.FirstLoad, currentEntitlementGroups));
                return entitlementGroupChangeDetailsList;
            }

            // A group counts as valid when its ValidationErrors is null or empty. These filters
            // are deferred queries, so they are re-run each time they are enumerated.
            var currentValidEntitlementGroups =
                currentEntitlementGroups.Where(eg => eg.ValidationErrors == null || !eg.ValidationErrors.Any());

            var previousValidEntitlementGroups =
                previousEntitlementGroups.Where(eg => eg.ValidationErrors == null || !eg.ValidationErrors.Any());

            var currentInvalidEntitlementGroups =
                currentEntitlementGroups.Where(eg => eg.ValidationErrors != null && eg.ValidationErrors.Any());

            var previousInvalidEntitlementGroups =
                previousEntitlementGroups.Where(eg => eg.ValidationErrors != null && eg.ValidationErrors.Any());

            // Only previously valid groups count as removed. A previously invalid group that
            // vanished is reported below as a validation-error change instead.
            var removedEntitlementGroups = previousValidEntitlementGroups.Where(prev =>
                !currentEntitlementGroups.Any(curr => curr.Identifier.Equals(prev.Identifier,
                    StringComparison.Ordinal)));

            if (removedEntitlementGroups.Any())
            {
                // The reason follows the operation that triggered the resolve: an update-license
                // operation gives Revoked, a return-license operation gives Returned, and any
                // other source gives Removed. The entry stores the deferred query itself.
                entitlementGroupChangeDetailsList.Add(new EntitlementGroupChangeDetails(
                    updateResolverSource switch
                    {
                        UpdateResolverSource.UpdateLicenseOperation => EntitlementGroupChangeReason.EntitlementGroupRevoked,
                        UpdateResolverSource.ReturnLicenseOperation => EntitlementGroupChangeReason.EntitlementGroupReturned,
                        _ => EntitlementGroupChangeReason.EntitlementGroupRemoved
                    }, removedEntitlementGroups));
            }
            
            // Mirrors the removal test: only currently valid groups whose Identifier is absent
            // from the previous set count as added.
            var addedEntitlementGroups = currentValidEntitlementGroups.Where(curr =>
                !previousEntitlementGroups.Any(prev =>
                    prev.Identifier.Equals(curr.Identifier, StringComparison.Ordinal)));
            
            if (addedEntitlementGroups.Any())
            {
                entitlementGroupChangeDetailsList.Add(new EntitlementGroupChangeDetails(
                    EntitlementGroupChangeReason.EntitlementGroupAdded, addedEntitlementGroups));
            }

            // Gathers invalid groups whose presence changed: those in the previous set but not the
            // current one, and those new in the current set. The list is materialized, so the
            // Except calls below and the stored entry see the same groups.
            var validationErrorsModified = new List<IEntitlementGroup>();
            validationErrorsModified.AddRange(previousInvalidEntitlementGroups.Where(prev =>
                !currentEntitlementGroups.Any(curr => curr.Identifier.Equals(prev.Identifier, StringComparison.Ordinal))));
            validationErrorsModified.AddRange(currentInvalidEntitlementGroups.Where(curr =>
                !previousEntitlementGroups.Any(prev => prev.Identifier.Equals(curr.Identifier, StringComparison.Ordinal))));

            if (validationErrorsModified.Any())
            {
                entitlementGroupChangeDetailsList.Add(new EntitlementGroupChangeDetails(
                    EntitlementGroupChangeReason.ValidationErrorsModified, validationErrorsModified));
            }

            // Dropping removed, added and validation-changed groups leaves each side with only the
            // groups whose Identifier exists on the other side. Sorting both sides by Identifier
            // lines them up so that Zip pairs each previous group with its current one. Example:
            // with previous {A, B, C invalid} and current {B, D}, A is removed, D is added if
            // valid and C is a validation change, leaving the single pair (B, B).
            var entitlementGroupChanges = previousEntitlementGroups.Except(removedEntitlementGroups)
                .Except(validationErrorsModified)
                .OrderBy(x => x.Identifier)
                .Zip(currentEntitlementGroups.Except(addedEntitlementGroups).Except(validationErrorsModified)
                    .OrderBy(x => x.Identifier));
            // Collects the per-pair changes by reason, so each reason yields one entry however
            // many groups it touches. A group can appear under several reasons.
            var groupUpdatesDictionary = new Dictionary<EntitlementGroupChangeReason, IList<IEntitlementGroup>>();
            // Creates the list on the first use of a reason and appends to it on later uses.
            void AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason key, IEntitlementGroup value)
            {
                if (!groupUpdatesDictionary.ContainsKey(key))
                {
                    groupUpdatesDictionary.Add(key, new List<IEntitlementGroup>()
                    {
                        value
                    });
                    return;
                }

                groupUpdatesDictionary[key].Add(value);
            }

            // Entitlements are compared with Contains, which uses default equality. A missing
            // ValidTo compares as DateTime.MinValue and a missing ProductName as an empty string,
            // so null on both sides counts as no change.
            foreach (var (prev, curr) in entitlementGroupChanges)
            {
                //if curr has entitlements in which previously not had. Entitlements added
                if (curr.Entitlements.Any(currentEntitlement => !prev.Entitlements.Contains(currentEntitlement)))
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.EntitlementsAdded, curr);

                //If prev has entitlements in which the current no longer has. Entitlements removed.
                if (prev.Entitlements.Any(prevEntitlement => !curr.Entitlements.Contains(prevEntitlement)))
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.EntitlementsRemoved, curr);

                //if end dates are not the same. EndDateModified
                if (!curr.ValidTo.GetValueOrDefault(DateTime.MinValue).Equals(prev.ValidTo.GetValueOrDefault(DateTime.MinValue)))
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.EndDateModified, curr);

                //Product names are not the same. ProductNameModified
                if (!(curr.ProductName ?? string.Empty).Equals(prev.ProductName ?? string.Empty,
                    StringComparison.Ordinal))
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.ProductNameModified, curr);

                // Expiry is reported only for groups that had no validation errors before. An
                // end-date expiry takes precedence over an update-date expiry. Validation errors
                // are then compared in order with SequenceEqual, with a missing previous set
                // counting as empty. When the current ValidationErrors is null, that comparison
                // yields null rather than false, so no change is recorded.
                if (curr.IsEndDateExpired() && prev.ValidationErrors?.Any() != true
                   ) //End date has expired between processes runs, revoked license
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.EntitlementGroupEndDateExpired, curr);
                else if (curr.IsUpdateDateExpired() && prev.ValidationErrors?.Any() != true
                        ) //Update date has expired between processes runs, revoked license
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired, curr);

                //If validation errors have changed
                if (curr.ValidationErrors?.SequenceEqual(prev.ValidationErrors ??
                                                         new HashSet<EntitlementGroupError>()) ==
                    false)
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.ValidationErrorsModified, curr);
                
                //The update date has been modified
                if (!curr.UpdateDate.Equals(prev.UpdateDate))
                    AddEntitlementGroupToChangedDictionary(EntitlementGroupChangeReason.UpdateDateModified, curr);
            }

            // The order of these per-reason entries is not set here.
            entitlementGroupChangeDetailsList.AddRange(groupUpdatesDictionary.Select(keyValue =>
                new EntitlementGroupChangeDetails(keyValue.Key, keyValue.Value)));

            return entitlementGroupChangeDetailsList;
        }
    }
}
