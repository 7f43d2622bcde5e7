/*
 * Reflection helpers that read display and HTML attributes from properties and types. They decide
 * which properties a form shows, in what order, and with which input type, label, CSS classes and
 * extra HTML attributes. DisplayProperties and PartialDisplayProperties split a type's properties
 * into those rendered inline and those marked HtmlPartial. TryGetValue and GetOrCreateInstance
 * read values and turn any failure into null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using JALRINIX.Station.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRINIX.Station.ComponentModel
{
    public static class PropertyInfoExtensions
    {
        public static bool IsDisplay(this PropertyInfo p) => p.GetCustomAttribute<DisplayAttribute>(false) != null;
        /// <summary>
        /// When a property has both attributes, DisplayAttribute wins and the property is not
        /// treated as hidden.
        /// </summary>
        public static bool IsHidden(this PropertyInfo p) => p.GetCustomAttribute<HiddenAttribute>(false) != null && !p.IsDisplay();

        /// <summary>
        /// GetOrder returns null when Order was never set. For example, properties with Order 2,
        /// none and 1 sort as 1, 2, then the unset one as 999.
        /// </summary>
        public static int DisplayOrder(this PropertyInfo p) => p.GetCustomAttribute<DisplayAttribute>(false)?.GetOrder() ?? 999;
        public static bool IsPartial(this PropertyInfo p) => p.GetCustomAttribute<HtmlPartialAttribute>(false) != null;

        /// <summary>
        /// Hidden properties are included so they can still be emitted. HtmlPartial properties go
        /// to PartialDisplayProperties instead, which also requires DisplayAttribute. Ties keep the
        /// order that GetProperties returned.
        /// </summary>
        public static List<PropertyInfo> DisplayProperties(this Type t) => t.GetProperties().Where(p => (p.IsHidden() || p.IsDisplay()) && !p.IsPartial()).OrderBy(p => p.DisplayOrder()).ToList();
        public static List<PropertyInfo> PartialDisplayProperties(this Type t) => t.GetProperties().Where(p => p.IsDisplay() && p.IsPartial()).ToList();

        /// <summary>
        /// An HtmlTag whose Type was never set also yields Text, because Text is the enum's zero
        /// value.
        /// </summary>
        public static FormInputType GetInputType(this PropertyInfo p) => p.GetCustomAttribute<HtmlTagAttribute>(false)?.Type ?? FormInputType.Text;

        public static HtmlTagAttribute HtmlTag(this PropertyInfo p) => p.GetCustomAttribute<HtmlTagAttribute>(false);
        public static HtmlPartialAttribute HtmlPartial(this PropertyInfo p) => p.GetCustomAttribute<HtmlPartialAttribute>(false);

        public static string FieldClass(this PropertyInfo p)
        {
            var a = p.HtmlTag();
            // A null or empty CssClasses value, or a missing HtmlTag, gives "".
            return a?.CssClasses != null && a.CssClasses != "" ? a.CssClasses : "";
        }

        public static string GetPrompt(this PropertyInfo p) => p.GetCustomAttribute<DisplayAttribute>(false)?.Prompt;
        /// <summary>
        /// ToDictionary throws if two HtmlAttr attributes share a Name, or if a Value is null.
        /// </summary>
        public static Dictionary<string, string> HtmlAttrs(this PropertyInfo p) => p.GetCustomAttributes<HtmlAttrAttribute>(false).ToDictionary(a => a.Name, a => a.Value.ToString());
        public static Dictionary<string, string> HtmlAttrs<T>(this PropertyInfo p) => p.GetCustomAttributes<HtmlAttrAttribute>(false).Where(a => a.ForType == typeof(T)).ToDictionary(a => a.Name, a => a.Value.ToString());
       
        public static string DisplayName(this PropertyInfo p) => p.GetCustomAttribute<DisplayAttribute>(false)?.Name ?? p.Name;
        public static string DisplayDescription(this PropertyInfo p) => p.GetCustomAttribute<DisplayAttribute>(false)?.Description;

        public static RequiredAttribute RequiredAttribute(this PropertyInfo p) => p.GetCustomAttribute<RequiredAttribute>(false);
        
        public static object TryGetValue(this PropertyInfo propertyInfo, object obj)
        {
            if (propertyInfo != null && obj != null)
                try { return propertyInfo.GetValue(obj); }
                catch (Exception) { }
            return null;
        }

        public static object GetOrCreateInstance(this PropertyInfo propertyInfo, object o)
        {
            if (propertyInfo == null) return null;
            var value = propertyInfo.TryGetValue(o);
            if (value != null) return value;
            // The new instance is returned without being assigned to the property. Types without a
            // public parameterless constructor, such as interfaces, abstract classes or string,
            // yield null.
            try { return Activator.CreateInstance(propertyInfo.PropertyType); }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to the bare type name when no DisplayNameAttribute is present.
        /// </summary>
        public static string DisplayName(this Type type) => type.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>(false)?.DisplayName ?? type.Name;
    }
}
