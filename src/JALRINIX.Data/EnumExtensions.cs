/*
 * Gives an enum member's name for display or for sending, taken from its Display or EnumMember
 * attribute when it has one and from the member name otherwise. The attribute is found on the
 * member's public static field, located through reflection.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Runtime.Serialization;

namespace JALRINIX
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The name to show: [Display(Name)], else the member name.
        /// </summary>
        public static string DisplayValue(this Enum value)
        {
            return GetField(value)?.GetCustomAttribute<DisplayAttribute>(false)?.GetName() ?? value.ToString();
        }

        /// <summary>
        /// The value to send: [EnumMember(Value)], else the member name.
        /// </summary>
        public static string StringValue(this Enum value)
        {
            return GetField(value)?.GetCustomAttribute<EnumMemberAttribute>(false)?.Value ?? value.ToString();
        }

        public static int IntValue(this Enum value)
        {
            // Convert.ToInt32 throws an OverflowException when the underlying value lies outside
            // the int range.
            return Convert.ToInt32(value);
        }

        public static bool HasCustomAttribute<T>(this Enum value) where T : Attribute
        {
            return GetField(value)?.GetCustomAttribute<T>(false) != null;
        }

        private static FieldInfo GetField(Enum value)
        {
            // A value that is no single member, such as an undefined number or a combination of
            // flags, has a ToString that names no field, so the result is null and the callers
            // fall back to ToString.
            return value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
        }
    }
}
