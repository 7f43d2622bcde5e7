// Stand-in for Kendo UI for ASP.NET Core: a filter of a data source request ("Member~operator~value"), or a group of them.
using System.Collections.Generic;

namespace Kendo.Mvc
{
    public class FilterDescriptor
    {
        public string Member { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }

        /// <summary>A group: its conditions, joined by the logical operator ("and" or "or").</summary>
        public IList<FilterDescriptor> FilterDescriptors { get; set; }
        public string LogicalOperator { get; set; }
    }
}
