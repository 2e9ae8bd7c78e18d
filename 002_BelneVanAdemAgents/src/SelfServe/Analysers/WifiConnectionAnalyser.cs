/*
 * Records each sample's Wi-Fi state on the snapshot and raises a disconnection incident only on a
 * transition: Wi-Fi and internet both Disconnected now, while the last stored measurement had
 * Wi-Fi Connected. It derives from DataStoreAnalyser, whose ReadMeasurements supplies that earlier
 * snapshot. As a result, a disconnection that continues across samples raises only once, on the
 * sample where it begins.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using static BelneVan.Adem.Agents.SelfServe.Analytics.IncidentBuilder;
using BelneVan.Adem.Agents.SelfServe.Models;
using System.Linq;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed class WifiConnectionAnalyser : DataStoreAnalyser
{
    public static WifiConnectionAnalyser Create(ILoggerFactory loggerFactory, ConnectionAnalyserConfiguration configuration, Func<DataStore> dataStoreFactory) =>
        new(loggerFactory.CreateLogger<WifiConnectionAnalyser>(), configuration, dataStoreFactory);

    public override bool IsNotificationEnabled => configuration.NotificationsEnabled;

    public override TimeSpan NotificationInterval => configuration.NotificationInterval;

    public override AnalyticNotificationType NotificationType => AnalyticNotificationType.WifiConnection;

    public override string Name => "WifiConnectionAnalyser";

    private readonly ConnectionAnalyserConfiguration configuration;

    private WifiConnectionAnalyser(ILogger logger, ConnectionAnalyserConfiguration configuration, Func<DataStore> dataStoreFactory) : base(logger, dataStoreFactory) => this.configuration = configuration;

    protected override AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement) => measurement with
    {
        WifiConnectionState = sample.WifiConnectionState
    };

    protected override string? GenerateIncidentJson(AnalyticMeasurementSnapshot measurement, IncidentConfig incidentConfig)
    {
        if (!configuration.NotificationsEnabled)
        {
            Logger.LogDebug("{name} notifications disabled, skipping incident check", Name);
            return null;
        }
        else
        {
            // Reads every stored measurement from the earliest date up to this snapshot's
            // timestamp, so each check covers the full history.
            var previousMeasurement = GetPreviousMeasurement(measurement.Timestamp);
            // With no earlier measurement the previous state counts as Unavailable, so the very
            // first measurement can never raise an incident.
            var previousWifiConnectionState = previousMeasurement?.WifiConnectionState ?? ConnectionStateType.Unavailable;

            Logger.LogDebug("{name} evaluating WiFi connection: current={current}, previous={previous}, internet={internet}", Name,
                measurement.WifiConnectionState, previousWifiConnectionState, measurement.InternetConnectionState);

            // Example: the previous Wi-Fi state was Connected, and now Wi-Fi and internet are both
            // Disconnected, so an incident is raised. If the internet is still Connected, for
            // instance over another link, nothing is raised.
            if (measurement.WifiConnectionState == ConnectionStateType.Disconnected &&
                measurement.InternetConnectionState == ConnectionStateType.Disconnected &&
                previousWifiConnectionState == ConnectionStateType.Connected)

            {
                Logger.LogInformation("{name} raising WiFi disconnected incident", Name);
                return IncidentBuilder.BuildWifiDisconnectedIncident(measurement, incidentConfig);
            }

            return null;
        }
    }

    private AnalyticMeasurementSnapshot? GetPreviousMeasurement(DateTime timestamp)
    {
        var fromTimestamp = DateTime.MinValue.ToUniversalTime();
        var toTimestamp = timestamp;

        var measurements = ReadMeasurements(fromTimestamp, toTimestamp);
        // Both a null result and an empty sequence yield null, which the caller treats as having
        // no previous measurement.
        return measurements?.LastOrDefault();
    }
}
