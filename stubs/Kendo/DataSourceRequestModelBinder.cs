// Stand-in for Kendo UI for ASP.NET Core: reads page, pageSize, sort ("Name-asc~Code-desc") and filter
// ("Name~contains~'ab'~and~Id~gt~3") from the query or the form.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Kendo.Mvc.UI
{
    public class DataSourceRequestModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            string Value(string name) => bindingContext.ValueProvider.GetValue(name).FirstValue;
            var request = new DataSourceRequest
            {
                Page = int.TryParse(Value("page"), out var page) ? page : 1,
                PageSize = int.TryParse(Value("pageSize"), out var size) ? size : 0
            };
            foreach (var sort in (Value("sort") ?? "").Split('~', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = sort.Split('-');
                request.Sorts.Add(new SortDescriptor
                {
                    Member = parts[0],
                    SortDirection = parts.Length > 1 && parts[1] == "desc" ? ListSortDirection.Descending : ListSortDirection.Ascending
                });
            }
            foreach (var filter in Regex.Split(Value("filter") ?? "", "~and~").Where(f => f.Length > 0))
            {
                var m = Regex.Match(filter.Trim('(', ')'), @"^(?<member>[\w.]+)~(?<op>\w+)~(?<value>.*)$");
                if (m.Success)
                {
                    var text = m.Groups["value"].Value;
                    request.Filters.Add(new FilterDescriptor
                    {
                        Member = m.Groups["member"].Value,
                        Operator = m.Groups["op"].Value,
                        Value = text.StartsWith("'") ? text.Trim('\'').Replace("''", "'")
                            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : text
                    });
                }
            }
            bindingContext.Result = ModelBindingResult.Success(request);
            return Task.CompletedTask;
        }
    }
}
