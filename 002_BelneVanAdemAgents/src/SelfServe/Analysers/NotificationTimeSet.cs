/*
 * Keeps the time each notification type was last raised, so analysers can suppress repeats within
 * an interval. Load must run first; it fills the map from the data store's last-notification
 * table. CanRaiseNotification then compares a UTC timestamp against the stored times of the
 * related types. UpdateLastNotificationTime moves entries forward in memory only and writes
 * nothing back to the store.
 */
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using System.Linq;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;
public sealed class NotificationTimeSet
{
    /// <summary>
    /// Passed to the suppression callback to describe which related type blocked a notification and
    /// when raising becomes possible again.
    /// </summary>
    public sealed record SuppressionReport
    {
        public AnalyticNotificationType RelatedNotificationType { get; init; }
        public DateTime LastNotificationTime { get; init; }
        public TimeSpan TimeSinceLastNotification { get; init; }
        public DateTime RaiseAfter { get; init; }
    }

    private readonly Func<DataStore> dataStoreFactory;
    /// <summary>
    /// Exposes the live dictionary, so changes made through it affect later checks. Load swaps in a
    /// new dictionary, so a reference taken before Load goes stale.
    /// </summary>
    public IDictionary<AnalyticNotificationType, DateTime> LastUpdateTimes => lastUpdateTimes;
    private Dictionary<AnalyticNotificationType, DateTime> lastUpdateTimes = new();
    public NotificationTimeSet(Func<DataStore> dataStoreFactory) => this.dataStoreFactory = dataStoreFactory;

    public async Task Load(CancellationToken stoppingToken)
    {
        using var dataStore = dataStoreFactory();
        await dataStore.Open(stoppingToken);
        await dataStore.LastNotificationTimes.EnsureTableExists(stoppingToken);
        // Replaces the whole map rather than merging, which drops any in-memory updates made
        // before Load. ToDictionaryAsync throws if the table holds two rows for the same type.
        lastUpdateTimes = await dataStore.LastNotificationTimes
            .Read(stoppingToken)
            .ToDictionaryAsync(
                lastNotificationTime => lastNotificationTime.NotificationType,
                lastNotificationTime => lastNotificationTime.LastUpdateTime,
                cancellationToken: stoppingToken);
    }

    /// <summary>
    /// The timestamp must be UTC or this throws. Only the types in relatedNotificationTypes are
    /// checked, so with none given it returns true. The first type found within the interval
    /// invokes the callback once and returns false.
    /// </summary>
    public bool CanRaiseNotification(TimeSpan notificationInterval, AnalyticNotificationType notificationType, DateTime timestamp, Action<SuppressionReport> suppressionAction, params AnalyticNotificationType[] relatedNotificationTypes)
    {
        DateTimeArgumentException.ThrowIfNotKindUtc(timestamp, nameof(timestamp));

        // If a matching notification, or a related notification hasn't been raised in a while, we can raise a notification
        foreach (var type in relatedNotificationTypes)
        {
            // A type never raised falls back to the earliest date, so the elapsed time is vast and
            // never suppresses.
            var lastUpdateTime = lastUpdateTimes.TryGetValue(type, out var previousTimestamp)
                ? previousTimestamp
                : DateTime.MinValue.ToUniversalTime();

            var timeSinceLastNotification = timestamp - lastUpdateTime;

            // Example: interval 30 minutes, last raised at T, now T+20 minutes. 20 is less than
            // 30, so the notification is suppressed and RaiseAfter is T+30 minutes.
            if (timeSinceLastNotification < notificationInterval)
            {
                var suppressionReport = new SuppressionReport()
                {
                    RelatedNotificationType = type,
                    LastNotificationTime = lastUpdateTime,
                    TimeSinceLastNotification = timeSinceLastNotification,
                    RaiseAfter = lastUpdateTime + notificationInterval
                };

                suppressionAction(suppressionReport);
                return false;
            }
        }

        return true;
    }

    public void UpdateLastNotificationTime(AnalyticNotification notification)
    {
        // Entries only move forward; a notification older than the stored time is ignored.
        if (lastUpdateTimes.TryGetValue(notification.Type, out var timestamp))
        {
            if (notification.Timestamp > timestamp)
            {
                lastUpdateTimes[notification.Type] = notification.Timestamp;
            }
        }
        else
        {
            lastUpdateTimes[notification.Type] = notification.Timestamp;
        }
    }
}
