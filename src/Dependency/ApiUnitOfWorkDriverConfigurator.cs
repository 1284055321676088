/*
 * Registers a MySQL driver, built from a connection string, in unit-of-work options through an
 * extension method, keeping the driver class internal.
 */
using Jalvavik.Api.Data.MySql;
using Jalvavik.Api.Data.Provider;
using System.Data;

namespace Jalvavik.Api.Data.MySql.Dependency
{
    public static class ApiUnitOfWorkDriverConfigurator
    {
        public static void UseMySqlDriver(this ApiUnitOfWorkOptions<IDbTransaction> options, string connectionString)
        {
            // Each call registers a new driver holding its own connection.
            options.UseDriver(new MySqlDapperDriver(connectionString));
        }
    }
}
