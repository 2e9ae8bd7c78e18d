/*
 * Callbacks the analytics process makes into the client connected over the "Analytic-Process"
 * pipe: notifications, measurements, the exit request and data-security incident notifications.
 */
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Contracts;

public interface IAnalyticProviderClient
{
    void RaiseNotification(AnalyticNotification notification);

    void ForwardMeasurement(AnalyticMeasurementSnapshot snapshot);

    void Exit();

    void ForwardDataSecurityNotification(DataSecurityIncidentNotification notification);

    void RaiseDataSecurityNotification(DataSecurityIncidentNotification notification);

    void RemoveDataSecurityNotification(DataSecurityIncidentNotification notification);
}
