// Stand-in for Kendo UI for ASP.NET Core: a page of a data source and the count of all its items.
using System.Collections;

namespace Kendo.Mvc.UI
{
    public class DataSourceResult
    {
        public IEnumerable Data { get; set; }
        public int Total { get; set; }
        public object Errors { get; set; }
    }
}
