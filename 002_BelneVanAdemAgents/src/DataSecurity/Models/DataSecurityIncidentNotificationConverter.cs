/*
 * Reads a data-security incident notification from JSON through System.Text.Json by buffering the
 * current JSON value and handing its raw text to
 * DataSecurityIncidentNotification.FromProtobufJson; writing is not supported.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.DataSecurity.Models;

public class DataSecurityIncidentNotificationConverter : JsonConverter<DataSecurityIncidentNotification>
{
    public override DataSecurityIncidentNotification? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;
        
        // The raw text is taken while the JsonDocument is still alive, and the returned string
        // stays usable after the using disposes it.
        return DataSecurityIncidentNotification.FromProtobufJson(root.GetRawText());
    }
    
    public override void Write(Utf8JsonWriter writer, DataSecurityIncidentNotification notification, JsonSerializerOptions options)
    {
        // Any attempt to serialize a notification with this converter throws.
        throw new NotSupportedException();
    }
}
