/*
 * Contract through which analytics receives an analytics data request from the EUC client.
 */
using BelneVan.Euc.Adem;

namespace BelneVan.Adem.Agents.SelfServe.Contracts;

public interface IAnalyticsForEucClient
{
    void ProcessAnalyticsDataRequest(GetAnalyticsDataRequest request);
}
