namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// License kinds a client can ask to update. AnyUnity and Unified are the first request's
    /// names; Ulf and Entitlement the second's. Each name has its own value, because results are
    /// keyed by the lower-case name.
    /// </summary>
    public enum LicenseTypes
    {
        AnyUnity,
        Unified,
        Floating,
        Ulf,
        Entitlement
    }
}
