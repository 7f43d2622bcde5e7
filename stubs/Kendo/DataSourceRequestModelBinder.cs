// Stand-in for Kendo UI for ASP.NET Core: reads page, pageSize, sort ("Name-asc~Code-desc") and filter
// ("Name~contains~'ab'~and~(Id~gt~3~or~Id~lt~1)") from the query or the form.
using System;
using System.Collections.Generic;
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
            // This stub binds only page, pageSize, sort and filter; Kendo's own binder also reads
            // group and aggregate values into the request.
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
            var filter = Group(new Queue<string>(Regex.Matches(Value("filter") ?? "", @"'(?:[^']|'')*'|[()]|[^~()']+").Select(t => t.Value)));
            if (filter.FilterDescriptors.Count > 0)
            {
                request.Filters.Add(filter);
            }
            bindingContext.Result = ModelBindingResult.Success(request);
            return Task.CompletedTask;
        }

        // Conditions ("Member~operator~value") joined by "and" or "or", a group in parentheses as one condition.
        private static FilterDescriptor Group(Queue<string> tokens)
        {
            var group = new FilterDescriptor { LogicalOperator = "and", FilterDescriptors = new List<FilterDescriptor>() };
            while (tokens.TryDequeue(out var token) && token != ")")
            {
                if (token == "(")
                {
                    group.FilterDescriptors.Add(Group(tokens));
                }
                else if (token == "and" || token == "or")
                {
                    group.LogicalOperator = token;
                }
                else if (tokens.Count >= 2)
                {
                    var op = tokens.Dequeue();
                    var text = tokens.Dequeue();
                    group.FilterDescriptors.Add(new FilterDescriptor
                    {
                        Member = token,
                        Operator = op,
                        Value = text.StartsWith("'") ? text.Trim('\'').Replace("''", "'")
                            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : text
                    });
                }
            }
            return group;
        }
    }
}
