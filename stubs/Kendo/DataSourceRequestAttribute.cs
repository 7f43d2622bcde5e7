// Stand-in for Kendo UI for ASP.NET Core: binds a DataSourceRequest parameter from what Kendo sends.
using Microsoft.AspNetCore.Mvc;

namespace Kendo.Mvc.UI
{
    public class DataSourceRequestAttribute : ModelBinderAttribute
    {
        public DataSourceRequestAttribute() : base(typeof(DataSourceRequestModelBinder))
        {
        }
    }
}
