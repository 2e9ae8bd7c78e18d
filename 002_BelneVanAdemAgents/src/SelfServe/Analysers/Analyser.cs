/*
 * Defines the common shape of an analyser: Measure passes a sample and the running snapshot to the
 * subclass's DoMeasure and returns the updated snapshot, and RaiseIncident asks
 * GenerateIncidentJson for incident JSON, where null means there is nothing to report. Both wrap
 * any subclass exception in one naming the concrete analyser type, keeping the original as the
 * inner exception.
 */
using BelneVan.Adem.Agents.SelfServe.Analytics;
using static BelneVan.Adem.Agents.SelfServe.Analytics.IncidentBuilder;
using BelneVan.Adem.Agents.SelfServe.Models;

using Microsoft.Extensions.Logging;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public abstract class Analyser
{
    public abstract string Name { get; }

    /// <summary>
    /// By default an analyser relates only to its own notification type; subclasses that also cover
    /// combined types override this.
    /// </summary>
    public virtual AnalyticNotificationType[] RelatedNotificationTypes => [ NotificationType ];

    public abstract bool IsNotificationEnabled { get; }
    public abstract TimeSpan NotificationInterval { get; }
    public abstract AnalyticNotificationType NotificationType { get; }

    protected Analyser(ILogger logger)
    {
        Logger = logger;
    }

    public AnalyticMeasurementSnapshot Measure(AnalyticSample sample,
        AnalyticMeasurementSnapshot measurement)
    {
        try
        {
            return DoMeasure(sample, measurement);
        }
        catch (Exception ex)
        {
            // GetType gives the concrete subclass, so the message identifies which analyser
            // failed.
            throw new Exception($"Error caught while measuring a sample in analyser '{GetType().Name}'.", ex);
        }
    }

    public string? RaiseIncident(AnalyticMeasurementSnapshot measurement, IncidentConfig incidentConfig)
    {
        try
        {
            return GenerateIncidentJson(measurement, incidentConfig);
        }
        catch(Exception ex)
        {
            throw new Exception($"Error caught while generating incident JSON in analyser '{GetType().Name}'.", ex);
        }
    }

    protected ILogger Logger { get; }

    protected abstract AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample,
        AnalyticMeasurementSnapshot measurement);

    protected abstract string? GenerateIncidentJson(AnalyticMeasurementSnapshot measurement,
        IncidentConfig incidentConfig);
}
