// Stand-in for Kendo UI for ASP.NET Core (Telerik, not served here): the request of a Kendo data source, bound
// from the page, pageSize, sort and filter values that Kendo sends.
using System.Collections.Generic;

namespace Kendo.Mvc.UI
{
    public class DataSourceRequest
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
        public IList<FilterDescriptor> Filters { get; set; } = new List<FilterDescriptor>();
    }
}
