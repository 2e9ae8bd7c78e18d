/*
 * Drives an AnalyticClient subclass against an in-process AnalyticsServer that reads a temporary
 * SQLite store and an incident folder. AnalyticPipe owns that folder and seeds measurements,
 * notifications and incident JSON files. It starts and stops the server and the client's Run loop
 * on separate cancellation sources. RecordingClient turns every overridden callback and every
 * connection change into an item on a blocking queue for its kind. Tests seed first, start the
 * server and client, and wait for "connected" through Next before sending requests. Next waits up
 * to ten seconds and throws TimeoutException if nothing arrives.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Adem.Agents.Stubs;

namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// The pipe name is fixed, so the tests that use it run one at a time.
/// </summary>
[CollectionDefinition("AnalyticPipe", DisableParallelization = true)]
public sealed class AnalyticPipeCollection
{
}

[Collection("AnalyticPipe")]
public sealed class AnalyticClientTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task LoadsARangeAndIncidentsAndSetsADisposition()
    {
        await using var pipe = new AnalyticPipe();
        var now = pipe.Now;
        // Of each pair, only the row ten minutes old lies in the hour before now, so the range
        // queries below return just that one.
        await pipe.AddMeasurement(now.AddMinutes(-10));
        await pipe.AddMeasurement(now.AddHours(-2));
        await pipe.AddNotification("n-1", now.AddMinutes(-10));
        await pipe.AddNotification("n-0", now.AddHours(-2));
        pipe.AddIncident("inc-1");
        pipe.StartServer();
        pipe.StartClient();
        var client = pipe.Client;
        // Requests are made only after the connection is reported.
        client.Next("connected");

        var measurements = await client.LoadMeasurements(now.AddHours(-1), now, None);
        Assert.Equal([now.AddMinutes(-10)], measurements.Select(measurement => measurement.Timestamp));
        var notifications = await client.LoadNotifications(now.AddHours(-1), now, None);
        Assert.Equal(["n-1"], notifications.Select(notification => notification.Uuid));

        var incident = Assert.Single(await client.LoadDataSecurityIncidentNotifications(None));
        Assert.Equal("inc-1", incident.IncidentId);
        // Setting Pending comes back through the "forward" callback with that disposition;
        // Satisfied comes back through "remove" with the same Uuid.
        await client.SetDataSecurityIncidentDisposition(incident.Uuid, Disposition.Pending, None);
        Assert.Equal(Disposition.Pending, client.Next<DataSecurityIncidentNotification>("forward").Disposition);
        await client.SetDataSecurityIncidentDisposition(incident.Uuid, Disposition.Satisfied, None);
        Assert.Equal(incident.Uuid, client.Next<DataSecurityIncidentNotification>("remove").Uuid);
    }

    [Fact]
    public async Task ReceivesTheServersCallbacks()
    {
        await using var pipe = new AnalyticPipe();
        var earlier = pipe.Now.AddMinutes(-1);
        await pipe.AddMeasurement(earlier);
        Directory.CreateDirectory(pipe.IncidentFolder);
        // The file is cut off mid-object, so the server cannot raise an incident from it yet.
        File.WriteAllText(Path.Combine(pipe.IncidentFolder, "inc-2.json"), "{\"subTenantId\": \"sub-1\", \"incident\": {");
        pipe.StartServer();
        pipe.StartClient();
        var client = pipe.Client;
        client.Next("connected");

        // The reply arrives through the "measurement" callback, not as a return value, and holds
        // the stored row stamped earlier.
        await client.RequestLatestMeasurement(None);
        Assert.Equal(earlier, client.Next<AnalyticMeasurementSnapshot>("measurement").Timestamp);

        // Stamped ahead, so the server counts it as arrived after the client connected.
        var later = pipe.Now.AddSeconds(5);
        await pipe.AddMeasurement(later);
        await pipe.AddNotification("n-2", later);
        pipe.AddIncident("inc-2"); // completes the file the server found half-written
        // The new measurement, notification and incident each arrive as callbacks without any
        // request.
        Assert.Equal(later, client.Next<AnalyticMeasurementSnapshot>("measurement").Timestamp);
        Assert.Equal("n-2", client.Next<AnalyticNotification>("notification").Uuid);
        Assert.Equal("inc-2", client.Next<DataSecurityIncidentNotification>("raise").IncidentId);
    }

    [Fact]
    public async Task StopStartAndRestartBreakAndRenewTheConnection()
    {
        await using var pipe = new AnalyticPipe();
        pipe.StartServer();
        pipe.StartClient();
        var client = pipe.Client;
        client.Next("connected");

        // After Stop, requests fail with InvalidOperationException until Start is called again.
        client.Stop();
        client.Next("disconnected");
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoadNotifications(pipe.Now, pipe.Now, None));

        client.Start();
        client.Next("connected");
        // Restart reports disconnected and then connected, in that order.
        client.Restart();
        client.Next("disconnected");
        client.Next("connected");
    }

    [Fact]
    public async Task AStopWhileConnectingHoldsOnceTheServerAppears()
    {
        await using var pipe = new AnalyticPipe();
        pipe.StartClient();
        await Task.Delay(500); // no server yet: the client waits to connect
        // The Stop is issued while the client is still waiting for a server.
        pipe.Client.Stop();
        pipe.StartServer();
        // Gives the new server time to accept a connection, so the failing request below shows the
        // client stayed stopped.
        await Task.Delay(1500);

        await Assert.ThrowsAsync<InvalidOperationException>(() => pipe.Client.LoadNotifications(pipe.Now, pipe.Now, None));
    }

    [Fact]
    public async Task RetriesAServerThatWentAway()
    {
        await using var pipe = new AnalyticPipe();
        pipe.StartServer();
        pipe.StartClient();
        var client = pipe.Client;
        client.Next("connected");

        // Cancelling the server makes the client report disconnected; once a new server starts on
        // the same store, the client reconnects without being told to.
        await pipe.StopServer();
        client.Next("disconnected");

        pipe.StartServer();
        client.Next("connected");
        // From and to are both Now, so the range is empty and so is the result.
        Assert.Empty(await client.LoadMeasurements(pipe.Now, pipe.Now, None));
    }

    /// <summary>
    /// The library's callers hand in a subclass; this one queues each callback and connection
    /// change by kind.
    /// </summary>
    public sealed class RecordingClient : AnalyticClient
    {
        /// <summary>
        /// One queue per kind, created on first use by either side, so an event that arrives before
        /// the test calls Next is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, BlockingCollection<object>> events = new();

        /// <summary>
        /// Connection changes are queued as their event args under "connected" or "disconnected".
        /// </summary>
        public RecordingClient() : base(NullLogger.Instance, "TestClient") =>
            ConnectionStateChanged += (_, e) => Add(e.IsConnected ? "connected" : "disconnected", e);

        public void Next(string kind) => Next<object>(kind);

        /// <summary>
        /// Takes the oldest item of that kind; the cast throws if the item is not a T.
        /// </summary>
        public T Next<T>(string kind) =>
            Queue(kind).TryTake(out var item, TimeSpan.FromSeconds(10)) ? (T)item : throw new TimeoutException($"No '{kind}' event.");

        private BlockingCollection<object> Queue(string kind) => events.GetOrAdd(kind, _ => new());

        private void Add(string kind, object item) => Queue(kind).Add(item);

        protected override void OnNotificationReceived(AnalyticNotification notification) => Add("notification", notification);

        protected override void OnMeasurementSnapshotReceived(AnalyticMeasurementSnapshot snapshot) => Add("measurement", snapshot);

        protected override void OnForwardDataSecurityNotification(DataSecurityIncidentNotification notification) => Add("forward", notification);

        protected override void OnRaiseDataSecurityNotification(DataSecurityIncidentNotification notification) => Add("raise", notification);

        protected override void OnRemoveDataSecurityNotification(DataSecurityIncidentNotification notification) => Add("remove", notification);
    }

    /// <summary>
    /// The stand-in analytics server on a temporary store and incident folder, and a client.
    /// </summary>
    private sealed class AnalyticPipe : IAsyncDisposable
    {
        /// <summary>
        /// Holds the store and the incident folder; DisposeAsync deletes it recursively.
        /// </summary>
        private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("analytic-pipe-");
        /// <summary>
        /// The client source is made once; the server source is replaced on every StartServer, so
        /// the server can be stopped and started again.
        /// </summary>
        private readonly CancellationTokenSource clientCts = new();
        private CancellationTokenSource serverCts;
        /// <summary>
        /// Both tasks start out completed, so DisposeAsync can wait on them even if the server or
        /// client never started.
        /// </summary>
        private Task server = Task.CompletedTask;
        private Task clientRun = Task.CompletedTask;

        public RecordingClient Client { get; } = new();

        /// <summary>
        /// Whole milliseconds, as DateTime values come through the pipe.
        /// </summary>
        public DateTime Now { get; } = JsonTools.PortalDateTimeConverter.ReduceResolution(DateTime.UtcNow);

        private string StorePath => Path.Combine(folder.FullName, "store.sqlite");

        public string IncidentFolder => Path.Combine(folder.FullName, "incidents");

        public void StartServer()
        {
            serverCts = new CancellationTokenSource();
            // Every start builds a new server on the same store path and incident folder, so
            // seeded data survives a restart.
            server = new AnalyticsServer(NullLogger.Instance, StorePath, IncidentFolder).Run(serverCts.Token);
        }

        public async Task StopServer()
        {
            serverCts.Cancel();
            // WhenAny on the one task waits for it to end without rethrowing its cancellation or
            // failure.
            await Task.WhenAny(server);
        }

        /// <summary>
        /// Run goes onto the thread pool, so the client's loop never runs on the test's own thread.
        /// </summary>
        public void StartClient() => clientRun = Task.Run(() => Client.Run(clientCts.Token));

        public async Task AddMeasurement(DateTime timestamp)
        {
            // Each seed opens and disposes its own store and creates the table on demand, so
            // seeding works before or after the server starts.
            using var store = await OpenStore();
            await store.Measurements.EnsureTableExists(None);
            await store.Measurements.Add(AnalyticMeasurementSnapshot.Create(timestamp), None);
        }

        public async Task AddNotification(string uuid, DateTime timestamp)
        {
            using var store = await OpenStore();
            await store.Notifications.EnsureTableExists(None);
            await store.Notifications.Add(new AnalyticNotification(uuid, timestamp, AnalyticNotificationType.CpuUsage, "test",
                "CPU usage is high", AnalyticNotificationCategoryType.Device, null, null, default), None);
        }

        public void AddIncident(string id)
        {
            Directory.CreateDirectory(IncidentFolder);
            // The triple-dollar raw string keeps the JSON braces literal and substitutes only the
            // id, which goes into both the file name and the incident id.
            File.WriteAllText(Path.Combine(IncidentFolder, id + ".json"), $$$"""
                {"subTenantId": "sub-1", "incident": {"tsgId": "tsg-1", "id": "{{{id}}}", "product": "PRODUCT_INLINE_DLP",
                 "userId": "user@example.com", "timestamp": "2026-01-05T10:00:00Z", "action": "ACTION_BLOCK",
                 "inlineDlp": {"direction": "DIRECTION_UPLOAD", "filename": "report.xlsx", "applicationName": "Mail"}},
                 "template": {"fileNotification": "[File Name] [Action] when [Direction] [App Name]", "supportUrl": "http://localhost/support"}}
                """);
        }

        private async Task<DataStore> OpenStore()
        {
            // A one-day span keeps the seeded rows, which are at most two hours old.
            var store = new DataStore(new DataStore.Options($"Data Source={StorePath}", TimeSpan.FromDays(1)));
            await store.Open(None);
            return store;
        }

        public async ValueTask DisposeAsync()
        {
            clientCts.Cancel();
            serverCts?.Cancel();
            // Waits for the client and the server to end, but for at most ten seconds, then
            // removes the folder.
            await Task.WhenAny(Task.WhenAll(clientRun, server), Task.Delay(TimeSpan.FromSeconds(10)));
            folder.Delete(true);
        }
    }
}
