/*
 * Converts incident notifications and their detection snippets to JSON, and supplies the metadata
 * needed to read them back, inside a partial System.Text.Json serializer context that also acts as
 * a type-info resolver. Public properties fetch a JsonTypeInfo from Options.GetTypeInfo the first
 * time they are read and cache it in a field. The Create_ methods build that metadata either from
 * a converter found on the options or from the handlers, property tables and constructor-parameter
 * tables in this class. Writing passes from the array handler to the single-object handler, which
 * hands enums, nullable values and nested arrays on to their own type infos. Reading relies on the
 * parameter tables, whose Position values must line up with the argument indexes the creator
 * lambdas cast.
 */
#nullable enable

using System.Text.Json.Serialization.Metadata;

namespace BelneVan.Adem.Agents.DataSecurity.Models
{
    internal partial class JsonTypes : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one notification as a JSON object with 27 keys in a fixed order. Plain strings go
        /// through WriteString, which writes JSON null for a null string. Enums, nullable enums,
        /// the nullable expiry and the snippet array go to their own type info or handler, so any
        /// converter those carry decides how the value looks. The write order differs from the
        /// constructor parameter positions: PolicyName is written before SupportUrl here but comes
        /// after it in the parameter table. Constructor arguments are matched to properties by name
        /// on read, so this order only shapes the text produced.
        /// </summary>
        private void DataSecurityIncidentNotificationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification? value)
        {
            // A null notification is written as the literal null, not as an empty object. A null
            // entry inside an array therefore appears as null in the output.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            // Keys come from the PropName_ fields rather than inline literals, so each JSON key is
            // whatever those fields hold; renaming a key means changing the field, not this call.
            writer.WriteString(PropName_SubTenantId, value.SubTenantId);
            writer.WriteString(PropName_Uuid, value.Uuid);
            writer.WriteString(PropName_TsgId, value.TsgId);
            writer.WritePropertyName(PropName_Product);
            // Product is written through the Product type info instead of as a raw number.
            // Whatever converter that info carries for the enum decides whether a name or a number
            // appears.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Product, Product);
            writer.WriteString(PropName_Title, value.Title);
            writer.WritePropertyName(PropName_Disposition);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Disposition, Disposition);
            writer.WriteString(PropName_IncidentId, value.IncidentId);
            // Timestamp is a DateTime passed to WriteString, which formats it in the ISO 8601
            // round-trip style. A Z suffix appears only for UTC-kind values, an offset for local
            // ones and nothing for unspecified ones.
            writer.WriteString(PropName_Timestamp, value.Timestamp);
            writer.WriteString(PropName_UserId, value.UserId);
            writer.WriteString(PropName_ApplicationName, value.ApplicationName);
            writer.WriteString(PropName_Filename, value.Filename);
            writer.WritePropertyName(PropName_Direction);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Direction, Direction);
            writer.WritePropertyName(PropName_Action);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Action, Action);
            writer.WritePropertyName(PropName_Snippets);
            // The key has already been written, so DataSecuritySnippetArraySerializeHandler must
            // emit exactly one JSON value, an array or null, to keep the object well formed.
            DataSecuritySnippetArraySerializeHandler(writer, value.Snippets);
            writer.WriteString(PropName_PolicyName, value.PolicyName);
            writer.WriteString(PropName_PeripheralName, value.PeripheralName);
            writer.WritePropertyName(PropName_PeripheralType);
            // PeripheralType and PolicyType are nullable and use the Nullable type infos. An
            // absent value is therefore written as null rather than as some enum member.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.PeripheralType, NullablePeripheralType);
            writer.WritePropertyName(PropName_PolicyType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.PolicyType, NullableEndpointPolicyType);
            writer.WriteString(PropName_SupportUrl, value.SupportUrl);
            writer.WriteString(PropName_Template, value.Template);
            writer.WritePropertyName(PropName_ExemptionRequests);
            // The three user-action settings share the UserAction type info, so any change in how
            // UserAction is written affects all three keys together.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExemptionRequests, UserAction);
            writer.WritePropertyName(PropName_FeedbackOnBlock);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FeedbackOnBlock, UserAction);
            writer.WritePropertyName(PropName_FeedbackOnAlert);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FeedbackOnAlert, UserAction);
            writer.WriteString(PropName_Feedback, value.Feedback);
            writer.WritePropertyName(PropName_FeedbackStatus);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FeedbackStatus, FeedbackStatus);
            writer.WritePropertyName(PropName_ExemptionStatus);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExemptionStatus, ExemptionStatus);
            writer.WritePropertyName(PropName_ExemptionExpiry);
            // ExemptionExpiry is nullable and goes through NullableDateTime. An unset expiry
            // becomes null, while a set one is written by the DateTime converter that info wraps.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExemptionExpiry, NullableDateTime);
            // Closes the object opened above; every WriteStartObject needs this matching end for
            // the writer to accept further values.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the notification constructor's 27 parameters for reading. Position is the
        /// index into the argument array handed to the object creator, so entries must follow the
        /// constructor's own order. Here supportUrl and template sit before policyName, unlike the
        /// write order. HasDefaultValue is false on every entry, so no parameter is treated as
        /// optional. DefaultValue holds null for reference and nullable types and a named member
        /// for each enum.
        /// </summary>
        private static JsonParameterInfoValues[] DataSecurityIncidentNotificationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // The parameter Name is matched to a property of the same name, and that
                // property's JSON value fills argument Position 0.
                Name = @"subTenantId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"uuid",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"tsgId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"product",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.Product),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.Product.InlineDlp,
            },
            new JsonParameterInfoValues
            {
                Name = @"title",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"disposition",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.Disposition),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.Disposition.Unsatisfied,
            },
            new JsonParameterInfoValues
            {
                Name = @"incidentId",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"timestamp",
                ParameterType = typeof(global::System.DateTime),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = default(global::System.DateTime),
            },
            new JsonParameterInfoValues
            {
                Name = @"userId",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"applicationName",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"filename",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"direction",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.Direction),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.Direction.Up,
            },
            new JsonParameterInfoValues
            {
                Name = @"action",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.Action),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.Action.Alert,
            },
            new JsonParameterInfoValues
            {
                Name = @"snippets",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet[]),
                Position = 13,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"supportUrl",
                ParameterType = typeof(string),
                Position = 14,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"template",
                ParameterType = typeof(string),
                Position = 15,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"policyName",
                ParameterType = typeof(string),
                Position = 16,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"peripheralName",
                ParameterType = typeof(string),
                Position = 17,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"peripheralType",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.PeripheralType?),
                Position = 18,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"policyType",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.EndpointPolicyType?),
                Position = 19,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"exemptionRequests",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.UserAction),
                Position = 20,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.UserAction.None,
            },
            new JsonParameterInfoValues
            {
                Name = @"feedbackOnBlock",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.UserAction),
                Position = 21,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.UserAction.None,
            },
            new JsonParameterInfoValues
            {
                Name = @"feedbackOnAlert",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.UserAction),
                Position = 22,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.UserAction.None,
            },
            new JsonParameterInfoValues
            {
                Name = @"feedback",
                ParameterType = typeof(string),
                Position = 23,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                Name = @"feedbackStatus",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.FeedbackStatus),
                Position = 24,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.FeedbackStatus.NotApplicable,
            },
            new JsonParameterInfoValues
            {
                Name = @"exemptionStatus",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.ExemptionStatus),
                Position = 25,
                HasDefaultValue = false,
                DefaultValue = BelneVan.Adem.Agents.DataSecurity.Models.ExemptionStatus.NotApplicable,
            },
            new JsonParameterInfoValues
            {
                Name = @"exemptionExpiry",
                ParameterType = typeof(global::System.DateTime?),
                Position = 26,
                HasDefaultValue = false,
                DefaultValue = null,
            },
        };

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> instance for <typeparamref name="T"/>[].
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]> DataSecurityIncidentNotificationArray
        {
            // Reads the cached field first. Only when the field is null does it ask
            // Options.GetTypeInfo for DataSecurityIncidentNotification[] and store the cast result
            // through ??=. Later reads skip the lookup, and the cast expects the options to return
            // the generic info for exactly that type.
            get => _DataSecurityIncidentNotificationArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]));
        }

        /// <summary>
        /// Builds the metadata for an array of notifications. When the options already provide a
        /// converter for the array type, that info is used as is. Otherwise array metadata is
        /// assembled around the serialize handler below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]> Create_DataSecurityIncidentNotificationArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // On success jsonTypeInfo comes back filled and the branch is skipped. Both paths meet
            // at the OriginatingResolver assignment.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]>(options, out JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]> jsonTypeInfo))
            {
                // No object creator is set; the serialize handler is the only custom piece
                // attached to the array metadata.
                JsonCollectionInfoValues<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = DataSecurityIncidentNotificationArraySerializeHandler,
                };

                // CreateArrayInfo joins the options and the handler into array metadata. The
                // element type's info is resolved through the same options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                // A null NumberHandling sets no override for this type, so the options' own number
                // handling applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, including the converter path, so the info records this context as
            // the resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the array as a JSON array by passing each element, in index order, to the
        /// single-notification handler. A null array becomes null and an empty one becomes []. For
        /// example, an array of two where the second entry is null writes [{...},null].
        /// </summary>
        private void DataSecurityIncidentNotificationArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecurityIncidentNotification[] value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                // Elements are written by a direct call to the object handler, not through
                // JsonSerializer. The options are not consulted per element, so a converter
                // registered there for the element type is not used here.
                DataSecurityIncidentNotificationSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> instance for <typeparamref name="T"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet> DataSecuritySnippet
        {
            // Uses the same lazy caching as the notification array, written as ?? with an
            // assignment. The field is filled on the first read and returned as is afterwards.
            get => _DataSecuritySnippet ?? (_DataSecuritySnippet = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet)));
        }

        /// <summary>
        /// Builds the snippet metadata. Reading goes through the four-argument constructor: the
        /// creator lambda casts args[0] to ConfidenceLevel and args[1] to args[3] to string. This
        /// works only while DataSecuritySnippetCtorParamInit gives those positions the same types.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet> Create_DataSecuritySnippet(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter supplied by the options takes precedence over the metadata built in this
            // block.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet>(options, out JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet> jsonTypeInfo))
            {
                // The property initializer captures options, so the property infos are created
                // against the same options as this type info and only when the library asks for
                // them.
                JsonObjectInfoValues<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet((global::BelneVan.Adem.Agents.DataSecurity.Models.ConfidenceLevel)args[0], (string)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => DataSecuritySnippetPropInit(options),
                    ConstructorParameterMetadataInitializer = DataSecuritySnippetCtorParamInit,
                    SerializeHandler = DataSecuritySnippetSerializeHandler
                };

                // CreateObjectInfo combines the creator, the property and parameter initializers
                // and the serialize handler into one JsonTypeInfo.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns metadata for the snippet's four public properties, ConfidenceLevel, Left,
        /// Detection and Right, in slots 0 to 3. Each getter reads the instance. Each setter
        /// throws, because the properties are init-only and values arrive on read only through the
        /// constructor.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DataSecuritySnippetPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of property entries filled below; adding a
            // property means raising it and filling the new slot.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // Converter is null, so ConfidenceLevel uses whatever converter the options resolve
            // for its enum type.
            JsonPropertyInfoValues<global::BelneVan.Adem.Agents.DataSecurity.Models.ConfidenceLevel> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet)obj).ConfidenceLevel,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConfidenceLevel",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.ConfidenceLevel>(options, info0);

            // JsonPropertyName is null, so the JSON key comes from PropertyName shaped by the
            // options' naming policy. "Left" stays as is with no policy and becomes "left" under
            // camel case.
            JsonPropertyInfoValues<global::System.String> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet)obj).Left,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Left",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);

            JsonPropertyInfoValues<global::System.String> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet)obj).Detection,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Detection",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);

            // Right follows the same pattern as Left and Detection: a getter that reads the string
            // and a setter that refuses writes.
            JsonPropertyInfoValues<global::System.String> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet),
                Converter = null,
                Getter = static obj => ((global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet)obj).Right,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Right",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);

            // All four slots are filled at this point; a null slot would break the object metadata
            // built from this array.
            return properties;
        }

        /// <summary>
        /// Writes one snippet as an object with four keys. The confidence level goes through its
        /// type info, and the three strings go through WriteString, where a null string becomes
        /// JSON null. A null snippet is written as null.
        /// </summary>
        private void DataSecuritySnippetSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_ConfidenceLevel);
            // The enum goes through the ConfidenceLevel type info, so its converter decides
            // whether a name or a number is written.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ConfidenceLevel, ConfidenceLevel);
            writer.WriteString(PropName_Left, value.Left);
            writer.WriteString(PropName_Detection, value.Detection);
            writer.WriteString(PropName_Right, value.Right);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter table for the snippet constructor. Positions 0 to 3 are the indexes the
        /// creator lambda reads, so reordering entries without changing the lambda would pass
        /// values to the wrong arguments. HasDefaultValue is false on all four, so none is
        /// optional.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DataSecuritySnippetCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // confidenceLevel pairs with the ConfidenceLevel property, so the value read for
                // that key becomes the first constructor argument.
                Name = "confidenceLevel",
                ParameterType = typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.ConfidenceLevel),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = global::BelneVan.Adem.Agents.DataSecurity.Models.ConfidenceLevel.Low
            },
            new()
            {
                Name = "left",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "detection",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "right",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> instance for <typeparamref name="T"/>[].
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet[]> DataSecuritySnippetArray
        {
            // Caches the metadata for snippet arrays on first read, using the same null check and
            // assignment as the single-snippet property.
            get => _DataSecuritySnippetArray ?? (_DataSecuritySnippetArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet[]>)Options.GetTypeInfo(typeof(global::BelneVan.Adem.Agents.DataSecurity.Models.DataSecuritySnippet[])));
        }
    }
}
#nullable restore
