using System.Data;
using MySql.Data.MySqlClient;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Data.MySql;

/// <summary>
/// One connection per driver instance, reused across transactions; the key argument is ignored, so
/// all keys share one transaction.
/// </summary>
internal class MySqlDapperDriver(string connectionString) : IUnitOfWorkDriver<IDbTransaction>
{
    private readonly MySqlConnection _connection = new MySqlConnection(connectionString);
    private MySqlTransaction? _transaction;
    private bool _transactionCreated = false;

    public UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.LocalTransaction;
    public IDbTransaction? BeginTransaction(string key)
    {
        // Repeat calls return the open transaction rather than nesting a new one.
        if (_transaction == null)
        {
            if (_connection.State == ConnectionState.Closed)
            {
                _connection.Open();
                using (var command = new MySqlCommand("SET autocommit = 0;", _connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            _transaction = _connection.BeginTransaction();
            _transactionCreated = true;
        }

        return _transaction;
    }

    public void CommitTransaction(string key)
    {
        // Committing before any transaction was ever begun is a no-op; only a second commit after
        // one existed throws.
        if (_transaction == null && _transactionCreated)
            throw new ApiFatalException("Trying to commit a closed transaction!");

        _transaction?.Commit();
        _transaction = null;
        // Closing here means the next BeginTransaction reopens and re-runs SET autocommit.
        _connection.Close();
    }

    public void RollbackTransaction(string key)
    {
        if (_transaction == null && _transactionCreated)
            throw new ApiFatalException("Trying to rollback a closed transaction!");

        _transaction?.Rollback();
        _transaction = null;
        _connection.Close();
    }
}
