/*
 * Holds one selectable option; ToValueOptions fills Text and Value from enum members. Set assigns
 * any of the four string properties by name.
 */
namespace JALRINIX.Station.ComponentModel
{
    public class ValueOption
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public string Group { get; set; }
        public string Culture { get; set; }

        public void Set(string name, string value)
        {
            // The lookup is case-sensitive. Unknown or read-only names are ignored without error.
            var p = this.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (null != p && p.CanWrite)
                p.SetValue(this, value, null);
        }
    }
}
