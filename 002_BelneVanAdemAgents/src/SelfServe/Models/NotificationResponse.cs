/*
 * Holds a reply with a request id and its notifications. As a class, it overrides Equals and
 * GetHashCode so that two replies with the same content compare equal.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed class NotificationResponse
{
    public string RequestId { get; }
    public AnalyticNotification[] Notifications { get; }

    #region "----constructors----"

    [JsonConstructor]
    public NotificationResponse(string requestId, AnalyticNotification[] notifications)
    {
        RequestId = requestId;
        Notifications = notifications;
    }

    #endregion

    #region "----equality / hash code----"

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (obj is not NotificationResponse instance)
        {
            return false;
        }

        // The ids are compared as strings by ordinal value, and two null ids count as equal.
        if (RequestId != instance.RequestId)
        {
            return false;
        }

        // Order counts: the same notifications in a different order make the replies unequal.
        return Notifications.SequenceEqual(instance.Notifications);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(RequestId);

        // Only the first 20 notifications feed the hash, so replies that differ only after that
        // collide; Equals still tells them apart.
        foreach (var notification in Notifications.Take(20))
        {
            hashCode.Add(notification);
        }

        return hashCode.ToHashCode();
    }

    #endregion
}
