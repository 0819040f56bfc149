namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Context made of several providers; a key is answered by the first child that has it, in
    /// list order.
    /// </summary>
    public class CompositeContextProvider : IContextProvider
    {
        public IList<IContextProvider> ChildProviders { get; } = new List<IContextProvider>();

        public Guid ContextId { get; } = Guid.NewGuid();

        public IEnumerable<string> Keys => ChildProviders.SelectMany(provider => provider.Keys).Distinct();

        public bool TryGetValue(string key, out string value)
        {
            foreach (var provider in ChildProviders)
            {
                if (provider.TryGetValue(key, out value))
                {
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
