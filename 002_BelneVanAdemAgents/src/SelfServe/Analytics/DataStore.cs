using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.SelfServe.Analytics;

public sealed class DataStore : DisposableObject
{
    private readonly SqliteConnection connection;
    private readonly bool ownConnection;

    public AnalyticMeasurementSnapshotTable Measurements { get; }
    public LastNotificationTimeTable LastNotificationTimes { get; }
    public AnalyticNotificationTable Notifications { get; }

    /// <summary>
    /// Creates the <see cref="DataStore"/> instance and its <see cref="TimeSeriesTable{T}"/>
    /// tables, using <see cref="DateTime.UtcNow"/> as the current timestamp.
    /// </summary>
    /// <param name="options">
    /// Related configuration.
    /// </param>
    public DataStore(Options options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ConnectionString, nameof(options.ConnectionString));

        ownConnection = true;

        connection = new SqliteConnection(options.ConnectionString);

        Measurements = new AnalyticMeasurementSnapshotTable(connection, options.AnalyticsRetentionPeriod,
            () => DateTime.UtcNow);
        LastNotificationTimes = new LastNotificationTimeTable(connection);
        Notifications = new AnalyticNotificationTable(connection, options.AnalyticsRetentionPeriod,
            () => DateTime.UtcNow);
    }

    /// <summary>
    /// Creates the <see cref="DataStore"/> instance and its <see cref="TimeSeriesTable{T}"/>
    /// tables, using the supplied <see cref="SqliteConnection"/>.
    /// </summary>
    /// <param name="connection">
    /// Corresponds to a DB connection.
    /// <para>
    /// When this is supplied, the caller is responsible for opening the connection and disposing
    /// it as expected.
    /// </para>
    /// </param>
    /// <param name="retentionPeriod">
    /// This sets the duration of historical data to be preserved in the storage.
    /// <para>
    /// Data older than this will be discarded!
    /// </para>
    /// </param>
    /// <param name="fetchNow">
    /// A function for getting the time to be considered as current time, in UTC.
    /// <para>
    /// It is recommended to feed the result of <see cref="DateTime.UtcNow"/> to this
    /// parameter.
    /// </para>
    /// </param>
    public DataStore(SqliteConnection connection, TimeSpan retentionPeriod, Func<DateTime> fetchNow)
    {
        ownConnection = false;

        this.connection = connection;

        Measurements = new AnalyticMeasurementSnapshotTable(connection, retentionPeriod, fetchNow);
        LastNotificationTimes = new LastNotificationTimeTable(connection);
        Notifications = new AnalyticNotificationTable(connection, retentionPeriod, fetchNow);
    }

    public async Task Open(CancellationToken stoppingToken)
    {
        if (ownConnection)
            await connection.OpenAsync(stoppingToken);
    }

    protected override void DoDisposeManagedResource()
    {
        if (ownConnection)
        {
            connection.Close();
            connection.Dispose();
        }
    }

    public sealed record Options
    {
        public string ConnectionString { get; }
        public TimeSpan AnalyticsRetentionPeriod { get; }

        public Options(string connectionString, TimeSpan analyticsRetentionPeriod)
        {
            ConnectionString = connectionString;
            AnalyticsRetentionPeriod = analyticsRetentionPeriod;
        }
    }
}
