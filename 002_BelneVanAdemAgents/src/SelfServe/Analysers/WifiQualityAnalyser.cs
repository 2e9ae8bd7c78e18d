/*
 * Turns each sample's wireless quality figure into a quality level and records it, with the SSID
 * and the configured thresholds, in the measurement snapshot. Later, when an incident is checked,
 * the snapshot's quality is compared with the notification threshold. When quality is low, a
 * measurement read from the data store within the SSID change window decides between the plain
 * degradation incident and the SSID change variant. All thresholds and intervals come from one
 * configuration record, which can be sanitised first.
 */
using System;
using System.Linq;

using Microsoft.Extensions.Logging;

using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed class WifiQualityAnalyser : DataStoreAnalyser
{
    /// <summary>
    /// Holds every threshold and interval; both measuring and incident checks read it, so changing
    /// it changes level bands and alerting together.
    /// </summary>
    private readonly WifiQualityAnalyserConfiguration configuration;

    /// <summary>
    /// Builds a logger typed to this analyser and passes the data store factory to the base class,
    /// which reads stored measurements through it.
    /// </summary>
    public static WifiQualityAnalyser Create(ILoggerFactory loggerFactory, WifiQualityAnalyserConfiguration configuration, Func<DataStore> dataStoreFactory)
    {
        return new WifiQualityAnalyser(loggerFactory.CreateLogger<WifiQualityAnalyser>(), configuration, dataStoreFactory);
    }

    public override bool IsNotificationEnabled => this.configuration.NotificationsEnabled;
    public override TimeSpan NotificationInterval => this.configuration.NotificationInterval;
    public override AnalyticNotificationType NotificationType => AnalyticNotificationType.WifiQuality;
    public override string Name => nameof(WifiQualityAnalyser);

    private WifiQualityAnalyser(ILogger logger, WifiQualityAnalyserConfiguration configuration, Func<DataStore> dataStoreFactory)
        : base(logger, dataStoreFactory)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Copies the snapshot with only its WiFi part replaced, storing the raw quality next to the
    /// derived level, the notification threshold and the SSID change window in force at measurement
    /// time.
    /// </summary>
    protected override AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement)
    {
        var qualityLevel = this.DetermineQualityLevel(sample.WifiQuality);

        return measurement with
        {
            WifiQualityMeasurement = new WifiQualityMeasurement(
                ssid: sample.Ssid,
                level: qualityLevel,
                quality: sample.WifiQuality,
                threshold: this.configuration.NotificationThreshold,
                ssidChangeWindow: this.configuration.SsidChangeWindow)
        };
    }
    
    /// <summary>
    /// Returns null for no incident, so disabled notifications, a state other than Connected and
    /// quality at or above the threshold all yield nothing.
    /// </summary>
    protected override string? GenerateIncidentJson(AnalyticMeasurementSnapshot measurement, IncidentBuilder.IncidentConfig incidentConfig)
    {
        if (!this.configuration.NotificationsEnabled)
        {
            this.Logger.LogDebug("{name} notifications disabled, skipping incident check", this.Name);
            return null;
        }

        if (measurement.WifiConnectionState != ConnectionStateType.Connected)
        {
            this.Logger.LogDebug("{name} WiFi not connected (state: {state}), skipping quality check", this.Name, measurement.WifiConnectionState);
            return null;
        }

        this.Logger.LogDebug("{name} evaluating WiFi quality: {quality}% (threshold: {threshold}%)", this.Name, measurement.WifiQualityMeasurement.Quality, this.configuration.NotificationThreshold);

        // The comparison is strict: with threshold 50, quality 50 raises nothing and 49 raises an
        // incident.
        if (measurement.WifiQualityMeasurement.Quality < this.configuration.NotificationThreshold)
        {
            // The reference is read only after quality is known to be low, so the data store is
            // not queried for healthy samples.
            var oldMeasurement = this.GetReferenceMeasurement(measurement.Timestamp);
            // Both SSIDs must be non-empty, so an unknown network name never counts as a change.
            if (oldMeasurement != null && !String.IsNullOrEmpty(measurement.WifiQualityMeasurement.Ssid) && !String.IsNullOrEmpty(oldMeasurement?.WifiQualityMeasurement.Ssid))
            {
                if (oldMeasurement?.WifiQualityMeasurement.Ssid != measurement.WifiQualityMeasurement.Ssid)
                {
                    // The SSID change variant needs the earlier network to have been at or above
                    // the threshold; a change between two weak networks falls through to the plain
                    // incident.
                    if (oldMeasurement?.WifiQualityMeasurement.Quality >= this.configuration.NotificationThreshold)
                    {
                        this.Logger.LogInformation("{name} raising WiFi signal degradation (SSID change) incident: current SSID={currentSsid}, previous SSID={previousSsid}, quality={quality}%", this.Name, measurement.WifiQualityMeasurement.Ssid, oldMeasurement?.WifiQualityMeasurement.Ssid, measurement.WifiQualityMeasurement.Quality);
                        return IncidentBuilder.BuildWifiSignalDegradationSsidChangeIncident(measurement, oldMeasurement, incidentConfig, this.configuration.NotificationThreshold);
                    }
                }
            }

            // Reached when there is no usable reference, the SSID is unchanged or the earlier
            // quality was also low.
            this.Logger.LogInformation("{name} raising WiFi signal degradation incident: quality={quality}% (threshold: {threshold}%)", this.Name, measurement.WifiQualityMeasurement.Quality, this.configuration.NotificationThreshold);
            return IncidentBuilder.BuildWifiSignalDegradationIncident(measurement, incidentConfig, this.configuration.NotificationThreshold);
        }
        
        return null;
    }
    
    /// <summary>
    /// Checks the bands from lowest to highest and returns the first one whose upper bound exceeds
    /// the quality; with the defaults 49 gives Poor, 50 to 69 Fair, 70 to 99 Good, and 100 or more
    /// Excellent.
    /// </summary>
    private QualityLevelType DetermineQualityLevel(int quality)
    {
        if (quality < this.configuration.PoorQualityThreshold)
            return QualityLevelType.Poor;
        if (quality < this.configuration.FairQualityThreshold)
            return QualityLevelType.Fair;
        if (quality < this.configuration.GoodQualityThreshold)
            return QualityLevelType.Good;
        return QualityLevelType.Excellent;
    }

    /// <summary>
    /// Reads stored measurements from the SSID change window before the given time up to that time,
    /// and uses the first one returned as the comparison point.
    /// </summary>
    private AnalyticMeasurementSnapshot? GetReferenceMeasurement(DateTime date)
    {
        var start = date - this.configuration.SsidChangeWindow;
        var oldMeasurements = this.ReadMeasurements(start, date);
        // Both a null result and an empty sequence lead to null, so the caller treats both as
        // having no reference.
        if (oldMeasurements == null)
        {
            return null;
        }

        return oldMeasurements.FirstOrDefault();
    }
}

