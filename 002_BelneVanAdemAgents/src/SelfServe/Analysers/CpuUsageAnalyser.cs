/*
 * Classifies each sample's CPU load as high or normal against the configured threshold and stores
 * the result in the snapshot's CPU measurement. Later it reads that stored level back to decide
 * whether to build a high CPU incident. Instances come only from Create, which supplies a logger
 * for this type.
 */
using Microsoft.Extensions.Logging;

using BelneVan.Adem.Agents.SelfServe.Analytics;
using static BelneVan.Adem.Agents.SelfServe.Analytics.IncidentBuilder;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed class CpuUsageAnalyser : Analyser
{
    public override string Name => "CpuUsageAnalyser";

    public override bool IsNotificationEnabled => configuration.NotificationsEnabled;
    public override TimeSpan NotificationInterval => configuration.NotificationInterval;

    public override AnalyticNotificationType NotificationType =>
        AnalyticNotificationType.CpuUsage;

    /// <summary>
    /// Lists the combined CPU-and-memory type alongside its own, unlike the base default of a
    /// single type.
    /// </summary>
    public override AnalyticNotificationType[] RelatedNotificationTypes => [
        AnalyticNotificationType.CpuUsage,
        AnalyticNotificationType.CpuAndMemoryUsage
    ];

    public static CpuUsageAnalyser Create(
        ILoggerFactory loggerFactory,
        UsageAnalyserConfiguration configuration)
    {
        return new CpuUsageAnalyser(loggerFactory.CreateLogger<CpuUsageAnalyser>(), configuration);
    }

    private CpuUsageAnalyser(
        ILogger logger,
        UsageAnalyserConfiguration configuration) : base(logger)
    {
        this.configuration = configuration;
    }

    protected override AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement)
    {
        UsageLevelType cpuUsageLevel = DetermineUsageLevel(sample.CpuLoad);

        // Returns a copy of the snapshot with only the CPU measurement replaced, leaving the other
        // fields unchanged.
        return measurement with
        {
            CpuUsageMeasurement = new UsageMeasurement(cpuUsageLevel, sample.CpuLoad,
                configuration.HighUsageThreshold)
        };
    }

    protected override string? GenerateIncidentJson(
        AnalyticMeasurementSnapshot measurement,
        IncidentConfig incidentConfig)
    {
        // Disabled notifications short-circuit before the level is read, so no incident is built
        // whatever the load.
        if (!configuration.NotificationsEnabled)
        {
            Logger.LogDebug("{name} notifications disabled, skipping incident check", Name);
            return null;
        }

        Logger.LogDebug("{name} evaluating CPU: {cpu}% (threshold: {threshold}%, level: {level})",
            Name,
            measurement.CpuUsageMeasurement.Usage,
            configuration.HighUsageThreshold,
            measurement.CpuUsageMeasurement.Level);

        // The level comes from the snapshot as DoMeasure recorded it and is not recomputed from
        // the current threshold.
        if (measurement.CpuUsageMeasurement.Level == UsageLevelType.High)
        {
            Logger.LogInformation("{name} raising high CPU incident: {cpuPercent}% (threshold: {threshold}%)",
                Name,
                measurement.CpuUsageMeasurement.Usage,
                configuration.HighUsageThreshold);

            return IncidentBuilder.BuildHighCpuIncident(measurement, incidentConfig, configuration.HighUsageThreshold);
        }

        return null;
    }

    private UsageLevelType DetermineUsageLevel(int cpuLoad)
    {
        // With a threshold of 80, a load of 81 is high while exactly 80 is normal, since the
        // comparison is strictly greater.
        return cpuLoad > configuration.HighUsageThreshold
            ? UsageLevelType.High
            : UsageLevelType.Normal;
    }

    private readonly UsageAnalyserConfiguration configuration;
}
