using System;

namespace Unity.Licensing.EntitlementResolver.LegacyLicense
{
    /// <summary>
    /// An attribute used to map legacy ULF features to one or more entitlements in the Licensing Server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class EntitlementMappingAttribute : Attribute
    {
        /// <summary>
        /// The full name of the entitlement that the feature maps to.
        /// </summary>
        public readonly string EntitlementName;

        /// <summary>Initializes a new instance of the <see cref="EntitlementMappingAttribute"/> class.</summary>
        /// <param name="entitlementName">The full name of the entitlement that the feature it is attached to maps to.</param>
        public EntitlementMappingAttribute(string entitlementName)
        {
            EntitlementName = entitlementName;
        }
    }
}
