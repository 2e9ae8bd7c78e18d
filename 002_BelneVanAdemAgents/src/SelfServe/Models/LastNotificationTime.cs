/*
 * Pairs a notification type with the time it was last updated.
 */
using System;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record LastNotificationTime
{
    public AnalyticNotificationType NotificationType { get; init; }
    public DateTime LastUpdateTime { get; init; }
}
