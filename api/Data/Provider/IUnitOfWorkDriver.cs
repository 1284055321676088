/*
 * A driver that begins, commits and rolls back the transactions of a unit of work, each named by
 * a key.
 */
namespace Jalvavik.Api.Data.Provider
{
    public interface IUnitOfWorkDriver<T>
    {
        UnitOfWorkDriverType DriverType { get; }

        T BeginTransaction(string key, bool readOnly);

        void CommitTransaction(string key);

        void RollbackTransaction(string key);
    }
}
