namespace Unity.Licensing.Client.Extensions
{
    /// <summary>
    /// Why an entitlement group changed; sent as ToString("G") in analytics and notifications.
    /// </summary>
    public enum EntitlementGroupChangeReason
    {
        None,
        FirstLoad,
        EntitlementGroupAdded,
        EntitlementGroupRemoved,
        EntitlementGroupRevoked,
        EntitlementGroupReturned,
        EntitlementGroupEndDateExpired,
        EntitlementGroupUpdateDateExpired,
        EntitlementsAdded,
        EntitlementsRemoved,
        EndDateModified,
        UpdateDateModified,
        ProductNameModified,
        ValidationErrorsModified,
        EntitlementGroupBorrowed,
        EntitlementGroupDataUpdated,
        EntitlementGroupErrorChanged,
        EntitlementGroupTerminated,
        EntitlementGroupStartDateElapsed,
        MachineBindingsDataUpdated
    }

    /// <summary>
    /// Coarse kind of an entitlement group change.
    /// </summary>
    public enum EntitlementGroupChangeType
    {
        None,
        Added,
        Modified,
        Removed
    }
}
