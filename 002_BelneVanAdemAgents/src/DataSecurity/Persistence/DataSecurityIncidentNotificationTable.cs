/*
 * Stores incident notifications in a SQLite table derived from TimeSeriesTable, with indexed uuid,
 * timestamp, sub-tenant and user columns beside an encrypted JSON data column. Every public
 * operation calls the base Trim first, either directly or through Find, before it touches rows.
 * Writes go through SerialiseRecord, which turns the notification into JSON and encrypts it with
 * serialNumber, and reads come back through DeserialiseRecord. UpdateDisposition chains Find and
 * an update, so only the encrypted data column changes and the indexed columns keep the values Add
 * first wrote.
 */
using System.Data.SQLite;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.Data;

namespace BelneVan.Adem.Agents.DataSecurity.Persistence
{
    /// <summary>
    /// This class is responsible for persisting <see cref="DataSecurityIncidentNotification"/> objects to a SQLite database.
    /// </summary>
    public class DataSecurityIncidentNotificationTable : TimeSeriesTable<DataSecurityIncidentNotification>
    {
        /// <summary>
        /// These column names belong only to this table; the uuid, timestamp and data column names
        /// come from the base class.
        /// </summary>
        private string UserIdColumn => "user_id";
        private string SubTenantIdColumn => "sub_tenant_id";

        /// <summary>
        /// This value is read once, when the instance is built, and is passed as the key argument
        /// to every Encrypt and Decrypt call, so both directions always use the same value.
        /// </summary>
        private string serialNumber = SystemBios.GetSerialNumber();

        /// <summary>
        /// Constructs a new <see cref="DataSecurityIncidentNotificationTable"/> object.
        /// </summary>
        /// <param name="connection">The SQLite database connection.</param>
        /// <param name="retentionPeriod">The period for which historical notifications will be retained in the
        /// database.</param>
        /// <param name="nowFetcher">A function which returns the current time, as a
        /// <see cref="DateTime"/>.</param>
        public DataSecurityIncidentNotificationTable(SQLiteConnection connection, TimeSpan retentionPeriod, Func<DateTime> nowFetcher) : base(connection, "DataSecurityIncidentNotification", retentionPeriod, nowFetcher)
        {
            TrackTrimmedRecords = true;
        }

        protected override async Task DoCreateTable(CancellationToken stoppingToken)
        {
            // The column order here differs from the insert list in Add, which does no harm
            // because Add names its columns explicitly.
            using var createCommand = new SQLiteCommand($"create table {Name} (uuid text not null primary key, timestamp text not null, sub_tenant_id text not null, user_id text not null, data text not null);", Connection);
            await createCommand.ExecuteNonQueryAsync(stoppingToken);
        }

        protected override async Task DoCreateIndices(CancellationToken stoppingToken)
        {
            // The timestamp index serves the range clause and the order by in ReadAllForUser.
            await CreateTimestampIndex(stoppingToken);
            await CreateUserIndex(stoppingToken);
        }

        private async Task CreateUserIndex(CancellationToken stoppingToken)
        {
            var index = Name + "_user_index";
            // The composite order (sub_tenant_id, user_id) matches the two equality filters in
            // ReadAllForUser.
            using var indexCommand = new SQLiteCommand($"create index {index} on {Name} (sub_tenant_id, user_id);", Connection);
            await indexCommand.ExecuteNonQueryAsync(stoppingToken);
        }

        private async Task CreateTimestampIndex(CancellationToken stoppingToken)
        {
            var index = Name + "_timestamp_index";
            using var indexCommand = new SQLiteCommand($"create index {index} on {Name} (timestamp);", Connection);
            await indexCommand.ExecuteNonQueryAsync(stoppingToken);
        }

        #region Table operations

        /// <inheritdoc cref="DataSecurityIncidentNotificationTable"/>
        public async Task Add(DataSecurityIncidentNotification notification, CancellationToken stoppingToken)
        {
            // Trim runs before the insert, so each new row lands in a table the base class has
            // already pruned.
            await Trim(stoppingToken);

            var statement = $"insert into {Name} ({UuidColumn}, {TimestampColumn}, {UserIdColumn}, {SubTenantIdColumn}, {DataColumn}) values(@uuid, @timestamp, @user_id, @sub_tenant_id, @data)";
            using var cmd = new SQLiteCommand(statement, Connection);
            // AlertId becomes the primary key, so adding the same alert twice makes SQLite reject
            // the second insert with a constraint error instead of overwriting the row.
            cmd.Parameters.AddWithValue("@uuid", notification.AlertId);
            cmd.Parameters.AddWithValue("@timestamp", notification.Timestamp.ToStringIso8601());
            cmd.Parameters.AddWithValue("@user_id", notification.UserId);
            cmd.Parameters.AddWithValue("@sub_tenant_id", notification.SubTenantId);
            cmd.Parameters.AddWithValue("@data", SerialiseRecord(notification));

            await cmd.ExecuteNonQueryAsync(stoppingToken);
        }

