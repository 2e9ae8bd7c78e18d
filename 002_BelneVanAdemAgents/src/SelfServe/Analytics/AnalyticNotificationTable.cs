using System;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.Data;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analytics;

public sealed class AnalyticNotificationTable : TimeSeriesTable<AnalyticNotification>
{
    public AnalyticNotificationTable(SqliteConnection connection, TimeSpan retentionPeriod, Func<DateTime> nowFetcher)
        : base(connection, "AnalyticNotification", retentionPeriod, JsonTools.SimpleOptions, nowFetcher)
    {
    }

    protected override async Task DoCreateTable(SqliteTransaction transaction, CancellationToken stoppingToken)
    {
        await using var command = new SqliteCommand($"create table {Name} (uuid text not null primary key, timestamp text not null, data text not null, disposition text not null);", Connection);
        command.Transaction = transaction;
        await command.ExecuteNonQueryAsync(stoppingToken);
    }

    protected override async Task DoCreateIndices(SqliteTransaction transaction, CancellationToken stoppingToken)
    {
        var indexName = $"{Name}_timestamp_index";
        await using var indexCommand = new SqliteCommand($"create index {indexName} on {Name} (timestamp);", Connection);
        indexCommand.Transaction = transaction;
        await indexCommand.ExecuteNonQueryAsync(stoppingToken);
    }

    /// <summary>
    /// Adds an analytic notification record to the notifications table.
    /// </summary>
    /// <param name="notification">
    /// The analytic notification to be added to the notifications table.
    /// </param>
    /// <param name="stoppingToken">
    /// This can be used by other objects or threads to receive notice of cancellation.
    /// </param>
    public async Task Add(AnalyticNotification notification, CancellationToken stoppingToken)
    {
        DateTimeArgumentException.ThrowIfNotKindUtc(notification.Timestamp, nameof(notification.Timestamp));

        try
        {
            // Serialize the notification to JSON
            var json = JsonTools.Serialise(notification, JsonTools.SimpleOptions);

            // Prepare the SQL command
            await using var command = new SqliteCommand(
                $"insert into {Name} (uuid, {TimestampColumn}, data, disposition) values (@uuid, @timestamp, json(@data), @disposition);",
                Connection
            );

            // Add parameters to the command
            command.Parameters.AddWithValue("@uuid", notification.Uuid);
            command.Parameters.AddWithValue("@timestamp", notification.Timestamp.ToStringIso8601());
            command.Parameters.AddWithValue("@data", json);
            command.Parameters.AddWithValue("@disposition", notification.Disposition.ToString());

            // Execute the command
            await command.ExecuteNonQueryAsync(stoppingToken);

            // Trim the table if necessary
            await Trim(stoppingToken);
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
                throw;

            throw new Exception($"Failed to insert analytic-notification[{notification.Uuid}] to table '{Name}'.", ex);
        }
    }

    /// <summary>
    /// Finds the analytic notification entry, with a matching <paramref name="uuid"/>.
    /// </summary>
    /// <param name="uuid">
    /// The UUID of the analytic notification.
    /// </param>
    /// <param name="stoppingToken">
    /// This can be used by other objects or threads to receive notice of cancellation.
    /// </param>
    /// <returns>
    /// Returns an <see cref="AnalyticNotification"/> object of the desired notification.
    /// <para>
    /// Returns null if not found.
    /// </para>
    /// </returns>
    /// <exception cref="OperationCanceledException">
    /// When <paramref name="stoppingToken"/> is fired for cancellation.
    /// </exception>
    public async Task<AnalyticNotification?> Find(string uuid, CancellationToken stoppingToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uuid);

        await Trim(stoppingToken);

        try
        {
            await using var query = new SqliteCommand($"select data from {Name} where uuid = @uuid;", Connection);
            query.Parameters.AddWithValue("@uuid", uuid);

            await using var reader = await query.ExecuteReaderAsync(stoppingToken);
            if (!reader.HasRows)
                return null;

            if (!await reader.ReadAsync(stoppingToken))
                return null;

            var text = reader.GetString(0);

            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text), false);

            var notification = await JsonTools.Deserialise<AnalyticNotification>(stream, JsonTools.SimpleOptions, stoppingToken);
            if (notification is null)
                throw new Exception($"Failed to read analytic-notification from table '{Name}' as JSON.");

            return notification;
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
                throw;

            throw new Exception($"Failed to find analytic-notification[{uuid}] from table '{Name}'.", ex);
        }
    }

    /// <summary>
    /// Finds the analytic notification entry, with a matching <paramref name="uuid"/>, and updates its disposition.
    /// </summary>
    /// <param name="uuid">
    /// The UUID of the analytic notification.
    /// </param>
    /// <param name="disposition">
    /// How the notification was dismissed by the user.
    /// </param>
    /// <param name="stoppingToken">
    /// This can be used by other objects or threads to receive notice of cancellation.
    /// </param>
    /// <exception cref="OperationCanceledException">
    /// When <paramref name="stoppingToken"/> is fired for cancellation.
    /// </exception>
    public async Task<AnalyticNotification> UpdateDisposition(
        string uuid,
        AnalyticNotificationDisposition disposition,
        CancellationToken stoppingToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uuid);

        await Trim(stoppingToken);

        try
        {
            var notification = await Find(uuid, stoppingToken)
                               ?? throw new Exception($"Failed to find analytic-notification with uuid[{uuid}].");

            // Check if the disposition is already the same
            if (notification.Disposition == disposition)
                return notification;

            // Update the disposition in a new record
            notification = notification with { Disposition = disposition };

            var json = JsonTools.Serialise(notification);

            await using var command = new SqliteCommand(
                $"update {Name} set disposition=@disposition, data=json(@data), {TimestampColumn}=@utcNow where uuid = @uuid;",
                Connection
            );

            command.Parameters.AddWithValue("@disposition", notification.Disposition.ToString());
            command.Parameters.AddWithValue("@data", json);
            command.Parameters.AddWithValue("@utcNow", GetUtcNow().ToStringIso8601());
            command.Parameters.AddWithValue("@uuid", notification.Uuid);

            await command.ExecuteNonQueryAsync(stoppingToken);

            return notification;
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
                throw;

            throw new Exception($"Failed to update disposition of analytic-notification[{uuid}] from table '{Name}'.", ex);
        }
    }
}
