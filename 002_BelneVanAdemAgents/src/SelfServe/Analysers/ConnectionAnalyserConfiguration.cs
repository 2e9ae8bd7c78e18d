/*
 * Holds the connection analyser's notification switch and interval, built from JSON through the
 * marked constructor.
 */
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed record ConnectionAnalyserConfiguration
{
    public static readonly ConnectionAnalyserConfiguration Default =
        new(notificationsEnabled: false, TimeSpan.FromMinutes(30));

    [JsonConstructor]
    public ConnectionAnalyserConfiguration(bool notificationsEnabled, TimeSpan notificationInterval)
    {
        NotificationsEnabled = notificationsEnabled;
        NotificationInterval = notificationInterval;
    }

    public bool NotificationsEnabled { get; init; }
    public TimeSpan NotificationInterval { get; init; }

    /// <summary>
    /// A zero or negative interval falls back to the 30-minute default, so 0 or -5 minutes becomes
    /// 30, while the enabled flag is kept as is.
    /// </summary>
    public ConnectionAnalyserConfiguration Sanitised()
        => new(NotificationsEnabled, NotificationInterval <= TimeSpan.Zero ? Default.NotificationInterval : NotificationInterval);
}
