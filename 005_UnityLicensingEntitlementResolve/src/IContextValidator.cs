namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Checks license data against the current user/machine context.
    /// </summary>
    public interface IContextValidator
    {
        ContextValidation GetContextValidation(IEntitlementGroup group);

        bool IsValidInContext(IContextBoundData data, ContextValidation? contextValidation = null);

        void ComputeValidationErrors(IEntitlementGroup group);
    }
}
