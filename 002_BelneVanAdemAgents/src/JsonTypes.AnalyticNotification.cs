/*
 * Supplies System.Text.Json metadata and a direct writer for the AnalyticNotification model, for
 * its array form and for the three enums it carries, as part of the JsonTypes serializer context.
 * AnalyticNotificationPropInit describes nine properties by name and getter, and
 * AnalyticNotificationCtorParamInit lists nine constructor parameters by position; together they
 * let reading go through the constructor, because the property table offers no usable setters.
 * Lazily cached JsonTypeInfo properties resolve through Options.GetTypeInfo. Each Create_ method
 * uses a converter registered on the options at runtime when there is one, falls back to the
 * built-in enum or array handling otherwise, and then records this context as the originating
 * resolver. Writing flows from the array handler to the per-item handler, which passes enums to
 * their cached type infos and nested snapshots to AnalyticMeasurementSnapshotSerializeHandler.
 */
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.
#pragma warning disable IL2026 // Calling members annotated with 'RequiresUnreferencedCodeAttribute' may break functionality when trimming application code.

#nullable disable annotations // Disable nullability for this entire file for consistency between projects

namespace BelneVan.Adem.Agents
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using BelneVan.Adem.Agents.SelfServe;
    using BelneVan.Adem.Agents.SelfServe.Contracts;
    using BelneVan.Adem.Agents.SelfServe.Models;
    using BelneVan.Adem.Agents.DataSecurity.Models;
    using BelneVan.Adem.Agents.IO.NamedPipeTools.Basic;

    internal partial class JsonTypes : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property table for AnalyticNotification, one entry per property, in the order
        /// the direct writer below also uses. Each entry pairs a CLR property name with a static
        /// getter that casts the boxed object back to AnalyticNotification. Eight entries have a
        /// null Setter and one has a throwing Setter, so values on the read side must come through
        /// the constructor parameters described in AnalyticNotificationCtorParamInit.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AnalyticNotificationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 9 must equal the number of infoN blocks and the highest index written
            // below plus one. Adding a model property without growing this array throws
            // IndexOutOfRangeException, and growing it without filling the slot leaves a null
            // entry.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            // JsonPropertyName is null, so no attribute override exists and the JSON name comes
            // from PropertyName, here "Uuid", subject to whatever naming policy the options carry.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                // The shape flags describe a public, non-virtual property. A null Converter lets
                // the options choose the converter for the property type, which is string here.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Uuid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Uuid",
                JsonPropertyName = null,
            };

            // CreatePropertyInfo binds the description to these options, so the resulting entry is
            // only valid for the options instance passed in.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Timestamp is a DateTime value type. When its constructor parameter is missing from
            // the JSON it falls back to default(DateTime), as recorded in the parameter list
            // below.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Timestamp,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Timestamp",
                JsonPropertyName = null,
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Type is an enum property with no converter of its own, so the options resolve it
            // through the AnalyticNotificationType type info defined further down. That type info
            // may be a runtime custom converter or the default enum converter.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Type,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Source,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Message,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // Category follows the same enum pattern as Type, resolved through the
            // AnalyticNotificationCategoryType type info.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Category,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Category",
                JsonPropertyName = null,
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // Measurement and ReferenceMeasurement share the AnalyticMeasurementSnapshot type, so
            // both resolve to the same snapshot metadata and the same direct writer.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Measurement,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Measurement",
                JsonPropertyName = null,
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).ReferenceMeasurement,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReferenceMeasurement",
                JsonPropertyName = null,
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // Disposition is the one entry whose Setter throws InvalidOperationException, because
            // the property is init-only and cannot be assigned through this table after
            // construction. Its value must therefore arrive through the constructor parameter at
            // position 8.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification)obj).Disposition,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Disposition",
                JsonPropertyName = null,
            };

            // Slot 8 is the last one; the table now matches the declared count of nine.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // The caller receives the table in declaration order: Uuid, Timestamp, Type, Source,
            // Message, Category, Measurement, ReferenceMeasurement, Disposition.
            return properties;
        }

        /// <summary>
        /// Writes one notification straight to the Utf8JsonWriter without consulting the property
        /// table above. Keys come from the PropName_ fields of this class, and every property is
        /// written every time, including null strings, with no ignore conditions applied.
        /// </summary>
        private void AnalyticNotificationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification value)
        {
            // A null notification becomes the JSON literal null rather than an empty object, which
            // also lets null items inside an array serialize cleanly.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // WriteString with a null string writes a JSON null for that key, so a notification
            // without a Uuid still produces the "Uuid" key.
            writer.WriteString(PropName_Uuid, value.Uuid);
            // The DateTime overload of WriteString writes the value as an ISO 8601 string, not as
            // a number.
            writer.WriteString(PropName_Timestamp, value.Timestamp);
            // The key is written first and the value is then produced by JsonSerializer.Serialize
            // with the cached enum type info. This lets a runtime custom converter, such as a
            // string enum converter, decide how the enum appears.
            writer.WritePropertyName(PropName_Type);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Type, AnalyticNotificationType);
            // Source and Message follow the same null-to-null rule as Uuid.
            writer.WriteString(PropName_Source, value.Source);
            writer.WriteString(PropName_Message, value.Message);
            // Category uses the same two-step key-then-serialize pattern as Type, so its format
            // also follows whatever converter the options resolved for that enum.
            writer.WritePropertyName(PropName_Category);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Category, AnalyticNotificationCategoryType);
            writer.WritePropertyName(PropName_Measurement);
            // There is no null check here, so how a missing snapshot is written is decided
            // entirely by AnalyticMeasurementSnapshotSerializeHandler.
            AnalyticMeasurementSnapshotSerializeHandler(writer, value.Measurement);
            writer.WritePropertyName(PropName_ReferenceMeasurement);
            AnalyticMeasurementSnapshotSerializeHandler(writer, value.ReferenceMeasurement);
            // Disposition is written last, through its own cached enum type info, before the
            // object is closed.
            writer.WritePropertyName(PropName_Disposition);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Disposition, AnalyticNotificationDisposition);
            // The closing brace must pair with the WriteStartObject above; the early null return
            // skips both, leaving the writer balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the constructor parameters for reading. Position must match the real
        /// constructor's parameter order, and each Name is matched against the property names in
        /// the table above. When a JSON property is absent, the value recorded in DefaultValue is
        /// passed in its place.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AnalyticNotificationCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // A missing uuid arrives as null, since string is a reference type.
                    Name = "uuid",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // A missing timestamp arrives as default(DateTime), the DateTime.MinValue
                    // instant.
                    Name = "timestamp",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default(global::System.DateTime),
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // A missing type arrives as AnalyticNotificationType.CpuUsage, the value
                    // recorded here.
                    Name = "type",
                    ParameterType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType.CpuUsage,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // Source and message, like uuid, fall back to null when absent.
                    Name = "source",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "message",
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // A missing category arrives as AnalyticNotificationCategoryType.Device.
                    Name = "category",
                    ParameterType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType.Device,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // Both snapshot parameters fall back to null when the JSON omits them.
                    Name = "measurement",
                    ParameterType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot),
                    Position = 6,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    Name = "referenceMeasurement",
                    ParameterType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticMeasurementSnapshot),
                    Position = 7,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
                {
                    // A missing disposition arrives as AnalyticNotificationDisposition.Unknown.
                    // This parameter is the only way this metadata gives Disposition a value,
                    // because its setter throws.
                    Name = "disposition",
                    ParameterType = typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition),
                    Position = 8,
                    HasDefaultValue = false,
                    DefaultValue = global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition.Unknown,
                }
            };
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for reference type <see cref="global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification"/>
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]> AnalyticNotificationArray
        {
            // Each access first checks the cached field. On the first access it asks
            // Options.GetTypeInfo for the array type, casts the result to the strongly typed form
            // and stores it, so later accesses skip the lookup.
            get => _AnalyticNotificationArray ?? (_AnalyticNotificationArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[])));
        }

        /// <summary>
        /// Creates metadata for AnalyticNotification[]. If the options hold a converter for that
        /// array type, TryGetTypeInfoForRuntimeCustomConverter returns metadata built from it and
        /// the built-in array path below is skipped.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]> Create_AnalyticNotificationArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]> jsonTypeInfo))
            {
                var info = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[]>()
                {
                    // ObjectCreator is null because the library builds arrays itself.
                    // SerializeHandler routes writing to the direct array writer below.
                    ObjectCreator = null,
                    SerializeHandler = AnalyticNotificationArraySerializeHandler,
                };

                // CreateArrayInfo wraps the collection description in array metadata for these
                // options, reusing the element type's metadata for the items.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification>(options, info);
                // A null NumberHandling means the array inherits the number handling set on the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // OriginatingResolver is set on both paths, including the runtime converter path, so
            // the options can tell that this context produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes an array by calling the per-item handler for each element in index order. A null
        /// array becomes JSON null instead of an empty array.
        /// </summary>
        private void AnalyticNotificationArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotification[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // For a two-element array holding a notification and then a null, the output is an
            // opening bracket, one full object, the literal null and a closing bracket.
            for (int i = 0; i < value.Length; i++)
            {
                AnalyticNotificationSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Uses the same lazy caching as the array property. This is the type info that the direct
        /// writer passes to JsonSerializer.Serialize for Category.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType> AnalyticNotificationCategoryType
        {
            get => _AnalyticNotificationCategoryType ?? (_AnalyticNotificationCategoryType = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType> Create_AnalyticNotificationCategoryType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType> jsonTypeInfo))
            {
                // With no runtime converter, GetEnumConverter supplies the default enum converter,
                // which writes the underlying numeric value unless the options change enum
                // handling.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationCategoryType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serves the Disposition field of the direct writer, cached on first use like the other
        /// type infos.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition> AnalyticNotificationDisposition
        {
            get => _AnalyticNotificationDisposition ?? (_AnalyticNotificationDisposition = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition)));
        }

        /// <summary>
        /// Follows the same runtime-converter-first rule as the category enum, falling back to the
        /// default enum converter for AnalyticNotificationDisposition.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition> Create_AnalyticNotificationDisposition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationDisposition>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serves the Type field of the direct writer, again cached after the first lookup.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType> AnalyticNotificationType
        {
            get => _AnalyticNotificationType ?? (_AnalyticNotificationType = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType)));
        }

        /// <summary>
        /// Uses the same two-branch construction as the other enums and always tags the result with
        /// this context as its originating resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType> Create_AnalyticNotificationType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// AnalyticSample metadata is fetched and cached in the same lazy way, through
        /// Options.GetTypeInfo on first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample> AnalyticSample
        {
            get => _AnalyticSample ?? (_AnalyticSample = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample)));
        }
    }
}
