// Stand-in for SQL Server: on each connection, the T-SQL functions that the project's SQL calls, and the tables of
// the model (made once, on first use); each command's T-SQL is said in SQLite before it runs.
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SqlServer.StandIn
{
    public class TSqlInterceptor : DbConnectionInterceptor, IDbCommandInterceptor
    {
        private static readonly ConcurrentDictionary<string, bool> Created = new ConcurrentDictionary<string, bool>();

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            var sqlite = (SqliteConnection)connection;
            sqlite.CreateFunction("SYSDATETIMEOFFSET", TSql.Now, isDeterministic: true);
            sqlite.CreateFunction<string, double, long, long>("DATEADD", TSql.DateAdd, isDeterministic: true);
            sqlite.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
            // Here newsequentialid gives a random GUID, just as newid does, unlike SQL Server,
            // where each value it makes is greater than the ones before it on that machine.
            sqlite.CreateFunction("newsequentialid", () => Guid.NewGuid().ToString().ToUpperInvariant());
            sqlite.CreateFunction<object, string>("CONVERT_TEXT", value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), isDeterministic: true);

            var key = connection.ConnectionString + "|" + eventData.Context?.GetType().FullName;
            if (eventData.Context != null && Created.TryAdd(key, true))
            {
                var script = Regex.Replace(eventData.Context.Database.GenerateCreateScript(), @"\bCREATE (UNIQUE )?(TABLE|INDEX) ", "CREATE $1$2 IF NOT EXISTS ");
                using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA journal_mode=WAL;" + TSql.Translate(script);
                command.ExecuteNonQuery();
            }
        }

        public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            ConnectionOpened(connection, eventData);
            return Task.CompletedTask;
        }

        public InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
        {
            command.CommandText = TSql.Translate(command.CommandText);
            return result;
        }

        public ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            return ValueTask.FromResult(ReaderExecuting(command, eventData, result));
        }

        public InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
        {
            command.CommandText = TSql.Translate(command.CommandText);
            return result;
        }

        public ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            return ValueTask.FromResult(NonQueryExecuting(command, eventData, result));
        }
    }
}
