/*
 * Turns each sample's disk load into a usage measurement on the shared snapshot, marking it High
 * only when the load is strictly above the configured threshold. DoMeasure fills the snapshot, and
 * GenerateIncidentJson here always returns null, so disk load is recorded but never produces an
 * incident.
 */
using Microsoft.Extensions.Logging;
using static BelneVan.Adem.Agents.SelfServe.Analytics.IncidentBuilder;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed class DiskUsageAnalyser : Analyser
{
    public static DiskUsageAnalyser Create(ILoggerFactory loggerFactory, UsageAnalyserConfiguration configuration) =>
        new(loggerFactory.CreateLogger<DiskUsageAnalyser>(), configuration);

    public override bool IsNotificationEnabled => configuration.NotificationsEnabled;

    public override TimeSpan NotificationInterval => configuration.NotificationInterval;

    public override string Name => "DiskUsageAnalyser";

    public override AnalyticNotificationType NotificationType => AnalyticNotificationType.CpuUsage;

    private readonly UsageAnalyserConfiguration configuration;

    private DiskUsageAnalyser(ILogger logger, UsageAnalyserConfiguration configuration) : base(logger) => this.configuration = configuration;

    protected override AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement)
    {
        var level = DetermineUsageLevel(sample.DiskLoad);

        // The with expression copies the snapshot, keeping fields set by other analysers and
        // replacing only the disk measurement.
        return measurement with
        {
            DiskUsageMeasurement = new UsageMeasurement(level, sample.DiskLoad, configuration.HighUsageThreshold)
        };
    }

    protected override string? GenerateIncidentJson(AnalyticMeasurementSnapshot measurement, IncidentConfig incidentConfig)
    {
        return null;
    }

    private UsageLevelType DetermineUsageLevel(int diskLoad)
    {
        // The comparison is strict: with threshold 95, a load of 95 is Normal and 96 is High.
        if (diskLoad > configuration.HighUsageThreshold)
            return UsageLevelType.High;

        return UsageLevelType.Normal;
    }
}
