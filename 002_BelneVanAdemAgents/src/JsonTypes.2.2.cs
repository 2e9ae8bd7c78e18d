using System.Text.Json;
using System.Text.Json.Serialization;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Models;

[JsonSourceGenerationOptions]
[JsonSerializable(typeof(DataSecurityIncidentNotification))]
[JsonSerializable(typeof(DataSecurityIncidentNotification[]))]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(BelneVan.Dem.Protobuf.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
[JsonSerializable(typeof(AnalyticMeasurementSnapshot))]
[JsonSerializable(typeof(AnalyticMeasurementSnapshot[]))]
[JsonSerializable(typeof(AnalyticNotification))]
[JsonSerializable(typeof(AnalyticNotification[]))]
[JsonSerializable(typeof(AnalyticSample))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.IO.NamedPipeTools.Basic.MethodCall))]
[JsonSerializable(typeof(SelfServeConfiguration))]
[JsonSerializable(typeof(ShutDownRequest))]
[JsonSerializable(typeof(NotificationRequest))]
[JsonSerializable(typeof(NotificationResponse))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory))]
[JsonSerializable(typeof(OutstandingExemptionsRequest))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(BelneVan.Euc.Adem.GetAnalyticsDataRequest))]
[JsonSerializable(typeof(BelneVan.Euc.Adem.GetAnalyticsDataResponse))]
internal partial class JsonTypes : JsonSerializerContext
{ 
}
