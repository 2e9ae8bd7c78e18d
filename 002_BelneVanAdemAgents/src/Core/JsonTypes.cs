#nullable enable
using System.Text.Json.Serialization;
using DataSecurityIncidentNotification = BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification;
using ProtoDSProduct = BelneVan.Dem.Protobuf.DataSecurity.Product;
using AnalyticMeasurementSnapshot = BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot;
using AnalyticNotification = BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification;
using AnalyticSample = BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample;
using MethodCall = BelneVan.Adem.Agents.IO.NamedPipeTools.Basic.MethodCall;
using SelfServeConfiguration = BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration;
using ShutDownRequest = BelneVan.Adem.Agents.SelfServe.Models.ShutDownRequest;
using NotificationRequest = BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest;
using NotificationResponse = BelneVan.Adem.Agents.SelfServe.Models.NotificationResponse;
using NotificationCategory = BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory;
using OutstandingExemptionsRequest = BelneVan.Adem.Agents.SelfServe.Models.OutstandingExemptionsRequest;
using GetAnalyticsDataRequest = BelneVan.Euc.Adem.GetAnalyticsDataRequest;
using GetAnalyticsDataResponse = BelneVan.Euc.Adem.GetAnalyticsDataResponse;

namespace BelneVan.Adem.Agents.Core;

[JsonSerializable(typeof(DataSecurityIncidentNotification))]
[JsonSerializable(typeof(DataSecurityIncidentNotification[]))]
[JsonSerializable(typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.Product))]
[JsonSerializable(typeof(ProtoDSProduct), TypeInfoPropertyName = "DataSecurityProduct")]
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
