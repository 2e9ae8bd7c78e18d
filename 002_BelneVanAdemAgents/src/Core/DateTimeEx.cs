/*
 * Parses ISO 8601 round-trip strings and portal-format strings into UTC DateTime values, truncates
 * values to whole milliseconds, and gives Min, Max and parse-as-UTC helpers.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelneVan.Adem.Agents.Core;

public static class DateTimeEx
{
    /// <summary>
    /// FFF accepts up to three fractional-second digits, matching the "fff" that
    /// ToStringPortalFormat writes.
    /// </summary>
    private const string PortalFormat = "yyyyMMdd-HH:mm:ss.FFF";

    /// <summary>
    /// Matches a trailing sign plus three or four digits, such as "+000" or "-0500", at the end of
    /// the text.
    /// </summary>
    private static readonly Regex PortalFormatOffsetRegex =
        new Regex(@"[+-][0-9]{3,4}$", RegexOptions.Compiled);

    public static bool TryParseAsIso8601(string text, out DateTime dateTime)
    {
        // AdjustToUniversal converts offset or local inputs to UTC; the white-space flags let
        // padded text parse.
        return DateTime.TryParseExact(text, "O", CultureInfo.InvariantCulture,
               DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
               DateTimeStyles.AdjustToUniversal, out dateTime);
    }

    public static bool TryParseAsPortalFormat(string text, out DateTime dateTime)
    {
        // Null or empty input returns false with DateTime.MinValue, before the regex sees it.
        if (string.IsNullOrEmpty(text))
        {
            dateTime = DateTime.MinValue;
            return false;
        }

        // The offset is removed, not applied, so "...+000" and "...-0500" give the same clock
        // time; AssumeUniversal then reads that time as UTC.
        return DateTime.TryParseExact(PortalFormatOffsetRegex.Replace(text, ""), PortalFormat,
               CultureInfo.InvariantCulture,
               DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dateTime);
    }

    public static DateTime RoundToMilliseconds(DateTime dateTime)
    {
        DateTimeArgumentException.ThrowIfNotKindUtc(dateTime, nameof(dateTime));
        // Rebuilding from components drops ticks below a millisecond, so 12:00:00.1239999 becomes
        // 12:00:00.123 rather than rounding up.
        return new DateTime(
            dateTime.Year, dateTime.Month, dateTime.Day,
            dateTime.Hour, dateTime.Minute, dateTime.Second,
            dateTime.Millisecond, DateTimeKind.Utc);
    }

    /// <summary>
    /// Return the earlier of the two specified date times.
    /// </summary>
    public static DateTime Min(DateTime dateTime1, DateTime dateTime2)
    {
        // DateTime comparison ignores Kind, and equal values return the second argument.
        return dateTime1 < dateTime2 ? dateTime1 : dateTime2;
    }

    /// <summary>
    /// Return the later of the two specified date times.
    /// </summary>
    public static DateTime Max(DateTime dateTime1, DateTime dateTime2)
    {
        return dateTime1 > dateTime2 ? dateTime1 : dateTime2;
    }

    public static DateTime ParseAsUtc(string dateTimeString)
    {
        // A zone or offset in the text is applied to give UTC; a time without one is read as UTC.
        return DateTime.SpecifyKind(DateTime.Parse(dateTimeString, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), DateTimeKind.Utc);
    }
}
