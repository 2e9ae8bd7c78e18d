/*
 * Stand-in for the analytics process, the server end of the "Analytic-Process" named pipe that
 * AnalyticClient connects to. It serves IAnalyticProvider from a DataStore SQLite file and from
 * data-security incident notifications kept as protobuf JSON files (*.json) in a folder, one
 * client at a time, with the library's own pipe messages (NamedPipeTools.Outbound). While a client
 * is connected it polls both: measurements and notifications stamped later than the last one
 * forwarded (at first, later than the connection) go to ForwardMeasurement and RaiseNotification,
 * and new incident files to RaiseDataSecurityNotification; a file that does not parse is tried
 * again on each poll. Setting an incident's disposition forwards the changed incident,
 * or removes it when Satisfied; dispositions live only in this process.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using static BelneVan.Adem.Agents.IO.NamedPipeTools;

namespace BelneVan.Adem.Agents.Stubs;

public sealed class AnalyticsServer(ILogger logger, string dataStorePath, string incidentFolder) : IAnalyticProvider
{
    private const string PipeName = "Analytic-Process";
    private const string Name = nameof(AnalyticsServer);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(30);
    private static readonly DateTime End = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

    /// <summary>
    /// Incidents by file, each read once so that it keeps the uuid FromProtobuf gave it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DataSecurityIncidentNotification> incidents = new();
    private readonly HashSet<string> rejectedFiles = [];
    private Outbound<IAnalyticProviderClient>? client;

    public async Task Run(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(incidentFolder);
        using (var store = await OpenStore(stoppingToken))
        {
            await store.Measurements.EnsureTableExists(stoppingToken);
            await store.Notifications.EnsureTableExists(stoppingToken);
        }
        ReadNewIncidents();

        var pipe = NewPipe();
        try
        {
            while (true)
            {
                logger.LogInformation("{name} waits for a client on pipe '{pipeName}'.", Name, PipeName);
                await pipe.WaitForConnectionAsync(stoppingToken);
                // The next instance is made before this one closes, so that a client reconnecting at
                // once is not refused.
                await using var connected = pipe;
                pipe = NewPipe();
                await Serve(connected, stoppingToken);
            }
        }
        finally
        {
            await pipe.DisposeAsync();
        }
    }

    private static NamedPipeServerStream NewPipe() =>
        new(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task Serve(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        using var outbound = new Outbound<IAnalyticProviderClient>(logger, Name, pipe, typeof(IAnalyticProvider), this);
        using var ctsConnection = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        client = outbound;
        logger.LogInformation("{name} has a client.", Name);
        var polling = Poll(outbound, ctsConnection.Token);
        try
        {
            await outbound.Run(ctsConnection.Token);
        }
        catch (IOException e)
        {
            logger.LogInformation("{name} lost its client: {message}", Name, e.Message);
        }
        finally
        {
            client = null;
            ctsConnection.Cancel();
            await polling;
        }
    }

    public void RequestLatestMeasurement()
    {
        var latest = WithStore(store => store.Measurements.ReadLast(End, CancellationToken.None));
        logger.LogInformation("{name} serves RequestLatestMeasurement: {timestamp}.", Name, latest?.Timestamp);
        if (latest is not null)
            client?.Invoke(analytics => analytics.ForwardMeasurement(latest), CancellationToken.None).GetAwaiter().GetResult();
    }

    public AnalyticMeasurementSnapshot[] LoadMeasurements(DateTime from, DateTime to)
    {
        var measurements = WithStore(async store => await store.Measurements.Read(DateTimeRange.Create(from, to), CancellationToken.None).ToArrayAsync());
        logger.LogInformation("{name} serves LoadMeasurements({from}, {to}): {count}.", Name, from, to, measurements.Length);
        return measurements;
    }

    public AnalyticNotification[] LoadNotifications(DateTime from, DateTime to)
    {
        var notifications = WithStore(async store => await store.Notifications.Read(DateTimeRange.Create(from, to), CancellationToken.None).ToArrayAsync());
        logger.LogInformation("{name} serves LoadNotifications({from}, {to}): {count}.", Name, from, to, notifications.Length);
        return notifications;
    }

    public DataSecurityIncidentNotification[] LoadDataSecurityIncidentNotifications()
    {
        var loaded = incidents.Values.OrderBy(incident => incident.Timestamp).ToArray();
        logger.LogInformation("{name} serves LoadDataSecurityIncidentNotifications: {count}.", Name, loaded.Length);
        return loaded;
    }

    public void SetDataSecurityIncidentDisposition(string uuid, Disposition disposition)
    {
        var file = incidents.FirstOrDefault(pair => pair.Value.Uuid == uuid).Key
                   ?? throw new ArgumentException($"No data security incident with uuid '{uuid}'.", nameof(uuid));
        var incident = incidents[file] = incidents[file] with { Disposition = disposition };
        logger.LogInformation("{name} serves SetDataSecurityIncidentDisposition({uuid}, {disposition}).", Name, uuid, disposition);

        var call = disposition is Disposition.Satisfied
            ? client?.Invoke(analytics => analytics.RemoveDataSecurityNotification(incident), CancellationToken.None)
            : client?.Invoke(analytics => analytics.ForwardDataSecurityNotification(incident), CancellationToken.None);
        call?.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Pushes to the client what arrives while it is connected, until the connection ends.
    /// </summary>
    private async Task Poll(Outbound<IAnalyticProviderClient> outbound, CancellationToken stoppingToken)
    {
        var measurementsSeen = DateTime.UtcNow;
        var notificationsSeen = measurementsSeen;
        try
        {
            while (true)
            {
                await Task.Delay(PollInterval, stoppingToken);
                try
                {
                    AnalyticMeasurementSnapshot[] measurements;
                    AnalyticNotification[] notifications;
                    using (var store = await OpenStore(stoppingToken))
                    {
                        measurements = await store.Measurements.Read(DateTimeRange.Create(measurementsSeen, End), stoppingToken)
                            .Where(measurement => measurement.Timestamp > measurementsSeen).ToArrayAsync(stoppingToken);
                        notifications = await store.Notifications.Read(DateTimeRange.Create(notificationsSeen, End), stoppingToken)
                            .Where(notification => notification.Timestamp > notificationsSeen).ToArrayAsync(stoppingToken);
                    }

                    foreach (var measurement in measurements)
                    {
                        await outbound.Invoke(analytics => analytics.ForwardMeasurement(measurement), stoppingToken);
                        measurementsSeen = DateTimeEx.Max(measurementsSeen, measurement.Timestamp);
                    }
                    foreach (var notification in notifications)
                    {
                        await outbound.Invoke(analytics => analytics.RaiseNotification(notification), stoppingToken);
                        notificationsSeen = DateTimeEx.Max(notificationsSeen, notification.Timestamp);
                    }
                    foreach (var incident in ReadNewIncidents())
                        await outbound.Invoke(analytics => analytics.RaiseDataSecurityNotification(incident), stoppingToken);
                }
                catch (Exception e) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(e, "{name} caught error while polling - tries again in {pollInterval}.", Name, PollInterval);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private DataSecurityIncidentNotification[] ReadNewIncidents()
    {
        var added = new List<DataSecurityIncidentNotification>();
        foreach (var file in Directory.GetFiles(incidentFolder, "*.json").Order())
        {
            if (incidents.ContainsKey(file))
                continue;
            try
            {
                var incident = DataSecurityIncidentNotification.FromProtobufJson(File.ReadAllText(file));
                if (incidents.TryAdd(file, incident))
                    added.Add(incident);
                logger.LogInformation("{name} read incident '{incidentId}' from '{file}'.", Name, incident.IncidentId, file);
            }
            catch (Exception e)
            {
                // a file caught half-written is read again on the next poll; the error is logged once
                if (rejectedFiles.Add(file))
                    logger.LogError(e, "{name} caught error while reading incident file '{file}' - tries again on the next poll.", Name, file);
            }
        }
        return added.ToArray();
    }

    private async Task<DataStore> OpenStore(CancellationToken stoppingToken)
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = dataStorePath }.ToString();
        var store = new DataStore(new DataStore.Options(connectionString, RetentionPeriod));
        await store.Open(stoppingToken);
        return store;
    }

    /// <summary>
    /// The contract is synchronous; each call reads through a store of its own.
    /// </summary>
    private T WithStore<T>(Func<DataStore, Task<T>> read)
    {
        using var store = OpenStore(CancellationToken.None).GetAwaiter().GetResult();
        return read(store).GetAwaiter().GetResult();
    }
}