        /// <inheritdoc cref="DataSecurityIncidentNotificationTable"/>
        public async Task<DataSecurityIncidentNotification?> Find(string uuid, CancellationToken cancellationToken)
        {
            await Trim(cancellationToken);

            using var query = new SQLiteCommand($"select {DataColumn} from {Name} where {UuidColumn} = @uuid;" , Connection);
            query.Parameters.AddWithValue("@uuid", uuid);
            using var result = await query.ExecuteReaderAsync(cancellationToken);

            // uuid is the primary key, so at most one row can match, and a missing row yields null
            // rather than an exception.
            if (!await result.ReadAsync(cancellationToken)) return null;

            return await DeserialiseRecord(result.GetString(0), cancellationToken);
        }

        /// <inheritdoc cref="DataSecurityIncidentNotificationTable"/>
        public async Task<DataSecurityIncidentNotification?> UpdateDisposition(string uuid, Disposition disposition, CancellationToken cancellationToken)
        {
            // Find also trims, so an alert already past retention has been removed and comes back
            // as null here.
            var notification = await Find(uuid, cancellationToken);

            if (notification == null)
            {
                return null; // implicitly fail
            }

            // Disposition exists only inside the encrypted JSON, so the plain columns of the row
            // stay as Add wrote them.
            notification.Disposition = disposition;

            using var update = new SQLiteCommand($"update {Name} set {DataColumn} = @data where {UuidColumn} = @uuid;", Connection);
            update.Parameters.AddWithValue("@uuid", uuid);
            update.Parameters.AddWithValue("@data", SerialiseRecord(notification));

            // If no row is affected, for example because the row was removed after Find, the
            // method also returns null, so callers cannot tell that case from an unknown uuid.
            return await update.ExecuteNonQueryAsync(cancellationToken) >= 1 ? notification : null;
        }

        /// <inheritdoc cref="DataSecurityIncidentNotificationTable"/>
        public async Task<DataSecurityIncidentNotification[]> ReadAllForUser(string subTenantId, string userId, CancellationToken stoppingToken)
        {
            await Trim(stoppingToken);

            using var query = new SQLiteCommand($"select {DataColumn} from {Name} where {SubTenantIdColumn} = @sub_tenant_id and {UserIdColumn} = @user_id and {TimestampColumn} >= @start and {TimestampColumn} < @end order by {TimestampColumn};", Connection);

            query.Parameters.AddWithValue("@sub_tenant_id", subTenantId);
            query.Parameters.AddWithValue("@user_id", userId);
            // The bounds are the extremes of DateTime, so the range clause admits every stored
            // row, and the order by still returns the results oldest first.
            query.Parameters.AddWithValue("@start", DateTime.MinValue.ToStringIso8601());
            query.Parameters.AddWithValue("@end", DateTime.MaxValue.ToStringIso8601());

            // ToArrayAsync from System.Linq.Async collects the async sequence from the base Read,
            // and when nothing matches it returns an empty array.
            return await Read(query, stoppingToken).ToArrayAsync();
        }

        protected override string SerialiseRecord(DataSecurityIncidentNotification notification)
        {
            string text = Core.JsonTools.Serialise(notification, Core.JsonTools.SimpleOptions);

            // The whole notification is encrypted as one string, including UserId and SubTenantId,
            // which are also kept in plain columns.
            return Crypter.Encrypt(serialNumber, text);
        }

        protected override async Task<DataSecurityIncidentNotification> DeserialiseRecord(string data, CancellationToken cancellationToken)
        {
            string decrypted = Crypter.Decrypt(serialNumber, data);
            // The decrypted text is encoded back to UTF-8 bytes and wrapped in a read-only stream
            // because Deserialise reads from a stream.
            using var dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(decrypted), writable: false);

            // A JSON null literal deserialises to null, and the null is turned into an exception,
            // so callers never receive a null record.
            return await JsonTools.Deserialise<DataSecurityIncidentNotification>(dataStream, JsonTools.SimpleOptions, cancellationToken)
                ?? throw new Exception($"Failed to deserialise data security incident notification from table {Name}.");
        }
        #endregion
    }
}
