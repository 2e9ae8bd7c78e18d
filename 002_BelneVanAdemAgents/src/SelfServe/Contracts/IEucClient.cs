/*
 * Outgoing calls to the EUC client: portal auth info, analytics measurement snapshots, and
 * responses to analytics data requests.
 */
using BelneVan.Euc.Adem;

namespace BelneVan.Adem.Agents.SelfServe.Contracts;

/// <summary>
/// Defines abstraction to interact with analytics for EUC application.
/// </summary>
public interface IEucClient
{
    void SendPortalAuthInfo(PortalAuthInfo authInfo);

    void SendAnalyticsMeasurement(AnalyticsMeasurementSnapshot measurement);

    void SendAnalyticsDataResponse(GetAnalyticsDataResponse response);
}
