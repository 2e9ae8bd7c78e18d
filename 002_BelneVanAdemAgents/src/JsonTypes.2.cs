using BelneVan.Adem.Agents.DataSecurity.Models;
using DataSecurityProduct = BelneVan.Dem.Protobuf.DataSecurity.Product;
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Euc.Adem;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents;

[JsonSerializable(typeof(DataSecurityIncidentNotification))]
[JsonSerializable(typeof(DataSecurityIncidentNotification[]))]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(DataSecurityProduct), TypeInfoPropertyName = "DataSecurityProduct")]
[JsonSerializable(typeof(AnalyticMeasurementSnapshot))]
[JsonSerializable(typeof(AnalyticMeasurementSnapshot[]))]
[JsonSerializable(typeof(AnalyticNotification))]
[JsonSerializable(typeof(AnalyticNotification[]))]
[JsonSerializable(typeof(AnalyticSample))]
[JsonSerializable(typeof(MethodCall))]
[JsonSerializable(typeof(SelfServeConfiguration))]
[JsonSerializable(typeof(ShutDownRequest))]
[JsonSerializable(typeof(NotificationRequest))]
[JsonSerializable(typeof(NotificationResponse))]
[JsonSerializable(typeof(NotificationCategory))]
[JsonSerializable(typeof(OutstandingExemptionsRequest))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(GetAnalyticsDataRequest))]
[JsonSerializable(typeof(GetAnalyticsDataResponse))]
internal partial class JsonTypes : JsonSerializerContext
{
}
