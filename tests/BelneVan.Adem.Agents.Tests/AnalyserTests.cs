/*
 * The self-serve analysers measuring samples and raising incidents against a file data store, and
 * NotificationTimeSet suppressing repeats after Load.
 */
using BelneVan.Adem.Agents.SelfServe.Analysers;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Euc;
using BelneVan.Euc.Adem;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// Each test instance gets its own database file, which Dispose deletes; every store is opened
/// fresh, so analysers built with NewStore read whatever StoreMeasurement committed before them.
/// </summary>
public sealed class AnalyserTests : IDisposable
{
    /// <summary>
    /// A fixed UTC instant lets stored, measured and incident timestamps compare exactly; the UTC
    /// kind matters because NotificationTimeSet rejects a Local time, as the last test shows.
    /// </summary>
    private static readonly DateTime Now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly IncidentBuilder.IncidentConfig Config = new("tsg", "user", "device", "sub");
    /// <summary>
    /// Notifications are on and the threshold is 80; the first test shows that 81 raises and
    /// exactly 80 does not.
    /// </summary>
    private static readonly UsageAnalyserConfiguration Usage = new(true, TimeSpan.FromMinutes(30), 80);
    /// <summary>
    /// Copies the default Wi-Fi configuration with only NotificationsEnabled switched on.
    /// </summary>
    private static readonly WifiQualityAnalyserConfiguration Wifi = WifiQualityAnalyserConfiguration.Default with { NotificationsEnabled = true };

    /// <summary>
    /// The GUID keeps each test instance's file apart from the others, even when tests run in
    /// parallel.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), $"analytics-{Guid.NewGuid():N}.db");

    public void Dispose() => File.Delete(path);

    /// <summary>
    /// Pooling is off, so disposing a store releases the file and Dispose can delete it; the
    /// 3650-day span is long enough that rows stamped around the fixed Now stay in the store.
    /// </summary>
    private DataStore NewStore() => new(new DataStore.Options($"Data Source={path};Pooling=False", TimeSpan.FromDays(3650)));

    /// <summary>
    /// Opens, ensures the table and adds one row in its own disposed store, so the row is committed
    /// before the analyser under test opens its own store.
    /// </summary>
    private async Task StoreMeasurement(AnalyticMeasurementSnapshot snapshot)
    {
        using var store = NewStore();
        await store.Open(default);
        await store.Measurements.EnsureTableExists(default);
        await store.Measurements.Add(snapshot, default);
    }

    /// <summary>
    /// Defaults are CPU and memory 0, SSID "home", quality 90, Wi-Fi Connected; the fourth value is
    /// always 0 and the last state is always Connected.
    /// </summary>
    private static AnalyticSample Sample(DateTime time, int cpu = 0, int memory = 0, string ssid = "home", int quality = 90,
        ConnectionStateType wifi = ConnectionStateType.Connected) =>
        new(time, cpu, memory, 0, ssid, quality, wifi, ConnectionStateType.Connected);

    /// <summary>
    /// Starts from an empty snapshot at the sample's time and lets one analyser fill in its own
    /// measurement.
    /// </summary>
    private static AnalyticMeasurementSnapshot Measure(Analyser analyser, AnalyticSample sample) =>
        analyser.Measure(sample, AnalyticMeasurementSnapshot.Create(sample.Timestamp));

    /// <summary>
    /// Null-forgiving because callers parse only JSON that they expect to be present.
    /// </summary>
    private static Incident Parse(string? json) => Incident.Parser.ParseJson(json!);

    [Fact]
    public void CpuAndMemoryAnalysers_raise_incidents_only_above_threshold_and_when_enabled()
    {
        var cpu = CpuUsageAnalyser.Create(NullLoggerFactory.Instance, Usage);
        var memory = MemoryUsageAnalyser.Create(NullLoggerFactory.Instance, Usage);

        // 81 is one above the threshold, so the incident carries metric 81 and threshold 80, plus
        // the tsg and device ids from Config.
        var cpuIncident = Parse(cpu.RaiseIncident(Measure(cpu, Sample(Now, cpu: 81)), Config));
        Assert.Equal(AdemEventType.DeviceHighCpuUsage, cpuIncident.AdemEventType);
        Assert.Equal((81, 80, "tsg", "device"), (cpuIncident.Adem.MetricValue, cpuIncident.Adem.ThresholdValue, cpuIncident.TsgId, cpuIncident.DeviceId));
        Assert.Equal(Now, cpuIncident.Timestamp.ToDateTime());

        // Memory is measured on top of a snapshot that already holds the CPU measurement, so the
        // memory incident's device health also reports the CPU value 10.
        var memoryIncident = Parse(memory.RaiseIncident(memory.Measure(Sample(Now, memory: 95), Measure(cpu, Sample(Now, cpu: 10))), Config));
        Assert.Equal(AdemEventType.DeviceHighMemoryUsage, memoryIncident.AdemEventType);
        Assert.Equal((95, 10), (memoryIncident.Adem.MetricValue, memoryIncident.Adem.DeviceHealth.CpuUsagePercent));

        // At exactly 80 neither analyser raises anything, so the comparison is strictly above the
        // threshold.
        Assert.Null(cpu.RaiseIncident(Measure(cpu, Sample(Now, cpu: 80)), Config));
        Assert.Null(memory.RaiseIncident(Measure(memory, Sample(Now, memory: 80)), Config));
        // Same configuration but with notifications off: even 99 raises nothing.
        var disabled = CpuUsageAnalyser.Create(NullLoggerFactory.Instance, Usage with { NotificationsEnabled = false });
        Assert.Null(disabled.RaiseIncident(Measure(disabled, Sample(Now, cpu: 99)), Config));
    }

