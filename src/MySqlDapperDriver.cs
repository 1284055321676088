/*
 * Runs MySQL transactions for the unit-of-work layer over one connection per driver instance.
 * BeginTransaction opens the connection lazily and turns off autocommit the first time it opens.
 * Later calls get back the same transaction. Commit or rollback ends the transaction, clears it
 * and closes the connection. The created flag is kept, so a second commit or rollback afterwards
 * throws.
 */
using MySql.Data.MySqlClient;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data.Provider;
using System.Data;

namespace Jalvavik.Api.Data.MySql
{
    /// <summary>
    /// One connection per driver instance, reused across transactions; the key argument is ignored, so
    /// all keys share one transaction.
    /// </summary>
    internal class MySqlDapperDriver : IUnitOfWorkDriver<IDbTransaction>
    {
        private readonly MySqlConnection _connection;
        private MySqlTransaction _transaction;
        /// <summary>
        /// Never reset, so after one ended transaction any commit or rollback without a new begin
        /// throws.
        /// </summary>
        private bool _transactionCreated;
        public MySqlDapperDriver(string connectionString)
        {
            _connection = new MySqlConnection(connectionString);
        }

        public UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.Dapper;

        /// <summary>
        /// The key is not used, and while a transaction is open readOnly is ignored and the same
        /// transaction is returned.
        /// </summary>
        public IDbTransaction BeginTransaction(string key, bool readOnly)
        {
            // Repeat calls return the open transaction rather than nesting a new one.
            if (_transaction == null)
            {
                if (_connection.State == ConnectionState.Closed)
                {
                    _connection.Open();
                    using (MySqlCommand cmd = new MySqlCommand("SET autocommit = 0;", _connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                // SET TRANSACTION READ ONLY only affects the next transaction, so it must run
                // before BeginTransaction.
                if (readOnly)
                {
                    // FÜR DIE SELECT
                    using (MySqlCommand cmd = new MySqlCommand("SET TRANSACTION READ ONLY;", _connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                _transaction = _connection.BeginTransaction();
                _transactionCreated = true;
            }
            return _transaction;
        }

        public void CommitTransaction(string key)
        {
            // A commit on a driver that never began a transaction does not throw; it only closes
            // the connection.
            // Committing before any transaction was ever begun is a no-op; only a second commit after
            // one existed throws.
            if (_transaction == null && _transactionCreated)
            {
                throw new ApiFatalException("Trying to commit a closed transaction!");
            }

            if (_transaction != null)
            {
                _transaction.Commit();
                _transaction = null;
            }

            // Closing here means the next BeginTransaction reopens and re-runs SET autocommit.
            _connection.Close();
        }

        public void RollbackTransaction(string key)
        {
            if (_transaction == null && _transactionCreated)
            {
                throw new ApiFatalException("Trying to rollback a closed transaction!");
            }

            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction = null;
            }

            _connection.Close();
        }
    }

}
