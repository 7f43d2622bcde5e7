/*
 * Hands out SQL Server connections from one connection string, and for reads sets
 * ApplicationIntent=ReadOnly so that they can be routed to a readable secondary. Once
 * DisableReadOnly has been called, the read path returns the same kind of connection as writes for
 * the rest of this instance's life.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace JALRINIX.Data
{
    /// <summary>
    /// Creates SQL Server connections; reads go to a read-only replica (ApplicationIntent=ReadOnly)
    /// until a write disables it.
    /// </summary>
    public class SqlConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;
        /// <summary>
        /// Only ever set to true; nothing resets it.
        /// </summary>
        private bool _readOnlyDisabled;

        public SqlConnectionFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void DisableReadOnly()
        {
            _readOnlyDisabled = true;
        }

        public IDbConnection CreateDbConnection()
        {
            // The connection is returned unopened; the caller opens and disposes it.
            return new SqlConnection(_connectionString);
        }

        public IDbConnection CreateReadOnlyDbConnection()
        {
            if (_readOnlyDisabled)
            {
                return CreateDbConnection();
            }
            // The builder keeps every other setting of the string and changes only the intent.
            var builder = new SqlConnectionStringBuilder(_connectionString) { ApplicationIntent = ApplicationIntent.ReadOnly };
            return new SqlConnection(builder.ConnectionString);
        }
    }
}
