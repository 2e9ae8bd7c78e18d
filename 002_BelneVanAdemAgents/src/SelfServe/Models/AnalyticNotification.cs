/*
 * Immutable record for one analytics notification that compares a measurement with a reference
 * measurement. System.Text.Json deserializes it through the attributed constructor, so the same
 * checks apply to parsed and hand-built instances.
 */
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record AnalyticNotification
{
    [JsonConstructor]
    public AnalyticNotification(
        string uuid,
        DateTime timestamp,
        AnalyticNotificationType type,
        string source,
        string message,
        AnalyticNotificationCategoryType category,
        AnalyticMeasurementSnapshot measurement,
        AnalyticMeasurementSnapshot referenceMeasurement,
        AnalyticNotificationDisposition disposition)
    {
        // A null, empty or whitespace uuid or source throws here. Message and both measurement
        // snapshots are not checked and may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(uuid);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        this.Uuid = uuid;
        this.Timestamp = timestamp;
        this.Type = type;
        this.Source = source;
        this.Message = message;
        this.Category = category;
        this.Measurement = measurement;
        this.ReferenceMeasurement = referenceMeasurement;
        this.Disposition = disposition;
    }

    public string Uuid { get; }

    public DateTime Timestamp { get; }

    public AnalyticNotificationType Type { get; }

    public string Source { get; }

    public string Message { get; }

    public AnalyticNotificationCategoryType Category { get; }

    public AnalyticMeasurementSnapshot Measurement { get; }

    public AnalyticMeasurementSnapshot ReferenceMeasurement { get; }

    /// <summary>
    /// Init makes this the only settable property, so a with-expression can copy a notification
    /// with a new handling state.
    /// </summary>
    public AnalyticNotificationDisposition Disposition { get; init; }
}
