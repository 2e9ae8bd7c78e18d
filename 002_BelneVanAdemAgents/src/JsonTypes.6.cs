using System.Text.Json;
using System.Text.Json.Serialization;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Euc.Adem;

namespace BelneVan.Adem.Agents
{
    [JsonSerializable(typeof(DataSecurityIncidentNotification))]
    [JsonSerializable(typeof(DataSecurityIncidentNotification[]))]
    [JsonSerializable(typeof(Product))]
    [JsonSerializable(typeof(BelneVan.Dem.Protobuf.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
    [JsonSerializable(typeof(NotificationRequest))]
    [JsonSerializable(typeof(NotificationResponse))]
    [JsonSerializable(typeof(NotificationCategory))]
    [JsonSerializable(typeof(string[]))]
    [JsonSerializable(typeof(OutstandingExemptionsRequest))]
    [JsonSerializable(typeof(GetAnalyticsDataRequest))]
    [JsonSerializable(typeof(GetAnalyticsDataResponse))]
    [JsonSerializable(typeof(SelfServeConfiguration))]
    [JsonSerializable(typeof(AnalyticSample))]
    [JsonSerializable(typeof(AnalyticMeasurementSnapshot))]
    [JsonSerializable(typeof(AnalyticMeasurementSnapshot[]))]
    [JsonSerializable(typeof(AnalyticNotification))]
    [JsonSerializable(typeof(AnalyticNotification[]))]
    [JsonSerializable(typeof(ShutDownRequest))]
    [JsonSerializable(typeof(MethodCall))]
    internal partial class JsonTypes : JsonSerializerContext
    {
    }
}
