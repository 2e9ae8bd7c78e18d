/*
 * Holds the enable flag, repeat interval and high-usage threshold used by the disk and memory
 * analysers, and is built by JSON deserialisation through the marked constructor.
 */
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed record UsageAnalyserConfiguration
{
    /// <summary>
    /// The defaults keep notifications off, with a 30-minute interval and a threshold of 95.
    /// </summary>
    public static readonly UsageAnalyserConfiguration Default = new(
        notificationsEnabled: false,
        notificationInterval: TimeSpan.FromMinutes(30),
        highUsageThreshold: 95);

    public bool NotificationsEnabled { get; init; }
    public TimeSpan NotificationInterval { get; init; }
    public int HighUsageThreshold { get; init; }

    [JsonConstructor]
    public UsageAnalyserConfiguration(bool notificationsEnabled, TimeSpan notificationInterval, int highUsageThreshold)
    {
        NotificationsEnabled = notificationsEnabled;
        NotificationInterval = notificationInterval;
        HighUsageThreshold = highUsageThreshold;
    }

    /// <summary>
    /// Replaces only non-positive values. An interval of -5 minutes becomes 30 minutes, and a
    /// threshold of 0 becomes 95. The threshold has no upper bound, and the enable flag is kept
    /// unchanged.
    /// </summary>
    public UsageAnalyserConfiguration Sanitised() => new(
        notificationsEnabled: NotificationsEnabled,
        notificationInterval: NotificationInterval > TimeSpan.Zero ? NotificationInterval : Default.NotificationInterval,
        highUsageThreshold: HighUsageThreshold > 0 ? HighUsageThreshold : Default.HighUsageThreshold);
}
