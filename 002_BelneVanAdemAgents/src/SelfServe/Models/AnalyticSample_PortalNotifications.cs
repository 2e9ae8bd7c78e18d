/*
 * Status enums for analytic notifications, covering connection state, usage level, notification
 * category and quality level, each numbered from 0 in declaration order.
 */
namespace BelneVan.Adem.Agents.SelfServe.Models;

public enum ConnectionStateType
{
    Unavailable,
    Disabled,
    Disconnected,
    Connected,
    Notdetected,
}

public enum UsageLevelType
{
    Normal,
    High,
}

public enum AnalyticNotificationCategoryType
{
    Device,
    Wifi,
    Internet
}

/// <summary>
/// Indicates the type of quality issue that has been detected with the device
/// </summary>
public enum QualityLevelType
{
    /// <summary>
    /// Ordered worst to best, so Poor = 0 and Excellent = 3.
    /// </summary>
    Poor,
    Fair,
    Good,
    Excellent,
}
