/*
 * Runs the MySQL driver against a real MariaDB server, registered through UseMySqlDriver and taken
 * back from the options' Drivers, as the unit of work does.
 */
using System;
using System.Data;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.MySql.Dependency;
using Jalvavik.Api.Data.Provider;
using MySql.Data.MySqlClient;
using Xunit;

namespace Jalvavik.Api.Data.MySql.Tests
{
    /// <summary>
    /// Each test needs a reachable server. Tests that write recreate their own table, so rows left
    /// over from earlier runs do not skew the counts.
    /// </summary>
    public class MySqlDapperDriverTests
    {
        private static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("MYSQL_CONNECTION_STRING")
            ?? "Server=localhost;Database=jalvavik_test;User ID=jalvavik;Password=jalvavik";

        /// <summary>
        /// Each test takes a new driver, so an open transaction in one test cannot leak into
        /// another.
        /// </summary>
        private static IUnitOfWorkDriver<IDbTransaction> NewDriver()
        {
            var options = new ApiUnitOfWorkOptions<IDbTransaction>();
            options.UseMySqlDriver(ConnectionString);
            return options.Drivers[0];
        }

        // Runs in the given transaction, else on an unpooled connection of its own, since the driver
        // hands its sessions back to the pool with autocommit off. Returns the first value read.
        private static object Run(string sql, IDbTransaction transaction = null)
        {
            if (transaction != null)
            {
                var command = new MySqlCommand(sql, (MySqlConnection)transaction.Connection, (MySqlTransaction)transaction);
                return command.ExecuteScalar();
            }
            using (var connection = new MySqlConnection(ConnectionString + ";Pooling=false"))
            {
                connection.Open();
                // ExecuteScalar returns COUNT(*) as a long, which is why the tests compare counts
                // with 0L, 1L and 2L.
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>
        /// The name is interpolated straight into the SQL, so callers pass only the literal table
        /// names used below.
        /// </summary>
        private static void NewTable(string name)
        {
            Run($"DROP TABLE IF EXISTS {name}");
            Run($"CREATE TABLE {name} (word VARCHAR(50))");
        }

        /// <summary>
        /// Two calls give two distinct driver instances, kept in registration order.
        /// </summary>
        [Fact]
        public void EachRegistrationAddsItsOwnDapperDriver()
        {
            var options = new ApiUnitOfWorkOptions<IDbTransaction>();
            options.UseMySqlDriver(ConnectionString);
            options.UseMySqlDriver(ConnectionString);

            Assert.Equal(2, options.Drivers.Count);
            Assert.NotSame(options.Drivers[0], options.Drivers[1]);
            Assert.Equal(UnitOfWorkDriverType.Dapper, options.Drivers[0].DriverType);
        }

        [Fact]
        public void CommitMakesWritesVisibleAndClosesTheConnection()
        {
            NewTable("committed");
            var driver = NewDriver();
            var transaction = driver.BeginTransaction("a", false);
            var connection = transaction.Connection;
            // A second Begin under another key returns the very same open transaction, so keys "a"
            // and "b" share it.
            Assert.Same(transaction, driver.BeginTransaction("b", false));
            // Autocommit is off on the transaction's session. Convert is used because the scalar's
            // runtime type is left open.
            Assert.Equal(0L, Convert.ToInt64(Run("SELECT @@autocommit", transaction)));
            Run("INSERT INTO committed VALUES ('apple')", transaction);
            // The outside connection sees 0 rows because the insert is not yet committed.
            Assert.Equal(0L, Run("SELECT COUNT(*) FROM committed"));

            driver.CommitTransaction("a");

            Assert.Equal(1L, Run("SELECT COUNT(*) FROM committed"));
            // The connection was captured before the commit, because it is what gets closed here.
            Assert.Equal(ConnectionState.Closed, connection.State);
            // The connection reopens for the next transaction.
            Run("INSERT INTO committed VALUES ('pear')", driver.BeginTransaction("a", false));
            driver.CommitTransaction("a");
            // Two rows: "apple" from the first commit and "pear" from the second.
            Assert.Equal(2L, Run("SELECT COUNT(*) FROM committed"));
        }

        [Fact]
        public void ReadOnlyTransactionReadsButRefusesWrites()
        {
            NewTable("readonly");
            Run("INSERT INTO readonly VALUES ('apple')");
            var driver = NewDriver();
            var transaction = driver.BeginTransaction("a", true);

            Assert.Equal("apple", Run("SELECT word FROM readonly", transaction));
            Assert.Throws<MySqlException>(() => Run("INSERT INTO readonly VALUES ('pear')", transaction));
            // Rolling back ends the read-only transaction, so the session is not left open.
            driver.RollbackTransaction("a");
        }

        [Fact]
        public void RollbackDiscardsWritesAndClosesTheConnection()
        {
            NewTable("rolledback");
            var driver = NewDriver();
            var transaction = driver.BeginTransaction("a", false);
            var connection = transaction.Connection;
            Run("INSERT INTO rolledback VALUES ('apple')", transaction);

            driver.RollbackTransaction("a");

            Assert.Equal(0L, Run("SELECT COUNT(*) FROM rolledback"));
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void EndingBeforeAnyBeginDoesNotThrow()
        {
            var driver = NewDriver();
            // Ending a key that was never begun is expected to be a no-op, with either commit or
            // rollback.
            driver.CommitTransaction("a");
            driver.RollbackTransaction("a");
        }

        [Fact]
        public void EndingAnEndedTransactionThrows()
        {
            var driver = NewDriver();
            driver.BeginTransaction("a", false);
            driver.CommitTransaction("a");

            // Once committed, ending the key again throws with these exact messages. The rollback
            // check also shows that the failed commit left the transaction ended.
            var commit = Assert.Throws<ApiFatalException>(() => driver.CommitTransaction("a"));
            Assert.Equal("Trying to commit a closed transaction!", commit.Message);
            var rollback = Assert.Throws<ApiFatalException>(() => driver.RollbackTransaction("a"));
            Assert.Equal("Trying to rollback a closed transaction!", rollback.Message);
        }
    }
}
