/*
 * Names two lease kinds; AutoRenew shares Floating's value, so the two compare equal.
 */
namespace Unity.Licensing.Server.Shared
{
    public enum LeaseType
    {
        Floating,
        Borrow,
        AutoRenew = Floating,
    }
}
