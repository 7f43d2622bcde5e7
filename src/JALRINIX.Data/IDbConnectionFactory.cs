/*
 * Contract for creating ordinary and read-only database connections through System.Data.
 */
using System.Data;

namespace JALRINIX.Data
{
    public interface IDbConnectionFactory
    {
        void DisableReadOnly();
        IDbConnection CreateDbConnection();
        IDbConnection CreateReadOnlyDbConnection();
    }
}
