/*
 * Operations the analytics side offers the Windows agent. They configure it, submit samples,
 * request notifications, shut it down and forward analytics data requests. Data security
 * incidents, user responses and template updates arrive as JSON strings rather than typed models.
 */
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Contracts;

public interface IAnalyticsForWindowsAgent
{
    #region RPC methods

    void Configure(SelfServeConfiguration configuration);

    void Analyse(AnalyticSample sample);

    void RetrieveNotifications(NotificationRequest request);

    void ShutDown(ShutDownRequest shutdown);

    void ProcessAnalyticsDataRequest(BelneVan.Euc.Adem.GetAnalyticsDataRequest request);

    void ProcessDataSecurityIncidentNotification(string incidentJson);

    void ProcessDataSecurityUserResponse(string exemptionJson);

    void ProcessDataSecurityUserResponseNotFound(string json);

    void ProcessDataSecurityTemplateUpdate(string templateJson);
    #endregion
}
