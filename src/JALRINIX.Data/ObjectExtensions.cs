using System;
using System.Collections.Generic;
using System.Reflection;

namespace JALRINIX
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The value of a key of a dictionary, or of a public property of an object; null when there is none.
        /// </summary>
        public static object GetValueOrDefault(this object obj, string name)
        {
            // A dictionary such as ExpandoObject is looked up by key, since its entries are not
            // properties.
            if (obj is IDictionary<string, object> dictionary)
            {
                // A missing key gives null, the same as a missing property.
                return dictionary.TryGetValue(name, out var value) ? value : null;
            }
            return obj?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(obj);
        }

        public static bool HasCustomAttribute<T>(this MemberInfo member) where T : Attribute
        {
            // true also finds attributes inherited from base members, unlike the Enum overload.
            return member.GetCustomAttribute<T>(true) != null;
        }
    }
}
