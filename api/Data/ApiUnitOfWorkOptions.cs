/*
 * Options of a unit of work: keeps every driver registered through UseDriver and hands them on
 * through Drivers.
 */
using System.Collections.Generic;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Data
{
    public class ApiUnitOfWorkOptions<T>
    {
        private readonly List<IUnitOfWorkDriver<T>> _drivers = new List<IUnitOfWorkDriver<T>>();

        public IReadOnlyList<IUnitOfWorkDriver<T>> Drivers => _drivers;

        public void UseDriver(IUnitOfWorkDriver<T> driver)
        {
            _drivers.Add(driver);
        }
    }
}
