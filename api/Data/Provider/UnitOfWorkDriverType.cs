/*
 * The kinds of driver a unit of work can run its transactions through.
 */
namespace Jalvavik.Api.Data.Provider
{
    public enum UnitOfWorkDriverType
    {
        Dapper
    }
}
