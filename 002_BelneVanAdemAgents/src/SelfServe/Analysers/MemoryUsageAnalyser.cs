/*
 * Turns each sample's memory load into a usage measurement on the shared snapshot and raises a
 * high-memory incident when that measurement is High. DoMeasure must run on a snapshot before
 * GenerateIncidentJson, because the incident check reads the level DoMeasure stored rather than
 * comparing the load again.
 */
using Microsoft.Extensions.Logging;
using static BelneVan.Adem.Agents.SelfServe.Analytics.IncidentBuilder;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analysers
{
    public sealed class MemoryUsageAnalyser : Analyser
    {
        public static MemoryUsageAnalyser Create(ILoggerFactory loggerFactory, UsageAnalyserConfiguration configuration) =>
            new(loggerFactory.CreateLogger<MemoryUsageAnalyser>(), configuration);

        public override bool IsNotificationEnabled => configuration.NotificationsEnabled;

        public override TimeSpan NotificationInterval => configuration.NotificationInterval;

        public override string Name => "MemoryUsageAnalyser";

        public override AnalyticNotificationType NotificationType => AnalyticNotificationType.MemoryUsage;

        /// <summary>
        /// Lists both memory notification types as related to this analyser's own type. A new array
        /// is built on every read.
        /// </summary>
        public override AnalyticNotificationType[] RelatedNotificationTypes => new[]
        {
            AnalyticNotificationType.MemoryUsage,
            AnalyticNotificationType.CpuAndMemoryUsage
        };

        private readonly UsageAnalyserConfiguration configuration;

        private MemoryUsageAnalyser(ILogger<MemoryUsageAnalyser> logger, UsageAnalyserConfiguration configuration) : base(logger) => this.configuration = configuration;

        protected override AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement)
        {
            var level = DetermineUsageLevel(sample.MemoryLoad);

            return measurement with
            {
                MemoryUsageMeasurement = new UsageMeasurement(level, sample.MemoryLoad, configuration.HighUsageThreshold)
            };
        }

        protected override string? GenerateIncidentJson(AnalyticMeasurementSnapshot measurement, IncidentConfig incidentConfig)
        {
            // The flag is checked here as well as being exposed through IsNotificationEnabled, so
            // no incident JSON is built while notifications are off, whoever calls this.
            if (!configuration.NotificationsEnabled)
            {
                Logger.LogDebug("{name} notifications disabled, skipping incident check", Name);
                return null;
            }

            Logger.LogDebug("{name} evaluating Memory: {memory}% (threshold: {threshold}%, level: {level})",
                Name,
                measurement.MemoryUsageMeasurement.Usage,
                configuration.HighUsageThreshold,
                measurement.MemoryUsageMeasurement.Level);
            
            // Relies on the level stored by DoMeasure. If MemoryUsageMeasurement was not filled on
            // this snapshot, whatever the snapshot already held decides the outcome.
            if (measurement.MemoryUsageMeasurement.Level == UsageLevelType.High)
            {
                Logger.LogInformation("{name} raising high memory incident: {memoryPercent}% (threshold: {threshold}%)",
                    Name,
                    measurement.MemoryUsageMeasurement.Usage,
                    configuration.HighUsageThreshold);
                // The configured threshold is passed along with the snapshot and incident settings
                // when the incident is built.
                return IncidentBuilder.BuildHighMemoryIncident(
                    measurement, incidentConfig, configuration.HighUsageThreshold);
            }

            return null;
        }

        /// <summary>
        /// The comparison is strict: with threshold 90, a load of 90 is Normal and 91 is High.
        /// </summary>
        private UsageLevelType DetermineUsageLevel(int memoryLoad)
        {
            if (memoryLoad > configuration.HighUsageThreshold)
                return UsageLevelType.High;

            return UsageLevelType.Normal;
        }
    }
}
