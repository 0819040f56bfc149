namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Supplies the values of the user/machine context by key. <see cref="Keys"/> lists every
    /// supported key, also when its value is not available; TryGetValue may then return true
    /// with a null value.
    /// </summary>
    public interface IContextProvider
    {
        IEnumerable<string> Keys { get; }

        bool TryGetValue(string key, out string value);

        Guid ContextId { get; }
    }
}
