/*
 * Keeps one last-notification time per analytic notification type in a SQLite table, keyed by the
 * enum member's name, with the time stored as ISO 8601 text. DoCreateTable builds the schema
 * inside the transaction it is given. Update writes a UTC time for a type, Find reads one type's
 * time back, and Read streams every row as LastNotificationTime entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.Data;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analytics;

public sealed class LastNotificationTimeTable : Table<LastNotificationTime>
{
    public LastNotificationTimeTable(SqliteConnection connection) : base(connection, "LastNotificationTime")
    {
    }

    protected override async Task DoCreateTable(SqliteTransaction transaction, CancellationToken stoppingToken)
    {
        // The primary key on notification_type allows at most one row per type, which is what lets
        // Update overwrite instead of appending.
        var query = $"create table {Name} (" +
                    $"notification_type text not null primary key, " +
                    $"last_notification_time text not null);";
 
        using var command = new SqliteCommand(query, Connection);
        command.Transaction = transaction;
        await command.ExecuteNonQueryAsync(stoppingToken);
    }


    public async Task<DateTime?> Find(AnalyticNotificationType notificationType, CancellationToken stoppingToken)
    {
        var text = $"select last_notification_time from {Name} where notification_type = @type;";
        using var query = new SqliteCommand(text, Connection);

        // Types are matched by enum name, the same text Read turns back into an enum with
        // Enum.TryParse, so renaming an enum member leaves older rows unreadable.
        query.Parameters.AddWithValue("@type", notificationType.ToString());

        using var reader = await query.ExecuteReaderAsync(stoppingToken);

        if (!reader.HasRows)
            return null;

        if (!await reader.ReadAsync(stoppingToken))
            return null;

        var textTimestamp = reader.GetString(0);
        // A stored timestamp that fails to parse returns null, exactly like a missing row, so
        // callers cannot tell the two cases apart.
        if (!DateTimeEx.TryParseAsIso8601(textTimestamp, out var timestamp))
            return null;

        return timestamp;
    }

    public async Task<bool> Update(AnalyticNotificationType notificationType, DateTime newLastTime,
        CancellationToken stoppingToken)
    {
        // Times that are not UTC are rejected before any SQL runs.
        DateTimeArgumentException.ThrowIfNotKindUtc(newLastTime, nameof(newLastTime));

        // Insert or replace acts as an upsert: a second call for the same type replaces the
        // earlier time rather than failing on the key.
        var text = $"insert or replace into {Name} (notification_type, last_notification_time) " +
                            "values (@type, @timestamp);";
        using var command = new SqliteCommand(text, Connection);

        command.Parameters.AddWithValue("@type", notificationType.ToString());
        command.Parameters.AddWithValue("@timestamp", newLastTime.ToStringIso8601());

        var result = await command.ExecuteNonQueryAsync(stoppingToken);
        return result > 0;
    }

    public async IAsyncEnumerable<LastNotificationTime> Read([EnumeratorCancellation] CancellationToken stoppingToken)
    {
        var text = $"select notification_type, last_notification_time from {Name};";
        using var selectCommand = new SqliteCommand(text, Connection);

        using var reader = await selectCommand.ExecuteReaderAsync(stoppingToken);

        // An empty table ends the enumeration at once, with no items yielded.
        if (!reader.HasRows)
        {
            await reader.CloseAsync();
            yield break;
        }

        while (await reader.ReadAsync(stoppingToken))
        {
            string textItem;
            LastNotificationTime entry;
            // A bad type name or timestamp closes the reader and rethrows, ending the enumeration;
            // rows already yielded stay with the caller.
            try
            {
                textItem = reader.GetString(0);
                if (!Enum.TryParse(textItem, out AnalyticNotificationType notificationType))
                    throw new Exception($"Failed to parse '{textItem}' as notification type.");

                textItem = reader.GetString(1);
                if (!DateTimeEx.TryParseAsIso8601(textItem, out var timestamp))
                    throw new Exception($"Failed to parse '{textItem}' as notification timestamp.");

                entry = new LastNotificationTime
                {
                    NotificationType = notificationType,
                    LastUpdateTime = timestamp
                };
            }
            catch (Exception)
            {
                await reader.CloseAsync();
                throw;
            }

            // The yield sits outside the try because C# forbids yield return inside a try block
            // that has a catch clause.
            yield return entry;
        }

        await reader.CloseAsync();
    }
}
