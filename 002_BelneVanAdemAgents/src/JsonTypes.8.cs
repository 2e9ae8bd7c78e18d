using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents
{
    [JsonSerializable(typeof(DataSecurity.Models.DataSecurityIncidentNotification))]
    [JsonSerializable(typeof(DataSecurity.Models.DataSecurityIncidentNotification[]))]
    [JsonSerializable(typeof(DataSecurity.Models.Product))]
    [JsonSerializable(typeof(Dem.Protobuf.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
    [JsonSerializable(typeof(SelfServe.Models.AnalyticMeasurementSnapshot))]
    [JsonSerializable(typeof(SelfServe.Models.AnalyticMeasurementSnapshot[]))]
    [JsonSerializable(typeof(SelfServe.Models.AnalyticNotification))]
    [JsonSerializable(typeof(SelfServe.Models.AnalyticNotification[]))]
    [JsonSerializable(typeof(SelfServe.Models.AnalyticSample))]
    [JsonSerializable(typeof(IO.NamedPipeTools.Basic.MethodCall))]
    [JsonSerializable(typeof(SelfServe.SelfServeConfiguration))]
    [JsonSerializable(typeof(SelfServe.Models.ShutDownRequest))]
    [JsonSerializable(typeof(SelfServe.Models.NotificationRequest))]
    [JsonSerializable(typeof(SelfServe.Models.NotificationResponse))]
    [JsonSerializable(typeof(SelfServe.Contracts.NotificationCategory))]
    [JsonSerializable(typeof(SelfServe.Models.OutstandingExemptionsRequest))]
    [JsonSerializable(typeof(string[]))]
    [JsonSerializable(typeof(Euc.Adem.GetAnalyticsDataRequest))]
    [JsonSerializable(typeof(Euc.Adem.GetAnalyticsDataResponse))]
    internal partial class JsonTypes : JsonSerializerContext
    {
    }
}