    /// <summary>
    /// Columns are the previous SSID, how many minutes before Now it was sampled, its quality, the
    /// current quality and the expected event. Only a different SSID sampled 5 minutes back at
    /// quality 90 gives the SSID-change event; a previous quality of 40, the same SSID, 20 minutes
    /// back or no previous sample give plain degradation, and a current quality of 50 raises
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(null, 0, 0, 30, AdemEventType.DeviceWifiSignalDegradation)]
    [InlineData("office", 5, 90, 30, AdemEventType.DeviceWifiSignalDegradationSsidChange)]
    [InlineData("office", 5, 40, 30, AdemEventType.DeviceWifiSignalDegradation)]
    [InlineData("home", 5, 90, 30, AdemEventType.DeviceWifiSignalDegradation)]
    [InlineData("office", 20, 90, 30, AdemEventType.DeviceWifiSignalDegradation)]
    [InlineData("office", 5, 90, 50, null)]
    public async Task WifiQualityAnalyser_raises_degradation_with_or_without_ssid_change(
        string? previousSsid, int minutesAgo, int previousQuality, int quality, AdemEventType? expected)
    {
        var analyser = WifiQualityAnalyser.Create(NullLoggerFactory.Instance, Wifi, NewStore);
        var connection = WifiConnectionAnalyser.Create(NullLoggerFactory.Instance, ConnectionAnalyserConfiguration.Default, NewStore);
        var earlier = Now.AddMinutes(-minutesAgo);
        // An older row, 30 minutes before earlier, is stored in every case, so each row has some
        // history; only rows with a previous SSID add a sample at earlier itself.
        await StoreMeasurement(Measure(analyser, Sample(earlier, ssid: "unused", quality: 90)) with { Timestamp = earlier.AddMinutes(-30) });
        if (previousSsid is not null)
            await StoreMeasurement(Measure(analyser, Sample(earlier, ssid: previousSsid, quality: previousQuality)));

        // The snapshot passes through both analysers, so it carries the quality measurement and
        // the Wi-Fi connection state together.
        var snapshot = connection.Measure(Sample(Now, ssid: "home", quality: quality), Measure(analyser, Sample(Now, ssid: "home", quality: quality)));
        var json = analyser.RaiseIncident(snapshot, Config);

        Assert.Equal(expected, json is null ? null : Parse(json).AdemEventType);
        if (expected is AdemEventType.DeviceWifiSignalDegradationSsidChange)
        {
            // The incident names the current SSID and the previous one under separate parameters.
            Assert.Equal(("home", "office"), (Parse(json).Parameters["ssid"], Parse(json).Parameters["previous_ssid"]));
            // The same snapshot with the Wi-Fi disconnected raises nothing.
            Assert.Null(analyser.RaiseIncident(snapshot with { WifiConnectionState = ConnectionStateType.Disconnected }, Config));
        }
    }

    /// <summary>
    /// Only a stored Connected state followed by the internet being down raises; a previous
    /// Disconnected state, no stored previous state, or a working internet connection do not.
    /// </summary>
    [Theory]
    [InlineData(ConnectionStateType.Connected, ConnectionStateType.Disconnected, true)]
    [InlineData(ConnectionStateType.Disconnected, ConnectionStateType.Disconnected, false)]
    [InlineData(null, ConnectionStateType.Disconnected, false)]
    [InlineData(ConnectionStateType.Connected, ConnectionStateType.Connected, false)]
    public async Task WifiConnectionAnalyser_raises_disconnection_against_the_stored_previous_snapshot(
        ConnectionStateType? previous, ConnectionStateType internet, bool raised)
    {
        var analyser = WifiConnectionAnalyser.Create(NullLoggerFactory.Instance, new ConnectionAnalyserConfiguration(true, TimeSpan.FromMinutes(30)), NewStore);
        if (previous is { } state)
        {
            // A Disconnected row two hours back sits behind the previous state, so the row one
            // minute earlier is the one that counts.
            await StoreMeasurement(Measure(analyser, Sample(Now.AddHours(-2), wifi: ConnectionStateType.Disconnected)));
            await StoreMeasurement(Measure(analyser, Sample(Now.AddMinutes(-1), wifi: state)));
        }
        // A Connected row one minute after Now is stored in every case; the null row shows it is
        // not taken as the previous snapshot.
        await StoreMeasurement(Measure(analyser, Sample(Now.AddMinutes(1), wifi: ConnectionStateType.Connected)));

        var snapshot = Measure(analyser, Sample(Now, wifi: ConnectionStateType.Disconnected)) with { InternetConnectionState = internet };
        var json = analyser.RaiseIncident(snapshot, Config);

        Assert.Equal(raised, json is not null);
        if (raised)
            Assert.Equal(AdemEventType.DeviceWifiDisconnected, Parse(json).AdemEventType);
    }

    [Fact]
    public void Analyser_failures_are_wrapped_naming_the_analyser()
    {
        // The store factory throws on every call, so any store access inside the analyser fails.
        var analyser = WifiConnectionAnalyser.Create(NullLoggerFactory.Instance, new ConnectionAnalyserConfiguration(true, TimeSpan.FromMinutes(30)),
            () => throw new IOException("no store"));

        var incidentError = Assert.Throws<Exception>(() => analyser.RaiseIncident(AnalyticMeasurementSnapshot.Create(Now), Config));
        // A null sample makes Measure fail with a NullReferenceException, which comes back
        // wrapped.
        var measureError = Assert.Throws<Exception>(() => analyser.Measure(null!, AnalyticMeasurementSnapshot.Create(Now)));

        // Both wrappers name the analyser in their message and keep the original error as
        // InnerException.
        Assert.Equal((true, true), (incidentError.Message.Contains(nameof(WifiConnectionAnalyser)), measureError.Message.Contains(nameof(WifiConnectionAnalyser))));
        Assert.Equal((typeof(IOException), typeof(NullReferenceException)), (incidentError.InnerException!.GetType(), measureError.InnerException!.GetType()));
    }

    [Fact]
    public async Task NotificationTimeSet_suppresses_related_types_raised_within_the_interval_after_Load()
    {
        using (var store = NewStore())
        {
            await store.Open(default);
            await store.LastNotificationTimes.EnsureTableExists(default);
            // CpuAndMemoryUsage is recorded 10 minutes before Now.
            await store.LastNotificationTimes.Update(AnalyticNotificationType.CpuAndMemoryUsage, Now.AddMinutes(-10), default);
        }
        var set = new NotificationTimeSet(NewStore);
        // Load reads the stored times into the set; the checks below rely on the time stored
        // above.
        await set.Load(default);

        var reports = new List<NotificationTimeSet.SuppressionReport>();
        var interval = TimeSpan.FromMinutes(30);
        // CpuUsage is checked against itself and CpuAndMemoryUsage; the related type was raised 10
        // minutes ago, inside 30, so this is refused with one report: raise after Now - 10 + 30 =
        // Now + 20.
        Assert.False(set.CanRaiseNotification(interval, AnalyticNotificationType.CpuUsage, Now, reports.Add,
            AnalyticNotificationType.CpuUsage, AnalyticNotificationType.CpuAndMemoryUsage));
        Assert.Equal((AnalyticNotificationType.CpuAndMemoryUsage, Now.AddMinutes(20)), (reports.Single().RelatedNotificationType, reports.Single().RaiseAfter));
        // At exactly Now + 20 it may raise, so the end of the interval is inclusive.
        Assert.True(set.CanRaiseNotification(interval, AnalyticNotificationType.CpuUsage, Now.AddMinutes(20), reports.Add,
            AnalyticNotificationType.CpuUsage, AnalyticNotificationType.CpuAndMemoryUsage));
        // MemoryUsage is checked only against itself, and it has no recorded time.
        Assert.True(set.CanRaiseNotification(interval, AnalyticNotificationType.MemoryUsage, Now, reports.Add, AnalyticNotificationType.MemoryUsage));

        set.UpdateLastNotificationTime(new AnalyticNotification("u", Now.AddMinutes(-40), AnalyticNotificationType.CpuAndMemoryUsage, "s", "m",
            AnalyticNotificationCategoryType.Device, null, null, AnalyticNotificationDisposition.Enabled));
        // After the update with a notification stamped 40 minutes back, CpuAndMemoryUsage still
        // blocks a check at Now.
        Assert.False(set.CanRaiseNotification(interval, AnalyticNotificationType.MemoryUsage, Now, reports.Add, AnalyticNotificationType.CpuAndMemoryUsage));
        // A Local-kind time is rejected.
        Assert.Throws<Core.DateTimeArgumentException>(() => set.CanRaiseNotification(interval, AnalyticNotificationType.CpuUsage,
            DateTime.SpecifyKind(Now, DateTimeKind.Local), reports.Add, AnalyticNotificationType.CpuUsage));
    }
}
