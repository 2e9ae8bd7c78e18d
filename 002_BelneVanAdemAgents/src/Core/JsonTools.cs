/*
 * Centralises System.Text.Json settings and helpers for the agent. It holds two option sets, one
 * for web traffic and one for local files, that differ only in the web set's extra
 * DataSecurityIncidentNotificationConverter, plus serialise and deserialise wrappers that fall
 * back to the web set. PortalDateTimeConverter writes DateTime values in a compact text form with
 * the local base UTC offset appended, and reads them back by stripping that offset. PrettyConvert
 * indents already compact JSON by scanning characters, and PrettyPrint hands the result to a
 * caller one line at a time.
 */
namespace BelneVan.Adem.Agents.Core;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using BelneVan.Adem.Agents.DataSecurity.Models;
using System.IO;
using MoreLinq;

/// <summary>
/// DefaultOptions and SimpleOptions share camelCase names, camelCase string enums,
/// PortalDateTimeConverter and the JsonTypes.Default resolver; only DefaultOptions adds
/// DataSecurityIncidentNotificationConverter. Both are static and shared by every caller, and
/// System.Text.Json refuses changes to options once they have been used.
/// </summary>
public static class JsonTools
{
    /// <summary>
    /// These are the default json serialiser options when interacting with the internet. They should not be used for
    /// json that is saved or loaded locally, use <see cref="SimpleOptions"/> instead. This is because these settings are
    /// intended to be compatible with internet communications.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultOptions = new ()
    {
        IgnoreReadOnlyFields = true,
        AllowTrailingCommas = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new PortalDateTimeConverter(),
            new DataSecurityIncidentNotificationConverter()
        },
        TypeInfoResolver = JsonTypes.Default
    };

    /// <summary>
    /// These are the default json serialiser options when loading and saving locally. They should not be used for json
    /// that interacts with the internet, use <see cref="DefaultOptions"/> instead. This is because these settings are
    /// intended to be used when only reading and writing to and from the local disk to ensure stable results across
    /// time.
    /// </summary>
    public static readonly JsonSerializerOptions SimpleOptions = new ()
    {
        IgnoreReadOnlyFields = true,
        AllowTrailingCommas = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new PortalDateTimeConverter()
        },
        TypeInfoResolver = JsonTypes.Default
    };

    /// <summary>
    /// Falls back to DefaultOptions when no options are given, so code writing to local storage
    /// must pass SimpleOptions explicitly.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode",
        Justification = "The required TypeInfoResolver is passed in via the DefaultOptions parameter")]
    public static string Serialise<T>(this T record, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(record, options ?? DefaultOptions);

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode",
        Justification = "The required TypeInfoResolver is passed in via the DefaultOptions parameter")]
    public static async Task Serialise<T>(Stream stream, T data, JsonSerializerOptions? options = null, CancellationToken stoppingToken = default) =>
        await JsonSerializer.SerializeAsync(stream, data, options ?? DefaultOptions, cancellationToken: stoppingToken);

    /// <summary>
    /// Returns null when the stream holds the JSON literal null; malformed input surfaces as the
    /// serializer's JsonException.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode",
        Justification = "The required TypeInfoResolver is passed in via the DefaultOptions parameter")]
    public static async ValueTask<T?> Deserialise<T>(Stream stream, JsonSerializerOptions? options = null, CancellationToken stoppingToken = default) =>
        await JsonSerializer.DeserializeAsync<T>(stream, options ?? DefaultOptions, stoppingToken);
    
    /// <summary>
    /// Always uses DefaultOptions; this overload cannot take SimpleOptions.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode",
        Justification = "The required TypeInfoResolver is passed in via the DefaultOptions parameter")]
    public static object? Deserialise(JsonElement jsonElement, Type type) =>
        JsonSerializer.Deserialize(jsonElement, type, DefaultOptions);

    public sealed class PortalDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// FFF writes milliseconds without trailing zeros, so 500 ms appears as .5, and ParseExact
        /// with the same pattern accepts those shortened forms. The reader's negative-offset test
        /// relies on the '-' between date and time.
        /// </summary>
        static readonly string Format = "yyyyMMdd-HH:mm:ss.FFF";

        /// <summary>
        /// Round-trips the value through the text format. This drops everything below a millisecond
        /// and labels the result UTC without shifting the clock time, so 10:15:30.1234567 becomes
        /// 10:15:30.123. The result equals what Read returns after Write for the same value.
        /// </summary>
        public static DateTime ReduceResolution(DateTime dateTime)
        {
            return DateTime.SpecifyKind(
                DateTime.ParseExact(
                    dateTime.ToString(Format, CultureInfo.InvariantCulture),
                    Format,
                    CultureInfo.InvariantCulture
                ),
                DateTimeKind.Utc
            );
        }

        public PortalDateTimeConverter()
        {
        }

        public override void Write(Utf8JsonWriter writer, DateTime date, JsonSerializerOptions options)
        {
            // Uses the base offset of the local zone, which leaves out daylight saving. The date
            // itself is written as it is, not converted to that zone or to UTC.
            var offsetMinutes = TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
            // Positive and zero offsets take the first section, so UTC gives +0, one hour east
            // gives +60 and five hours west gives -300.
            var offsetString = offsetMinutes.ToString("+0;-#"); // Keep + for positive, - for negative
            writer.WriteStringValue(date.ToString(Format, CultureInfo.InvariantCulture) + offsetString);
        }

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var dateString = reader.GetString();

            // Null and empty strings are rejected before any splitting.
            if (dateString == null || dateString.IsEmpty())
                throw new FormatException("Date string is empty or null.");

            // The offset is found by counting separators. A '+' splits the text in two, while a
            // negative offset adds a second '-' to the one the format already has between date and
            // time. Text with neither form, such as a value without an offset, is rejected.
            if (dateString.Split("+").Length == 2) // Time includes a positive offset
            {
                dateString = dateString.Split("+")[0];
            }
            else if (dateString.Split("-").Length == 3) // Time includes a negative offset
            {
                // For a value ending in 10:15:30.5-300 the pieces are the date, the time and 300,
                // and only the first two are joined back.
                var negative = dateString.Split("-");
                dateString = negative[0] + "-" + negative[1];
            }
            else
                throw new FormatException("Date string has unexpected format: " + dateString);

            // The offset read from the text is discarded, not applied: the clock time is taken as
            // it stands and labelled UTC, matching how Write appended the offset without
            // converting.
            return DateTime.SpecifyKind(
                DateTime.ParseExact(
                    dateString,
                    Format,
                    CultureInfo.InvariantCulture
                ),
                DateTimeKind.Utc
            );
        }
    }

    #region Pretty Print

    /// <summary>
    /// Indents compact JSON by scanning characters rather than parsing. It adds a line break and
    /// four spaces per level after opening brackets and commas and before closing brackets, plus a
    /// space after colons. Whitespace in the input is copied unchanged, and an empty object comes
    /// out as three lines: the brace, an indented blank line and the closing brace.
    /// </summary>
    public static string PrettyConvert(string json)
    {
        var indentation = 0;
        // True while inside a string literal, so brackets, commas and colons within strings are
        // copied unchanged.
        var quoted = false;
        var buffer = new System.Text.StringBuilder();

        for (var i = 0; i < json.Length; i++)
        {
            var ch = json[i];

            switch (ch)
            {
                case '{':
                case '[':
                    buffer.Append(ch);
                    if (!quoted)
                    {
                        buffer.AppendLine();
                        Enumerable.Range(0, ++indentation).ForEach(_ => buffer.Append("    "));
                    }
                    break;
                case '}':
                case ']':
                    if (!quoted)
                    {
                        buffer.AppendLine();
                        // The level drops before indenting so the closing bracket lines up with
                        // its opening line. More closing than opening brackets would make the
                        // count negative, and Enumerable.Range would then throw.
                        Enumerable.Range(0, --indentation).ForEach(_ => buffer.Append("    "));
                    }
                    buffer.Append(ch);
                    break;
                case '"':
                    buffer.Append(ch);
                    var escaped = false;
                    // Counts the backslashes directly before the quote; an odd run means the quote
                    // is escaped. So \" leaves quoted unchanged, while \\" ends the string.
                    var index = i;
                    while (index > 0 && json[--index] == '\\')
                        escaped = !escaped;
                    if (!escaped)
                        quoted = !quoted;
                    break;
                case ',':
                    buffer.Append(ch);
                    if (!quoted)
                    {
                        buffer.AppendLine();
                        Enumerable.Range(0, indentation).ForEach(_ => buffer.Append("    "));
                    }
                    break;
                case ':':
                    buffer.Append(ch);
                    if (!quoted)
                        buffer.Append(' ');
                    break;
                default:
                    buffer.Append(ch);
                    break;
            }
        }

        return buffer.ToString();
    }

    /// <summary>
    /// StringReader splits on both \n and \r\n, so each line produced by AppendLine reaches
    /// lineWriter once, without its line break.
    /// </summary>
    public static void PrettyPrint(string json, Action<string> lineWriter)
    {
        var formattedJson = JsonTools.PrettyConvert(json);

        using var reader = new StringReader(formattedJson);
        string? line;
        while ((line = reader.ReadLine()) is {})
            lineWriter(line);
    }
    #endregion
}
