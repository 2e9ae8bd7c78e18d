/*
 * Argument exception type for date-time parameters; ThrowIfNotKindUtc throws when a value's Kind
 * is Local or Unspecified.
 */
using System;

namespace BelneVan.Adem.Agents.Core;

public class DateTimeArgumentException : ArgumentException
{
    public DateTimeArgumentException(string message, string paramName) : base(message, paramName)
    {
    }

    public static void ThrowIfNotKindUtc(DateTime dateTime, string name)
    {
        // Only DateTimeKind.Utc passes.
        if (dateTime.Kind != DateTimeKind.Utc)
        {
            throw new DateTimeArgumentException("The " + name + ".Kind is not DateTimeKind.Utc", name);
        }
    }
}
