// Stand-in for SQL Server: the SqlClient parameters of raw T-SQL become SQLite parameters with the values as stored.
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Internal;

namespace SqlServer.StandIn
{
    public class TSqlRawSqlCommandBuilder : RawSqlCommandBuilder
    {
        public TSqlRawSqlCommandBuilder(IRelationalCommandBuilderFactory relationalCommandBuilderFactory, ISqlGenerationHelper sqlGenerationHelper,
            IParameterNameGeneratorFactory parameterNameGeneratorFactory, IRelationalTypeMappingSource typeMappingSource)
            : base(relationalCommandBuilderFactory, sqlGenerationHelper, parameterNameGeneratorFactory, typeMappingSource)
        {
        }

        public override RawSqlCommand Build(string sql, IEnumerable<object> parameters, IModel model)
        {
            return base.Build(sql, parameters.Select(Convert), model);
        }

        public override RawSqlCommand Build(string sql, IEnumerable<object> parameters)
        {
            return base.Build(sql, parameters.Select(Convert));
        }

        private static object Convert(object parameter)
        {
            // EF Core's builder passes DbParameters on as given; here a non-SQLite one is rebuilt,
            // keeping only its name and stored value.
            return parameter is DbParameter p && p is not SqliteParameter ? new SqliteParameter(p.ParameterName, TSql.Value(p.Value)) : parameter;
        }
    }
}
