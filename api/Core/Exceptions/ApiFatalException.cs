/*
 * Signals an error the unit-of-work layer cannot recover from, such as ending a transaction that
 * has already ended.
 */
using System;

namespace Jalvavik.Api.Core.Exceptions
{
    public class ApiFatalException : Exception
    {
        public ApiFatalException(string message) : base(message)
        {
        }
    }
}
