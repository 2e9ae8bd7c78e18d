/*
 * Replies sent back to the Windows agent: the answer to a notification request and the response to
 * an analytics data request.
 */
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Euc.Adem;

namespace BelneVan.Adem.Agents.SelfServe.Contracts;

/// <summary>
/// Defines abstraction for Self-Serve Windows agent.
/// </summary>
public interface IWindowsAgent
{
    void ReplyNotificationRequest(NotificationResponse response);

    void SendAnalyticsDataResponse(GetAnalyticsDataResponse response);
}
