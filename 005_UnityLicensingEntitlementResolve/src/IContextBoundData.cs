/*
 * Describes data bound to a machine context and a validity window, with default time checks
 * against UTC now.
 */
namespace Unity.Licensing.EntitlementResolver;

public interface IContextBoundData
{
    /// <summary>
    /// Token identifier if any.
    /// </summary>
    string Identifier { get; }

    IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }
    DateTime? ValidFrom { get; }
    DateTime? ValidTo { get; }
    DateTime? UpdateDate { get; }

    bool IsValidAt(DateTime utcTime)
    {
        if (utcTime.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Time parameter must explicitly be in UTC.", nameof(utcTime));
        }

        // Null bounds are open and both ends are inclusive: with ValidTo equal to utcTime, the
        // data is still valid.
        return (ValidFrom == null || ValidFrom <= utcTime) && (ValidTo == null || ValidTo >= utcTime);
    }

    bool IsEndDateExpired()
    {
        return ValidTo != null && ValidTo < DateTime.UtcNow;
    }

    bool IsUpdateDateExpired()
    {
        return UpdateDate != null && UpdateDate < DateTime.UtcNow;
    }
}
