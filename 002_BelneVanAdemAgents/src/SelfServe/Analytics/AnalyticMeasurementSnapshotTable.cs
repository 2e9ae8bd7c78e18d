/*
 * Stores analytic measurement snapshots in a SQLite table, one row per snapshot, holding a
 * timestamp column and the whole snapshot serialised to JSON. The base time-series class receives
 * the table name, retention period, JSON options and clock. The two creation overrides run their
 * statements under the transaction passed to them. Add checks the timestamp, inserts one row, then
 * calls the inherited Trim on the same connection.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.Data;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analytics;

public sealed class AnalyticMeasurementSnapshotTable : TimeSeriesTable<AnalyticMeasurementSnapshot>
{
    public AnalyticMeasurementSnapshotTable(SqliteConnection connection, TimeSpan retentionPeriod, Func<DateTime> nowFetcher)
        : base(connection, "AnalyticMeasurementSnapshot", retentionPeriod, JsonTools.SimpleOptions, nowFetcher)
    { }

    protected override async Task DoCreateTable(SqliteTransaction transaction, CancellationToken stoppingToken)
    {
        await using var command = new SqliteCommand($"create table {Name} (timestamp text not null, data text not null);", Connection);
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is given that transaction.
        command.Transaction = transaction;
        await command.ExecuteNonQueryAsync(stoppingToken);
    }

    protected override async Task DoCreateIndices(SqliteTransaction transaction, CancellationToken stoppingToken)
    {
        // The index name is built from the table name, so each table gets its own index.
        var indexName = $"{Name}_timestamp_index";
        await using var indexCommand = new SqliteCommand($"create index {indexName} on {Name} (timestamp);", Connection);
        indexCommand.Transaction = transaction;
        await indexCommand.ExecuteNonQueryAsync(stoppingToken);
    }

    /// <summary>
    /// Adds an analytic-measurement-snapshot entry to the measurement table.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry to be added to the measurement table.
    /// </param>
    /// <param name="stoppingToken">
    /// This can be used by other objects or threads to receive notice of cancellation.
    /// </param>
    /// <exception cref="OperationCanceledException">
    /// When <paramref name="stoppingToken"/> is fired for cancellation.
    /// </exception>
    public async Task Add(AnalyticMeasurementSnapshot measurement, CancellationToken stoppingToken)
    {
        // Only UTC timestamps are accepted, so stored timestamp strings all share one time zone.
        DateTimeArgumentException.ThrowIfNotKindUtc(measurement.Timestamp, nameof(measurement.Timestamp));

        try
        {
            var json = JsonTools.Serialise(measurement);

            // SQLite's json() raises an error on malformed text, so a bad payload fails the insert
            // instead of being stored.
            await using var command = new SqliteCommand(
                $"insert into {Name} (timestamp, data) values (@timestamp, json(@data));",
                Connection);

            command.Parameters.AddWithValue("@timestamp", measurement.Timestamp.ToStringIso8601());
            command.Parameters.AddWithValue("@data", json);

            await command.ExecuteNonQueryAsync(stoppingToken);

            // The insert is not in a transaction, so if Trim fails the new row stays even though
            // the add is reported as failed.
            await Trim(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unwrapped so callers can tell it apart from real failures.
            throw;
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to add analytic-measurement record to table '{Name}'.", ex);
        }
    }
}
