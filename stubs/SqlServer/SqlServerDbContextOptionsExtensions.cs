// Stand-in for the SQL Server provider of EF Core (no SQL Server runs here): UseSqlServer hands EF Core on to an
// in-process SQLite database named after the connection string's database, creates its tables from the model on
// first use, and makes the T-SQL that the stores send run there.
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using SqlServer.StandIn;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
            var database = (builder.TryGetValue("Database", out var name) || builder.TryGetValue("Initial Catalog", out name)) ? name.ToString() : "default";
            var file = Path.GetFullPath(database + ".db");

            return optionsBuilder
                .UseSqlite($"Data Source={file};Default Timeout=60")
                .ReplaceService<IModelCustomizer, TSqlModelCustomizer>()
                .ReplaceService<IRawSqlCommandBuilder, TSqlRawSqlCommandBuilder>()
                .ReplaceService<IEvaluatableExpressionFilter, TSqlEvaluatableExpressionFilter>()
                .AddInterceptors(new TSqlInterceptor());
        }
    }
}
