// Stand-in for SQL Server: SQLite neither compares nor sorts DateTimeOffset, so the model keeps them as ordered numbers.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace SqlServer.StandIn
{
    public class TSqlModelCustomizer : RelationalModelCustomizer
    {
        public TSqlModelCustomizer(ModelCustomizerDependencies dependencies) : base(dependencies)
        {
        }

        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
            {
                if (property.ClrType == typeof(DateTimeOffset) || property.ClrType == typeof(DateTimeOffset?))
                {
                    property.SetValueConverter(TSql.Time);
                }
            }
        }
    }
}
