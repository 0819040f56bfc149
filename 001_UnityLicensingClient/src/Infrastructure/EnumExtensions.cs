using System;
using System.ComponentModel;
using System.Reflection;

namespace Unity.Licensing.Infrastructure.Enums
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The [Description] text of the enum member, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? name;
        }
    }
}
