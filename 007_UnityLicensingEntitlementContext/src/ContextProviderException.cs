namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Thrown when a context provider cannot obtain the values it is responsible for.
    /// </summary>
    public class ContextProviderException : Exception
    {
        public ContextProviderException(string message)
            : base(message)
        {
        }

        public ContextProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
