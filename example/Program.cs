/*
 * Plays the driver's caller: registers it, commits the words given on the command line, rolls back
 * one more row, lists the table in a read-only transaction that refuses a write, and shows the
 * error of a rollback after the transaction ended.
 */
using System;
using System.Data;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.MySql.Dependency;
using MySql.Data.MySqlClient;

namespace Jalvavik.Api.Data.MySql.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Without the environment variable, this falls back to a local test database that uses
            // the same defaults as the tests, so the example and the tests share one setup.
            var connectionString = Environment.GetEnvironmentVariable("MYSQL_CONNECTION_STRING")
                ?? "Server=localhost;Database=jalvavik_test;User ID=jalvavik;Password=jalvavik";
            var options = new ApiUnitOfWorkOptions<IDbTransaction>();
            options.UseMySqlDriver(connectionString);
            // A fresh options object holds only the driver that UseMySqlDriver just registered, so
            // index 0 is that driver.
            var driver = options.Drivers[0];

            // The table is created on a short-lived connection of its own, before any driver
            // transaction. MySQL commits DDL implicitly, so running it here keeps it out of the
            // transactions below.
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                new MySqlCommand("CREATE TABLE IF NOT EXISTS example_words (word VARCHAR(100))", connection).ExecuteNonQuery();
            }

            // All the inserts share this one transaction, so the words become visible together at
            // the commit. With no arguments, the commit below ends an empty transaction.
            var transaction = driver.BeginTransaction("example", false);
            foreach (var word in args)
            {
                Insert(transaction, word);
            }
            driver.CommitTransaction("example");

            // After the commit the driver begins a new transaction. Its one row is then discarded
            // by the rollback on the next line.
            Insert(driver.BeginTransaction("example", false), "rolled back");
            driver.RollbackTransaction("example");

            // The read-only transaction lists only the committed words. The "rolled back" row
            // never appears.
            transaction = driver.BeginTransaction("example", true);
            var select = new MySqlCommand("SELECT word FROM example_words", (MySqlConnection)transaction.Connection, (MySqlTransaction)transaction);
            using (var reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetString(0));
                }
            }
            // The server refuses a write inside a read-only transaction and raises a
            // MySqlException. Catching it lets the program go on to end the transaction normally.
            try
            {
                Insert(transaction, "refused");
            }
            catch (MySqlException e)
            {
                Console.WriteLine("Read-only: " + e.Message);
            }
            driver.RollbackTransaction("example");

            try
            {
                // The transaction was already ended by the rollback above, so this second rollback
                // throws ApiFatalException instead of doing nothing.
                driver.RollbackTransaction("example");
            }
            catch (ApiFatalException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The casts are needed because the driver hands out the interface type. The word is bound
        /// as a parameter, not spliced into the SQL text.
        /// </summary>
        private static void Insert(IDbTransaction transaction, string word)
        {
            var command = new MySqlCommand("INSERT INTO example_words (word) VALUES (@word)", (MySqlConnection)transaction.Connection, (MySqlTransaction)transaction);
            command.Parameters.AddWithValue("@word", word);
            command.ExecuteNonQuery();
        }
    }
}
