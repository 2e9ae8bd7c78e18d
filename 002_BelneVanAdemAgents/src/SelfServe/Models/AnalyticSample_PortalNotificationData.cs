/*
 * Two enums for analytic notifications: the state of a notification and the metric it concerns.
 * Unknown is listed first, so an unset state reads as not determined.
 */
namespace BelneVan.Adem.Agents.SelfServe.Models;

public enum AnalyticNotificationDisposition
{
    /// <summary>
    /// Return 'Unknown' to indicate that the value or state is not known or has not been determined.
    /// </summary>
    Unknown,

    /// <summary>
    /// Return 'Enabled' to inditicate that the notification is enabled or active.
    /// </summary>
    Enabled,

    /// <summary>
    /// Return 'Disabled' to indicate that the notification is disabled or inactive.
    /// </summary>
    Disabled,

    /// <summary>
    /// Determines whether the user has engaged with and clicked on the notification.
    /// </summary>
    UserClicked,
}

/// <summary>
/// Provides general information about the type of notification being sent about a metric data for a user's machine.
/// </summary>
public enum AnalyticNotificationType
{
    /// <summary>
    /// Values are numbered from 0 in declaration order, so reordering or inserting members changes
    /// their numbers.
    /// </summary>
    CpuUsage,
    MemoryUsage,
    CpuAndMemoryUsage,
    WifiQuality,
    WifiSsidChange,
    InternetConnection,
    WifiConnection,
}
