/*
 * Requests the analytics process serves over the "Analytic-Process" pipe to AnalyticClient:
 * the latest measurement (pushed back through ForwardMeasurement), measurements and notifications
 * in a time range, the data-security incident notifications and their disposition.
 */
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Contracts;

public interface IAnalyticProvider
{
    void RequestLatestMeasurement();

    AnalyticMeasurementSnapshot[] LoadMeasurements(DateTime from, DateTime to);

    AnalyticNotification[] LoadNotifications(DateTime from, DateTime to);

    DataSecurityIncidentNotification[] LoadDataSecurityIncidentNotifications();

    void SetDataSecurityIncidentDisposition(string uuid, Disposition disposition);
}
