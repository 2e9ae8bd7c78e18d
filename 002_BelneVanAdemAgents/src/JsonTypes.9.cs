using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using Google.Protobuf.Collections;
using System.Text.Json.Serialization;
using Ze = BelneVan.Adem.Agents.SelfServe.Analysers;
using PermaAdem = BelneVan.Euc.Adem;
using PermaProto = BelneVan.Dem.Protobuf;

namespace BelneVan.Adem.Agents
{
    [JsonSerializable(typeof(DataSecurityIncidentNotification))]
	[JsonSerializable(typeof(DataSecurityIncidentNotification[]))]
	[JsonSerializable(typeof(Product))]
    [JsonSerializable(typeof(PermaProto.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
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
    [JsonSerializable(typeof(PermaAdem.GetAnalyticsDataRequest))]
    [JsonSerializable(typeof(PermaAdem.GetAnalyticsDataResponse))]
    internal partial class JsonTypes : JsonSerializerContext
	{
	}
}
