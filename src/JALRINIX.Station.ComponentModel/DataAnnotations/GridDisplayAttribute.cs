/*
 * Attribute classes that carry display metadata for grid columns and HTML form fields. They only
 * hold data. The PropertyInfoExtensions and EnumExtensions helpers read Hidden, HtmlAttr,
 * HtmlPartial and HtmlTag by reflection, and always pass inherit false.
 */
using System;
namespace JALRINIX.Station.ComponentModel.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false)]
    public class GridDisplayAttribute : Attribute 
    {
        public string Title { get; set; }
        public string Name { get; set; }
        public string Template { get; set; }
        /// <summary>
        /// Sortable is the only flag that defaults to true; Filterable and Groupable default to
        /// false.
        /// </summary>
        public bool Sortable { get; set; } = true;
        public bool Filterable { get; set; }
        
        public bool Groupable { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// An unset Order of 999 sorts after explicitly ordered entries, like the 999 fallback in
        /// PropertyInfoExtensions.DisplayOrder.
        /// </summary>
        public int Order { get; set; } = 999;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false)]
    public class HiddenAttribute : Attribute 
    {
        /// <summary>
        /// IsHidden counts this marker only when the property has no DisplayAttribute.
        /// </summary>
        public HiddenAttribute() { }
    }

    /// <summary>
    /// Because AllowMultiple is true, one member can carry several name/value pairs. HtmlAttrs
    /// collects them into a dictionary keyed by Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = true)]
    public class HtmlAttrAttribute : Attribute 
    {
        private bool _Render;
        public string Name { get; set; }
        public object Value { get; set; }
        public bool Render { get; set; }

        /// <summary>
        /// HtmlAttrs&lt;T&gt; keeps an attribute only when ForType equals typeof(T) exactly.
        /// </summary>
        public Type ForType { get; set; }
    }


    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public class HtmlPartialAttribute : Attribute 
    {
        /// <summary>
        /// This is the partial name returned when PartialName is never assigned.
        /// </summary>
        private string _PartialName = "ClassGeneratePartial";
        public string PartialName { get => _PartialName; set => _PartialName = value; }
    }


    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public class HtmlTagAttribute : Attribute 
    {
        public string CssClasses { get; set; }
        public FormInputType Type { get; set; }
        public string ValueOptions { get; set; }
    }
}
