/*
 * Supplies System.Text.Json contract metadata for WifiQualityMeasurement and
 * SelfServeConfiguration inside the JsonTypes serializer context. The SelfServeConfiguration
 * property asks the context's Options for that type's metadata on first use and caches it. The
 * Create_ methods build the metadata when the options register no runtime converter for the type:
 * a constructor delegate, per-property entries from the PropInit methods and constructor parameter
 * entries. Both types are read back only through their parameterized constructors, since neither
 * has a parameterless creator and their properties cannot be assigned afterwards.
 * WifiQualityMeasurement also gets a handler that writes its five properties directly in a fixed
 * order.
 */
namespace BelneVan.Adem.Agents
{
    internal partial class JsonTypes : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration> SelfServeConfiguration
        {
            // On the first read the field is null, so the metadata is fetched from Options and
            // cast to the typed form. The result is stored in _SelfServeConfiguration, so later
            // reads return the same instance without another lookup.
            get => _SelfServeConfiguration ?? (_SelfServeConfiguration = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)));
        }

        /// <summary>
        /// Returns the metadata for WifiQualityMeasurement. If the options carry a converter for
        /// this type, TryGetTypeInfoForRuntimeCustomConverter supplies metadata built around that
        /// converter and the object description below is skipped. In both cases the result is
        /// tagged with this context before it is returned.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement> Create_WifiQualityMeasurement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement>
                {
                    // With no parameterless creator, deserialization must call the five-argument
                    // constructor. Each args index is the Position declared in
                    // WifiQualityMeasurementCtorParamInit, so the casts fail if that order and
                    // this one drift apart.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement((string)args[0], (global::BelneVan.Adem.Agents.SelfServe.Models.QualityLevelType)args[1], (int)args[2], (int)args[3], (global::System.TimeSpan)args[4]),
                    PropertyMetadataInitializer = _ => WifiQualityMeasurementPropInit(options),
                    ConstructorParameterMetadataInitializer = WifiQualityMeasurementCtorParamInit,
                    SerializeHandler = WifiQualityMeasurementSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement>(options, objectInfo);
                // Default number handling is strict, so Quality and Threshold must appear as JSON
                // numbers; a quoted value such as "40" is rejected.
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the resolver the metadata came from, including when it came
            // from a runtime converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WifiQualityMeasurementPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array holds exactly the five properties, and each is stored at a fixed index
            // from 0 to 4 in declaration order.
            const int defaultOptimizationRuntimeSupportedPropertyCount = 5;

            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[defaultOptimizationRuntimeSupportedPropertyCount];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // Setter is null here and for the other four properties, so reading JSON cannot
                // assign them after construction. Their values arrive only as constructor
                // arguments, matched by name, for example the key Ssid to the parameter ssid.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement)obj).Ssid,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ssid",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Converter is null, so the enum is read and written by whatever converter the options
            // resolve for QualityLevelType.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.QualityLevelType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement)obj).Level,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Level",
                JsonPropertyName = null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Quality and Threshold are plain ints with no number handling override, so they are
            // written as JSON numbers.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement)obj).Quality,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Quality",
                JsonPropertyName = null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement)obj).Threshold,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Threshold",
                JsonPropertyName = null
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // A TimeSpan with no custom converter is written as a string in the constant format,
            // for example five minutes becomes "00:05:00".
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.TimeSpan>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement)obj).SsidChangeWindow,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SsidChangeWindow",
                JsonPropertyName = null
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            return properties;
        }
        /// <summary>
        /// A null instance is written as the JSON literal null and nothing else. Otherwise the
        /// handler emits the keys in the fixed order Ssid, Level, Quality, Threshold,
        /// SsidChangeWindow, using the PropName_ values as written rather than applying a naming
        /// policy. For example, an instance with Quality 40 and a five-minute window produces an
        /// object ending in "Quality":40,"Threshold":...,"SsidChangeWindow":"00:05:00".
        /// </summary>
        private void WifiQualityMeasurementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelneVan.Adem.Agents.SelfServe.Models.WifiQualityMeasurement? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Utf8JsonWriter writes JSON null for a null string, so a missing SSID does not throw
            // here.
            writer.WriteString(PropName_Ssid, value.Ssid);
            writer.WritePropertyName(PropName_Level);
            // Level has no direct writer call. Its name is written first, then the value is handed
            // to the QualityLevelType metadata, so the enum's form follows that metadata.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Level, QualityLevelType);
            writer.WriteNumber(PropName_Quality, value.Quality);
            writer.WriteNumber(PropName_Threshold, value.Threshold);
            writer.WritePropertyName(PropName_SsidChangeWindow);
            // SsidChangeWindow is delegated to the TimeSpan metadata in the same way, after its
            // property name has been written.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SsidChangeWindow, TimeSpan);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the five constructor parameters in the order the constructor declares them.
        /// Position must equal the args index used by the creator delegate, and Name is what JSON
        /// keys are matched against when arguments are collected.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WifiQualityMeasurementCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // HasDefaultValue is false here and for the other four parameters, so none of them
                // declares an optional value in the constructor signature.
                Name = "ssid",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(string)!
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "level",
                ParameterType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.QualityLevelType),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = global::BelneVan.Adem.Agents.SelfServe.Models.QualityLevelType.Poor
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "quality",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(int)
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "threshold",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(int)
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ssidChangeWindow",
                ParameterType = typeof(global::System.TimeSpan),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default(global::System.TimeSpan)
            }
        };

        /// <summary>
        /// Builds SelfServeConfiguration metadata the same way as Create_WifiQualityMeasurement,
        /// but with a six-argument constructor. If the options hold a runtime converter for the
        /// type, that converter's metadata is used instead, and the result is tagged with this
        /// context either way.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration> Create_SelfServeConfiguration(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration>
                {
                    // The args order is wifi quality, wifi connection, CPU, memory, disk, internet
                    // connection. args[2] to args[4] all cast to UsageAnalyserConfiguration, and
                    // args[1] and args[5] both cast to ConnectionAnalyserConfiguration. Swapping
                    // two of those positions would therefore mix up the configurations silently
                    // instead of failing a cast.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration((global::BelneVan.Adem.Agents.SelfServe.Analysers.WifiQualityAnalyserConfiguration)args[0], (global::BelneVan.Adem.Agents.SelfServe.Analysers.ConnectionAnalyserConfiguration)args[1], (global::BelneVan.Adem.Agents.SelfServe.Analysers.UsageAnalyserConfiguration)args[2], (global::BelneVan.Adem.Agents.SelfServe.Analysers.UsageAnalyserConfiguration)args[3], (global::BelneVan.Adem.Agents.SelfServe.Analysers.UsageAnalyserConfiguration)args[4], (global::BelneVan.Adem.Agents.SelfServe.Analysers.ConnectionAnalyserConfiguration)args[5]),
                    PropertyMetadataInitializer = _ => SelfServeConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = SelfServeConfigurationCtorParamInit,
                    SerializeHandler = SelfServeConfigurationSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration>(options, objectInfo);
                // Strict default number handling applies at the object level, as it does for
                // WifiQualityMeasurement.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Produces six property entries at indexes 0 to 5, in the same order as the constructor
        /// arguments. Each entry has a getter for writing and a setter that throws, because the
        /// properties are init-only.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SelfServeConfigurationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            const int defaultOptimizationRuntimeSupportedPropertyCount = 6;

            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[defaultOptimizationRuntimeSupportedPropertyCount];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Analysers.WifiQualityAnalyserConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)obj).WifiQualityAnalyserConfiguration,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WifiQualityAnalyserConfiguration",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Analysers.ConnectionAnalyserConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)obj).WifiConnectionAnalyserConfiguration,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WifiConnectionAnalyserConfiguration",
                JsonPropertyName = null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Analysers.UsageAnalyserConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)obj).CpuUsage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CpuUsage",
                JsonPropertyName = null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Analysers.UsageAnalyserConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)obj).MemoryUsage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MemoryUsage",
                JsonPropertyName = null
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Analysers.UsageAnalyserConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)obj).DiskUsage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DiskUsage",
                JsonPropertyName = null
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Analysers.ConnectionAnalyserConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.SelfServeConfiguration)obj).InternetConnectionAnalyserConfiguration,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "InternetConnectionAnalyserConfiguration",
                JsonPropertyName = null
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // Hands back all six entries. Nothing past index 5 is filled, because the array size
            // equals the property count.
            return properties;
        }
    }
}
