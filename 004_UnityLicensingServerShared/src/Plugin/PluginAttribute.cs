/*
 * Marks a class as a plugin with a name, publisher and description, all fixed when the attribute
 * is applied; it is allowed on classes only.
 */
using System;

namespace Unity.Licensing.Server.Shared.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string publisher, string description)
        {
            Name = name;
            Publisher = publisher;
            Description = description;
        }

        public string Name { get; }
        public string Publisher { get; }
        public string Description { get; }
    }
}
