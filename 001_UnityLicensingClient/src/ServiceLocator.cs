using System;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Provide access to the DI.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// The DI.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }
        
        /// <summary>
        /// Get service.
        /// </summary>
        /// <typeparam name="T">The type.</typeparam>
        /// <returns>Service from DI.</returns>
        public static T GetService<T>() => (T)ServiceProvider.GetService(typeof(T));
    }
}
