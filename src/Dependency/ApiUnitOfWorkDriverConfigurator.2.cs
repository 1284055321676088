using System.Data;
using Jalvavik.Api.Data.MySql;

namespace Jalvavik.Api.Data.MySql.Dependency;

public static class ApiUnitOfWorkDriverConfigurator
{
    public static void UseMySqlDriver(this ApiUnitOfWorkOptions<IDbTransaction> options, string connectionString)
    {
        // Each call registers a new driver holding its own connection.
        options.UseDriver(new MySqlDapperDriver(connectionString));
    }
}
