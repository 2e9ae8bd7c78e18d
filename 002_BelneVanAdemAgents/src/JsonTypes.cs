/*
 * Declares a System.Text.Json source-generated serializer context, so the listed model, request,
 * response and configuration types get serialization metadata built at compile time instead of
 * through runtime reflection.
 */
namespace BelneVan.Adem.Agents;

using System.Text.Json.Serialization;

// Each attribute makes the generator add a JsonTypeInfo property to the partial class below, and a
// type not listed has no metadata here. Array types need their own entries. The Protobuf Product
// is given the property name DataSecurityProduct because it would otherwise clash with
// DataSecurity.Models.Product, which has the same simple name.
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.DataSecurity.Models.Product))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.IO.NamedPipeTools.Basic.MethodCall))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot[]))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.NotificationResponse))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.OutstandingExemptionsRequest))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.ShutDownRequest))]
[JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration))]
[JsonSerializable(typeof(BelneVan.Dem.Protobuf.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
[JsonSerializable(typeof(BelneVan.Euc.Adem.GetAnalyticsDataRequest))]
[JsonSerializable(typeof(BelneVan.Euc.Adem.GetAnalyticsDataResponse))]
internal partial class JsonTypes : JsonSerializerContext
{
}
