// Stand-in for Kendo UI for ASP.NET Core: a sort of a data source request ("Member-asc" or "Member-desc").
using System.ComponentModel;

namespace Kendo.Mvc
{
    public class SortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }
}
