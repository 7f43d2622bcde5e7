// Stand-in for Kendo UI for ASP.NET Core: a filter of a data source request ("Member~operator~value").
namespace Kendo.Mvc
{
    public class FilterDescriptor
    {
        public string Member { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }
    }
}
