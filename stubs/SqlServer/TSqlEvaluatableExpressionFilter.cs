// Stand-in for SQL Server: SQL Server reads the clock in a query (DateTimeOffset.Now); here the clock is read when
// the query runs and sent as a parameter.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;

namespace SqlServer.StandIn
{
    public class TSqlEvaluatableExpressionFilter : RelationalEvaluatableExpressionFilter
    {
        public TSqlEvaluatableExpressionFilter(EvaluatableExpressionFilterDependencies dependencies, RelationalEvaluatableExpressionFilterDependencies relationalDependencies)
            : base(dependencies, relationalDependencies)
        {
        }

        public override bool IsEvaluatableExpression(Expression expression, IModel model)
        {
            return expression is MemberExpression { Member.DeclaringType: var type } && type == typeof(DateTimeOffset) || base.IsEvaluatableExpression(expression, model);
        }
    }
}
