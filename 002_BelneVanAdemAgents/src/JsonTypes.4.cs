using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Euc.Adem;

namespace BelneVan.Adem.Agents;

[SuppressMessage("Design", "CA1010:Collections should implement generic interface")]
[JsonSerializable(typeof(DataSecurityIncidentNotification))]
[JsonSerializable(typeof(DataSecurityIncidentNotification[]))]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(BelneVan.Dem.Protobuf.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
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
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces", Justification = "<Pending>")]
internal partial class JsonTypes : JsonSerializerContext;
