using System;
using System.Text.Json.Serialization;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization.Metadata;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Models;
using BelneVan.Adem.Agents.SelfServe.Analysers;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Euc.Adem;

namespace BelneVan.Adem.Agents
{
    [JsonSerializable(typeof(BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification))]
    [JsonSerializable(typeof(BelneVan.Dem.Protobuf.DataSecurity.Product), TypeInfoPropertyName = "DataSecurityProduct")]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.DataSecurity.Models.Product))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot[]))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample))]
    [JsonSerializable(typeof(MethodCall))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration))]
    [JsonSerializable(typeof(ShutDownRequest))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.NotificationResponse))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory))]
    [JsonSerializable(typeof(BelneVan.Adem.Agents.SelfServe.Models.OutstandingExemptionsRequest))]
    [JsonSerializable(typeof(string[]))]
    [JsonSerializable(typeof(GetAnalyticsDataRequest))]
    [JsonSerializable(typeof(GetAnalyticsDataResponse))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.14.7010")]
    internal partial class JsonTypes : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] WifiQualityAnalyserConfigurationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).NotificationsEnabled,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NotificationsEnabled",
                JsonPropertyName = null
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.TimeSpan>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).NotificationInterval,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NotificationInterval",
                JsonPropertyName = null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.TimeSpan>(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.TimeSpan>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).SsidChangeWindow,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SsidChangeWindow",
                JsonPropertyName = null
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.TimeSpan>(options, info2);

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).PoorQualityThreshold,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PoorQualityThreshold",
                JsonPropertyName = null
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).FairQualityThreshold,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FairQualityThreshold",
                JsonPropertyName = null
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).GoodQualityThreshold,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GoodQualityThreshold",
                JsonPropertyName = null
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(WifiQualityAnalyserConfiguration),
                Converter = null,
                Getter = static obj => ((WifiQualityAnalyserConfiguration)obj).NotificationThreshold,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NotificationThreshold",
                JsonPropertyName = null
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            return properties;
        }

        private void WifiQualityAnalyserConfigurationSerializeHandler(Utf8JsonWriter writer, WifiQualityAnalyserConfiguration? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_NotificationsEnabled, value.NotificationsEnabled);
            writer.WritePropertyName(PropName_NotificationInterval);
            JsonSerializer.Serialize(writer, value.NotificationInterval, TimeSpan);
            writer.WritePropertyName(PropName_SsidChangeWindow);
            JsonSerializer.Serialize(writer, value.SsidChangeWindow, TimeSpan);
            writer.WriteNumber(PropName_PoorQualityThreshold, value.PoorQualityThreshold);
            writer.WriteNumber(PropName_FairQualityThreshold, value.FairQualityThreshold);
            writer.WriteNumber(PropName_GoodQualityThreshold, value.GoodQualityThreshold);
            writer.WriteNumber(PropName_NotificationThreshold, value.NotificationThreshold);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] WifiQualityAnalyserConfigurationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "notificationsEnabled",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(bool)!
            },
            new()
            {
                Name = "notificationInterval",
                ParameterType = typeof(global::System.TimeSpan),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(global::System.TimeSpan)!
            },
            new()
            {
                Name = "ssidChangeWindow",
                ParameterType = typeof(global::System.TimeSpan),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(global::System.TimeSpan)!
            },
            new()
            {
                Name = "poorQualityThreshold",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(int)!
            },
            new()
            {
                Name = "fairQualityThreshold",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default(int)!
            },
            new()
            {
                Name = "goodQualityThreshold",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(int)!
            },
            new()
            {
                Name = "notificationThreshold",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default(int)!
            }
        };

        public JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory> NotificationCategory =>
            _NotificationCategory ??= (JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory>)Options.GetTypeInfo(typeof(BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory));

        private JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory> Create_NotificationCategory(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory>(options, out JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory>(options, JsonMetadataServices.GetEnumConverter<BelneVan.Adem.Agents.SelfServe.Contracts.NotificationCategory>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot> AnalyticMeasurementSnapshot =>
            _AnalyticMeasurementSnapshot ??= (JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot>)Options.GetTypeInfo(typeof(BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot));

        private JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot> Create_AnalyticMeasurementSnapshot(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot>(options, out JsonTypeInfo<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot((global::System.DateTime)args[0], (global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement)args[1], (global::BelneVan.Adem.Agents.SelfServe.Models.ConnectionStateType)args[2], (global::BelneVan.Adem.Agents.SelfServe.Models.UsageMeasurement)args[3], (global::BelneVan.Adem.Agents.SelfServe.Models.UsageMeasurement)args[4], (global::BelneVan.Adem.Agents.SelfServe.Models.UsageMeasurement)args[5], (global::BelneVan.Adem.Agents.SelfServe.Models.ConnectionStateType)args[6]),
                    PropertyMetadataInitializer = _ => AnalyticMeasurementSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = AnalyticMeasurementSnapshotCtorParamInit,
                    SerializeHandler = AnalyticMeasurementSnapshotSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
