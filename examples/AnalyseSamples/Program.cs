/*
 * Example: measures the analytic samples of a JSON-lines file with the six self-serve analysers,
 * keeps each snapshot in a SQLite data store and prints every snapshot and every incident raised.
 * The internet analyser reads the tunnel and logon state through RegistryStore.
 * Usage: AnalyseSamples <samples.jsonl> <sqlite path>
 */
using System.Text;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Analysers;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: AnalyseSamples <samples.jsonl> <sqlite path>");
    return 1;
}

// Ten years, so the fixed dates of the shipped samples are not trimmed as soon as they are stored.
Func<DataStore> dataStoreFactory = () => new DataStore(new DataStore.Options($"Data Source={args[1]}", TimeSpan.FromDays(3650)));
var loggerFactory = NullLoggerFactory.Instance;
var usage = UsageAnalyserConfiguration.Default with { NotificationsEnabled = true };
var connection = ConnectionAnalyserConfiguration.Default with { NotificationsEnabled = true };
Analyser[] analysers =
[
    CpuUsageAnalyser.Create(loggerFactory, usage),
    MemoryUsageAnalyser.Create(loggerFactory, usage),
    DiskUsageAnalyser.Create(loggerFactory, usage),
    WifiQualityAnalyser.Create(loggerFactory, WifiQualityAnalyserConfiguration.Default with { NotificationsEnabled = true }, dataStoreFactory),
    WifiConnectionAnalyser.Create(loggerFactory, connection, dataStoreFactory),
    InternetConnectionAnalyser.Create(loggerFactory, connection, dataStoreFactory, () => new RegistryStore(RegistryHive.LocalMachine)),
];
var incidentConfig = new IncidentBuilder.IncidentConfig("example-tsg", Environment.UserName, Environment.MachineName, "");

using var dataStore = dataStoreFactory();
await dataStore.Open(default);
await dataStore.Measurements.EnsureTableExists(default);
var notificationTimes = new NotificationTimeSet(dataStoreFactory);
await notificationTimes.Load(default);

foreach (var line in File.ReadLines(args[0]).Where(line => line.Trim().Length > 0))
{
    using var stream = new MemoryStream(Encoding.UTF8.GetBytes(line));
    var sample = await JsonTools.Deserialise<AnalyticSample>(stream, JsonTools.SimpleOptions);

    var snapshot = AnalyticMeasurementSnapshot.Create(sample.Timestamp);
    foreach (var analyser in analysers)
        snapshot = analyser.Measure(sample, snapshot);
    Console.WriteLine($"snapshot {snapshot.Serialise(JsonTools.SimpleOptions)}");

    foreach (var analyser in analysers)
    {
        if (!notificationTimes.CanRaiseNotification(analyser.NotificationInterval, analyser.NotificationType, snapshot.Timestamp,
                report => Console.WriteLine($"suppressed {analyser.Name}: {report.RelatedNotificationType} was raised at {report.LastNotificationTime:O}, next after {report.RaiseAfter:O}"),
                analyser.RelatedNotificationTypes))
            continue;

        var incident = analyser.RaiseIncident(snapshot, incidentConfig);
        if (incident is null)
            continue;

        Console.WriteLine($"incident {analyser.Name} {incident}");
        await dataStore.LastNotificationTimes.Update(analyser.NotificationType, snapshot.Timestamp, default);
        await notificationTimes.Load(default);
    }

    await dataStore.Measurements.Add(snapshot, default);
}

return 0;
