/*
 * Formats DateTime values as ISO 8601 round-trip text or as the portal format, which requires UTC.
 */
using System;
using System.Globalization;

namespace BelneVan.Adem.Agents.Core;

public static class DateTimeExtensions
{
    public static string ToStringIso8601(this DateTime dateTime) =>
        dateTime.ToString("O", CultureInfo.InvariantCulture);

    public static string ToStringPortalFormat(this DateTime dateTime)
    {
        DateTimeArgumentException.ThrowIfNotKindUtc(dateTime, nameof(dateTime));
        // "+000" is written literally, producing the suffix that TryParseAsPortalFormat strips.
        return dateTime.ToString("yyyyMMdd-HH:mm:ss.fff+000", CultureInfo.InvariantCulture);
    }
}
