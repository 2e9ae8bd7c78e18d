/*
 * Stores records of T as serialised text in a data column beside a timestamp column, and reads
 * them back by time range, as the latest one at or before a limit, or all at once. Every public
 * read first calls Trim, which deletes rows older than the current time minus RetentionPeriod, so
 * reads return only rows inside the window. When TrackTrimmedRecords is set, Trim reads the
 * expiring rows before deleting them, checks that the counts agree, and passes them to
 * RecordsTrimmed. All queries go through the protected Read(SqliteCommand), which deserialises the
 * first column of each row.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Data;

public abstract class TimeSeriesTable<T>(
    SqliteConnection connection,
    string name,
    TimeSpan retentionPeriod,
    JsonSerializerOptions jsonSerializerOptions,
    Func<DateTime> nowFetcher = null)
    : Table<T>(connection, name)
{
    /// <summary>
    /// A supplied nowFetcher replaces the system UTC clock for both Trim and GetUtcNow.
    /// </summary>
    private readonly Func<DateTime> fetchNow = nowFetcher ?? FetchNow;

    private JsonSerializerOptions jsonSerializerOptions = jsonSerializerOptions;

    /// <summary>
    /// Raised only from Trim and only while TrackTrimmedRecords is true, after the delete has run;
    /// the array may be empty.
    /// </summary>
    public event EventHandler<T[]> RecordsTrimmed;

    public bool TrackTrimmedRecords { get; set; }

    /// <summary>
    /// Only zero is rejected. A negative period moves the cutoff into the future, so for -1h Trim
    /// deletes every row stamped before now plus one hour.
    /// </summary>
    public TimeSpan RetentionPeriod { get; } = retentionPeriod == TimeSpan.Zero
        ? throw new ArgumentOutOfRangeException(nameof(retentionPeriod), $"{nameof(retentionPeriod)} must not be TimeSpan.Zero")
        : retentionPeriod;

    public string TimestampColumn => "timestamp";

    public string DataColumn => "data";

    protected override async Task DoCreateIndices(SqliteTransaction transaction, CancellationToken stoppingToken)
    {
        // For a table named metrics this gives metrics_timestamp_index. The statement has no
        // existence check, so running it when the index already exists fails and is rethrown with
        // the index name.
        var timestampIndexName = Name + "_" + TimestampColumn + "_index";
        try
        {
            using var indexCommand = new SqliteCommand(
                $"create index {timestampIndexName} on {Name} ({TimestampColumn});", Connection);
            indexCommand.Transaction = transaction;
            await indexCommand.ExecuteNonQueryAsync(stoppingToken);
        }
        catch (Exception exception)
        {
            throw new Exception(
                $"Failed to create index {timestampIndexName} on {Name} for time-series lookup.",
                exception);
        }
    }

    public DateTime GetUtcNow()
    {
        return fetchNow.Invoke();
    }

    public async IAsyncEnumerable<T> Read(
        DateTimeRange range,
        [EnumeratorCancellation] CancellationToken stoppingToken)
    {
        // Both ends of the range must have UTC kind; the stored timestamps are compared with their
        // ISO 8601 text.
        DateTimeArgumentException.ThrowIfNotKindUtc(range.Start, nameof(range.Start));
        DateTimeArgumentException.ThrowIfNotKindUtc(range.End, nameof(range.End));

        // Because this is an async iterator, the trim runs when enumeration starts, not when Read
        // is called. The deleted count is discarded.
        _ = await Trim(stoppingToken);

        await using var enumerator = ReadWithoutTrim(range, stoppingToken).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            yield return enumerator.Current;
        }
    }

    private async IAsyncEnumerable<T> ReadWithoutTrim(
        DateTimeRange range,
        [EnumeratorCancellation] CancellationToken stoppingToken)
    {
        // The range is half-open: a row stamped exactly at Start is returned and one at End is
        // not. Rows come back in ascending timestamp order.
        using var query = new SqliteCommand(
            $"select {DataColumn} from {Name} where {TimestampColumn} >= @start and {TimestampColumn} < @end order by {TimestampColumn};", Connection);
        query.Parameters.AddWithValue("@start", range.Start.ToStringIso8601());
        query.Parameters.AddWithValue("@end", range.End.ToStringIso8601());

        await using var enumerator = Read(query, stoppingToken).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            yield return enumerator.Current;
        }
    }

    protected virtual string SerialiseRecord(T record)
    {
        return record.Serialise(jsonSerializerOptions);
    }

    protected virtual async Task<T> DeserialiseRecord(string data, CancellationToken cancellationToken)
    {
        using var dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data), false);
        // A null result from deserialisation is turned into an exception, so callers never receive
        // a null record from here.
        return await JsonTools.Deserialise<T>(dataStream, jsonSerializerOptions, cancellationToken) ??
               throw new Exception($"Failed to fetch time-series record from table {Name}.");
    }

    public async Task<T> ReadLast(DateTime limit, CancellationToken stoppingToken)
    {
        DateTimeArgumentException.ThrowIfNotKindUtc(limit, nameof(limit));

        _ = await Trim(stoppingToken);

        // The limit is inclusive, and the newest matching row wins. With no match,
        // SingleOrDefaultAsync returns default(T).
        using var query = new SqliteCommand(
            $"select {DataColumn} from {Name} where {TimestampColumn} <= @timeLimit order by {TimestampColumn} desc limit 1;", Connection);
        query.Parameters.AddWithValue("@timeLimit", limit.ToStringIso8601());
        return await Read(query, stoppingToken).SingleOrDefaultAsync(stoppingToken);
    }

    public async Task<T[]> ReadAll(CancellationToken stoppingToken)
    {
        // This goes through the public Read, so it trims first and then returns every retained
        // row, oldest first.
        return await Read(
            DateTimeRange.Create(
                DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
                DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc)),
            stoppingToken).ToArrayAsync();
    }

    protected async IAsyncEnumerable<T> Read(
        SqliteCommand query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var reader = await query.ExecuteReaderAsync(cancellationToken);
        // An empty result ends the sequence at once, after closing the reader.
        if (!reader.HasRows)
        {
            await reader.CloseAsync();
            yield break;
        }

        while (await reader.ReadAsync(cancellationToken))
        {
            T deserialised;
            try
            {
                deserialised = await DeserialiseRecord(reader.GetString(0), cancellationToken);
            }
            catch (Exception)
            {
                // The reader is closed before the deserialisation error propagates, so a failed
                // row does not leave it open.
                await reader.CloseAsync();
                throw;
            }

            yield return deserialised;
        }

        await reader.CloseAsync();
    }

    public async Task<int> Trim(CancellationToken stoppingToken)
    {
        try
        {
            // With now at 12:00 and a one-hour retention, the cutoff is 11:00. Rows before 11:00
            // are deleted, and a row at exactly 11:00 is kept.
            var earliestRetentionTime = fetchNow.Invoke() - RetentionPeriod;
            // The tracked read uses the same half-open range ending at the cutoff that the delete
            // removes, so both should cover the same rows.
            var trimmed = TrackTrimmedRecords
                ? await ReadWithoutTrim(
                    DateTimeRange.Create(DateTime.MinValue.ToUniversalTime(), earliestRetentionTime),
                    stoppingToken).ToArrayAsync()
                : [];
            using var trimCommand = new SqliteCommand(
                $"delete from {Name} where {TimestampColumn} < @earliest;", Connection);
            trimCommand.Parameters.AddWithValue("@earliest", earliestRetentionTime.ToStringIso8601());
            var trimmedCount = await trimCommand.ExecuteNonQueryAsync(stoppingToken);

            if (TrackTrimmedRecords)
            {
                // By this point the rows are already deleted, so on a mismatch the exception is
                // thrown and the event is never raised.
                if (trimmed.Length != trimmedCount)
                {
                    throw new Exception(
                        $"Inconsistency detected when trimming rows before earliest retentation time {earliestRetentionTime}, expected to trim {trimmed.Length} rows and actually trimmed {trimmedCount}");
                }

                RecordsTrimmed?.Invoke(this, trimmed);
            }

            return trimmedCount;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, while any other failure is wrapped with the
            // table name.
            throw;
        }
        catch (Exception exception)
        {
            throw new Exception($"Failed to trim time-series records from table {Name}.", exception);
        }
    }

    private static DateTime FetchNow()
    {
        return DateTime.UtcNow;
    }
}
