/*
 * Reads metadata attached to enum members. ToValueOptions turns a list of members into ValueOption
 * items and skips members marked IgnoreDataMember. GetHtmlAttrValue looks up an HtmlAttr value
 * declared on one member's field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JALRINIX.Station.ComponentModel.DataAnnotations;

namespace JALRINIX.Station.ComponentModel
{
    public static class EnumExtensions
    {
      
        /// <summary>
        /// Converts a list of enum values to <see cref="ValueOption"/>
        /// </summary>
        public static List<ValueOption> ToValueOptions(this IList<Enum> values)
        {
            // With FormInputType, for example, InlineCheckbox and InlineRadio are dropped here.
            return values.Where(member => !member.HasCustomAttribute<System.Runtime.Serialization.IgnoreDataMemberAttribute>()).Select(k => new ValueOption { Text = k.DisplayValue(), Value = k.StringValue() }).ToList();
        }


        public static TT GetHtmlAttrValue<TT>(this Enum value, string attr, TT defaultValue = default(TT))
        {
            // The member's field is found by its ToString name, and the first HtmlAttr with a
            // matching Name wins. For example, FormInputType.Text with "ValueTypeName" yields
            // "System.String". FormInputType.Date has no such attribute, so it yields
            // defaultValue. The cast throws if the stored Value is not a TT.
            return (TT)(value.GetType().GetField(value.ToString())
                                     .GetCustomAttributes<HtmlAttrAttribute>(false).Where(a => a.Name ==attr)
                                     .Select(a => a.Value)
                                     .FirstOrDefault() ?? defaultValue);
        }
    }
}
