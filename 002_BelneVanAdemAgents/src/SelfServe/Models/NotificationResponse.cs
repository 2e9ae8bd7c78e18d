namespace BelneVan.Adem.Agents.SelfServe.Models;

public class NotificationResponse
{
    public NotificationResponse(string requestId, AnalyticNotification[] notifications)
    {
        RequestId = requestId;
        Notifications = notifications;
    }

    public string RequestId { get; }
    public AnalyticNotification[] Notifications { get; }
}
