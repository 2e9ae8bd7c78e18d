#nullable enable
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Text.Json;
using IncidentSummary = BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification;
using Product = BelneVan.Adem.Agents.DataSecurity.Models.Product;
using ProtoDSProduct = BelneVan.Dem.Protobuf.DataSecurity.Product;
using AnalyticMeasurementSnapshot = BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot;
using AnalyticNotification = BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification;
using AnalyticSample = BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample;
using AdemAgents = BelneVan.Adem.Agents.IO.NamedPipeTools.Basic.MethodCall;
using AgentConfig = BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration;
using AgentShutDownRequest = BelneVan.Adem.Agents.SelfServe.Models.ShutDownRequest;
using AgentNotificationRequest = BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest;
using AgentNotificationResponse = BelneVan.Adem.Agents.SelfServe.Models.NotificationResponse;
using NotificationCategory = BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory;
using ExemptionsRequest = BelneVan.Adem.Agents.SelfServe.Models.OutstandingExemptionsRequest;
using GetAnalyticsDataRequest = BelneVan.Euc.Adem.GetAnalyticsDataRequest;
using GetAnalyticsDataResponse = BelneVan.Euc.Adem.GetAnalyticsDataResponse;

namespace BelneVan.Adem.Agents.Core;

[JsonSerializable(typeof(IncidentSummary))]
[JsonSerializable(typeof(IncidentSummary[]))]
[JsonSerializable(typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.Product))]
[JsonSerializable(typeof(ProtoDSProduct), TypeInfoPropertyName = "DataSecurityProduct")]
[JsonSerializable(typeof(AnalyticMeasurementSnapshot))]
[JsonSerializable(typeof(AnalyticMeasurementSnapshot[]))]
[JsonSerializable(typeof(AnalyticNotification))]
[JsonSerializable(typeof(AnalyticNotification[]))]
[JsonSerializable(typeof(AnalyticSample))]
[JsonSerializable(typeof(AdemAgents))]
[JsonSerializable(typeof(AgentConfig))]
[JsonSerializable(typeof(AgentShutDownRequest))]
[JsonSerializable(typeof(AgentNotificationRequest))]
[JsonSerializable(typeof(AgentNotificationResponse))]
[JsonSerializable(typeof(NotificationCategory))]
[JsonSerializable(typeof(ExemptionsRequest))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(GetAnalyticsDataRequest))]
[JsonSerializable(typeof(GetAnalyticsDataResponse))]
internal partial class JsonTypes : JsonSerializerContext
{
}
