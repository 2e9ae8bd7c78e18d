/*
 * Follows InnerException links until one has none and returns that last exception, or the argument
 * itself when it has none.
 */
using System;

namespace BelneVan.Adem.Agents.Core;

public static class ExceptionExtensions
{
    public static Exception GetInnerMostException(this Exception exception)
    {
        while (true)
        {
            if (exception.InnerException == null)
                return exception;
            exception = exception.InnerException;
        }
    }
}
