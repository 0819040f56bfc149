/*
 * Global audit service holder that lazily falls back to a no-op service.
 */
namespace Unity.Licensing.Client.Audit
{
    public static class AuditServiceAccessor
    {
        static IAuditService s_Instance;

        public static IAuditService Instance
        {
            get => s_Instance ??= NoopAuditService.Instance;
            set => s_Instance = value;
        }
    }
}
