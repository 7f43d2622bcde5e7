// Stand-in for Kendo UI for ASP.NET Core: filters, counts, sorts and pages a query as a data source request asks.
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Kendo.Mvc.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        public static async Task<DataSourceResult> ToDataSourceResultAsync<T>(this IQueryable<T> query, DataSourceRequest request)
        {
            foreach (var filter in request.Filters)
            {
                query = query.Where(Filter<T>(filter));
            }
            var total = query.Provider is IAsyncQueryProvider ? await query.CountAsync() : query.Count();
            IOrderedQueryable<T> ordered = null;
            foreach (var sort in request.Sorts)
            {
                var parameter = Expression.Parameter(typeof(T));
                var member = Member(parameter, sort.Member);
                var key = Expression.Lambda(member, parameter);
                var method = (ordered == null ? "OrderBy" : "ThenBy") + (sort.SortDirection == ListSortDirection.Descending ? "Descending" : "");
                ordered = (IOrderedQueryable<T>)query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), member.Type }, (ordered ?? query).Expression, Expression.Quote(key)));
            }
            query = ordered ?? query;
            if (request.PageSize > 0)
            {
                query = query.Skip((Math.Max(request.Page, 1) - 1) * request.PageSize).Take(request.PageSize);
            }
            var data = query.Provider is IAsyncQueryProvider ? await query.ToListAsync() : query.ToList();
            return new DataSourceResult { Data = data, Total = total };
        }

        private static Expression Member(Expression parameter, string path)
        {
            return path.Split('.').Aggregate(parameter, Expression.PropertyOrField);
        }

        private static Expression<Func<T, bool>> Filter<T>(FilterDescriptor filter)
        {
            var parameter = Expression.Parameter(typeof(T));
            return Expression.Lambda<Func<T, bool>>(Condition(parameter, filter), parameter);
        }

        private static Expression Condition(Expression parameter, FilterDescriptor filter)
        {
            if (filter.FilterDescriptors != null)
            {
                Func<Expression, Expression, Expression> join = filter.LogicalOperator == "or" ? Expression.OrElse : Expression.AndAlso;
                return filter.FilterDescriptors.Select(f => Condition(parameter, f)).Aggregate(join);
            }
            var member = Member(parameter, filter.Member);
            var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
            var value = Expression.Constant(filter.Value == null ? null
                : type.IsEnum ? Enum.Parse(type, filter.Value.ToString(), true)
                : type == typeof(Guid) ? Guid.Parse(filter.Value.ToString())
                : Convert.ChangeType(filter.Value, type, System.Globalization.CultureInfo.InvariantCulture), member.Type);
            // Only these operators are handled here; others that Kendo supports, such as
            // doesnotcontain, isnull or isempty, throw NotSupportedException in this stub.
            return filter.Operator switch
            {
                "eq" => Expression.Equal(member, value),
                "neq" => Expression.NotEqual(member, value),
                "gt" => Expression.GreaterThan(member, value),
                "gte" => Expression.GreaterThanOrEqual(member, value),
                "lt" => Expression.LessThan(member, value),
                "lte" => Expression.LessThanOrEqual(member, value),
                "contains" or "startswith" or "endswith" => Expression.Call(member,
                    filter.Operator == "contains" ? "Contains" : filter.Operator == "startswith" ? "StartsWith" : "EndsWith", null, value),
                _ => throw new NotSupportedException("Filter operator " + filter.Operator)
            };
        }
    }
}