/// <summary>
/// Uses init-only properties, so a settings copy can be made with a with-expression as well as
/// through the constructor.
/// </summary>
public sealed record WifiQualityAnalyserConfiguration
{
    public bool NotificationsEnabled { get; init; }
    public TimeSpan NotificationInterval { get; init; }
    public TimeSpan SsidChangeWindow { get; init; }
    public int PoorQualityThreshold { get; init; }
    public int FairQualityThreshold { get; init; }
    public int GoodQualityThreshold { get; init; }
    public int NotificationThreshold { get; init; }
    
    public WifiQualityAnalyserConfiguration(bool notificationsEnabled, TimeSpan notificationInterval, TimeSpan ssidChangeWindow, int poorQualityThreshold, int fairQualityThreshold, int goodQualityThreshold, int notificationThreshold)
    {
        this.NotificationsEnabled = notificationsEnabled;
        this.NotificationInterval = notificationInterval;
        this.SsidChangeWindow = ssidChangeWindow;
        this.PoorQualityThreshold = poorQualityThreshold;
        this.FairQualityThreshold = fairQualityThreshold;
        this.GoodQualityThreshold = goodQualityThreshold;
        this.NotificationThreshold = notificationThreshold;
    }

    /// <summary>
    /// Notifications are off by default, and the notification threshold equals the Poor band's
    /// bound, so only Poor readings alert.
    /// </summary>
    public static readonly WifiQualityAnalyserConfiguration Default = new WifiQualityAnalyserConfiguration(
        notificationsEnabled: false,
        notificationInterval: TimeSpan.FromMinutes(30),
        ssidChangeWindow: TimeSpan.FromMinutes(15),
        poorQualityThreshold: 50,
        fairQualityThreshold: 70,
        goodQualityThreshold: 100,
        notificationThreshold: 50
    );

    /// <summary>
    /// Returns a new copy in which every interval or threshold that is zero or negative takes its
    /// Default value; for example, a Fair threshold of 0 becomes 70, while the enabled flag is kept
    /// unchanged.
    /// </summary>
    public WifiQualityAnalyserConfiguration Sanitised()
    {
        return new WifiQualityAnalyserConfiguration(
            notificationsEnabled: NotificationsEnabled,
            notificationInterval: NotificationInterval <= TimeSpan.Zero ? Default.NotificationInterval : NotificationInterval,
            ssidChangeWindow: SsidChangeWindow <= TimeSpan.Zero ? Default.SsidChangeWindow : SsidChangeWindow,
            poorQualityThreshold: PoorQualityThreshold <= 0 ? Default.PoorQualityThreshold : PoorQualityThreshold,
            fairQualityThreshold: FairQualityThreshold <= 0 ? Default.FairQualityThreshold : FairQualityThreshold,
            goodQualityThreshold: GoodQualityThreshold <= 0 ? Default.GoodQualityThreshold : GoodQualityThreshold,
            notificationThreshold: NotificationThreshold <= 0 ? Default.NotificationThreshold : NotificationThreshold);
    }
}
