/*
 * The three analytics tables of DataStore on an in-memory SQLite connection with a movable clock:
 * measurements, notifications and last-notification times.
 */
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using Microsoft.Data.Sqlite;

namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// Every table runs on one in-memory connection, with the store's clock read from the now field, so
/// tests can age rows by moving it.
/// </summary>
public sealed class AnalyticsTableTests : IDisposable
{
    private static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// An in-memory database lasts only while this connection is open, so it is opened in the
    /// constructor and disposed after the store.
    /// </summary>
    private readonly SqliteConnection connection = new("Data Source=:memory:");
    private readonly DataStore store;
    private DateTime now = T0;

    public AnalyticsTableTests()
    {
        connection.Open();
        // Rows expire one hour after their timestamp, measured against the movable clock.
        store = new DataStore(connection, TimeSpan.FromHours(1), () => now);
    }

    public void Dispose()
    {
        store.Dispose();
        connection.Dispose();
    }

    /// <summary>
    /// Equal minutes give equal records, so the assertions compare whole snapshots by value.
    /// </summary>
    private static AnalyticMeasurementSnapshot Snapshot(int minutes) =>
        AnalyticMeasurementSnapshot.Create(T0.AddMinutes(minutes)) with
        {
            WifiQualityMeasurement = new WifiQualityMeasurement("home", QualityLevelType.Good, 75, 50, TimeSpan.FromMinutes(15)),
            CpuUsageMeasurement = new UsageMeasurement(UsageLevelType.High, 97, 95),
            WifiConnectionState = ConnectionStateType.Connected,
        };

    private static AnalyticNotification Notification(string uuid, int minutes) =>
        new(uuid, T0.AddMinutes(minutes), AnalyticNotificationType.CpuUsage, "CpuUsageAnalyser", "high cpu",
            AnalyticNotificationCategoryType.Device, Snapshot(minutes), null, AnalyticNotificationDisposition.Enabled);

    [Fact]
    public async Task Measurements_are_added_read_by_range_and_trimmed_by_retention()
    {
        var table = store.Measurements;
        await table.EnsureTableExists(default);
        // At 90 minutes old this row is already past the one-hour retention, so ReadAll leaves it
        // out.
        await table.Add(Snapshot(-90), default);
        foreach (var minutes in new[] { -50, -30, -10 })
            await table.Add(Snapshot(minutes), default);

        Assert.Equal([Snapshot(-50), Snapshot(-30), Snapshot(-10)], await table.ReadAll(default));
        // The range from -30 to -10 returns only -30, so the start is included and the end is not.
        Assert.Equal([Snapshot(-30)], await table.Read(DateTimeRange.Create(T0.AddMinutes(-30), T0.AddMinutes(-10)), default).ToArrayAsync());
        // ReadLast gives the newest row at or before the time: -30 for -20, and nothing for -55
        // once -90 is gone.
        Assert.Equal(Snapshot(-30), await table.ReadLast(T0.AddMinutes(-20), default));
        Assert.Null(await table.ReadLast(T0.AddMinutes(-55), default));

        var trimmed = new List<AnalyticMeasurementSnapshot>();
        table.TrackTrimmedRecords = true;
        table.RecordsTrimmed += (_, records) => trimmed.AddRange(records);
        // At +31 minutes the cutoff becomes -29, so -50 and -30 expire; the event reports only
        // these two, since tracking was off when -90 went.
        now = T0.AddMinutes(31);
        Assert.Equal([Snapshot(-10)], await table.ReadAll(default));
        Assert.Equal([Snapshot(-50), Snapshot(-30)], trimmed);

        // An Unspecified-kind timestamp is rejected; DateTime.MinValue also has Unspecified kind,
        // so that range fails too.
        await Assert.ThrowsAsync<DateTimeArgumentException>(() => table.Add(Snapshot(0) with { Timestamp = DateTime.SpecifyKind(T0, DateTimeKind.Unspecified) }, default));
        await Assert.ThrowsAsync<DateTimeArgumentException>(() => table.Read(DateTimeRange.Create(DateTime.MinValue, T0), default).ToArrayAsync().AsTask());
    }

    [Fact]
    public async Task Notifications_are_found_and_their_disposition_updated()
    {
        var table = store.Notifications;
        await table.EnsureTableExists(default);
        await table.Add(Notification("n1", -50), default);
        await table.Add(Notification("n2", -40), default);

        Assert.Equal(Notification("n1", -50), await table.Find("n1", default));
        Assert.Null(await table.Find("missing", default));

        // UpdateDisposition returns the stored record with the new disposition.
        var updated = await table.UpdateDisposition("n1", AnalyticNotificationDisposition.UserClicked, default);
        Assert.Equal(Notification("n1", -50) with { Disposition = AnalyticNotificationDisposition.UserClicked }, updated);

        // The update stamps the row with the current time, so it outlives the untouched one.
        now = T0.AddMinutes(30);
        Assert.Equal(updated, await table.Find("n1", default));
        // n2 is now 70 minutes old and past retention, while n1 was restamped at T0 and is 30
        // minutes old.
        Assert.Null(await table.Find("n2", default));

        // Updating an unknown uuid throws, and so does adding a uuid that already exists, even
        // with a different time.
        await Assert.ThrowsAnyAsync<Exception>(() => table.UpdateDisposition("missing", AnalyticNotificationDisposition.Disabled, default));
        await Assert.ThrowsAnyAsync<Exception>(() => table.Add(Notification("n1", 0), default));
    }

    [Fact]
    public async Task LastNotificationTimes_are_updated_found_and_read()
    {
        var table = store.LastNotificationTimes;
        await table.EnsureTableExists(default);
        Assert.Empty(await table.Read(default).ToArrayAsync());
        Assert.Null(await table.Find(AnalyticNotificationType.WifiQuality, default));

        // Update returns true both when it inserts a type and when it overwrites one, as in the
        // third call.
        Assert.True(await table.Update(AnalyticNotificationType.WifiQuality, T0.AddMinutes(-5), default));
        Assert.True(await table.Update(AnalyticNotificationType.CpuUsage, T0.AddMinutes(-9), default));
        Assert.True(await table.Update(AnalyticNotificationType.WifiQuality, T0, default));

        var found = await table.Find(AnalyticNotificationType.WifiQuality, default);
        // The stored time is read back with UTC kind.
        Assert.Equal((T0, DateTimeKind.Utc), (found!.Value, found.Value.Kind));
        // Read order is not relied on; the pairs are sorted before comparing.
        Assert.Equal(
            [(AnalyticNotificationType.CpuUsage, T0.AddMinutes(-9)), (AnalyticNotificationType.WifiQuality, T0)],
            (await table.Read(default).ToArrayAsync()).Select(t => (t.NotificationType, t.LastUpdateTime)).Order());
        // A Local-kind time is rejected.
        await Assert.ThrowsAsync<DateTimeArgumentException>(() => table.Update(AnalyticNotificationType.CpuUsage, DateTime.SpecifyKind(T0, DateTimeKind.Local), default));
    }
}
