/*
 * Detects internet drops by comparing each measurement with the one before it in the data store.
 * DoMeasure copies the sample's internet state into the snapshot, and GenerateIncidentJson later
 * reads back the last stored snapshot up to the current timestamp. An incident is built only when
 * the internet went from Connected to Disconnected and Wi-Fi did not also drop. Before building
 * it, the code checks the tunnel and logon state through the properties object that the
 * constructor creates once and every later check shares.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public sealed class InternetConnectionAnalyser : DataStoreAnalyser
{
    /// <inheritdoc cref="ILoggerFactory"/>
    /// <inheritdoc cref="ConnectionAnalyserConfiguration"/>
    /// <inheritdoc cref="DataStore"/>
    /// <inheritdoc cref="ISelfServeProperties"/>
    public static InternetConnectionAnalyser Create(
        ILoggerFactory loggerFactory,
        ConnectionAnalyserConfiguration configuration,
        Func<DataStore> dataStoreFactory,
        Func<ISelfServeProperties> regStoreFactory)
    {
        return new InternetConnectionAnalyser(loggerFactory.CreateLogger<InternetConnectionAnalyser>(), configuration, dataStoreFactory, regStoreFactory);
    }
    
    private readonly ConnectionAnalyserConfiguration configuration;

    private readonly ISelfServeProperties regStore;

    /// <inheritdoc cref="ILogger" />
    /// <inheritdoc cref="ConnectionAnalyserConfiguration" />
    /// <inheritdoc cref="DataStore" />
    /// <inheritdoc cref="ISelfServeProperties" />
    private InternetConnectionAnalyser(ILogger logger, ConnectionAnalyserConfiguration configuration, Func<DataStore> dataStoreFactory, Func<ISelfServeProperties> regStoreFactory) : base(logger, dataStoreFactory)
    {
        this.configuration = configuration;
        // The factory is invoked only here, so all incident checks read through this one instance.
        this.regStore = regStoreFactory();
    }

    /// <inheritdoc />
    public override string Name { get => nameof(InternetConnectionAnalyser); }

    /// <inheritdoc />
    public override AnalyticNotificationType NotificationType { get => AnalyticNotificationType.InternetConnection; }

    /// <inheritdoc />
    protected override AnalyticMeasurementSnapshot DoMeasure(AnalyticSample sample, AnalyticMeasurementSnapshot measurement)
    {
        // The with expression copies the snapshot and replaces only the internet state, leaving
        // every other field as it was passed in.
        return measurement with
        {
            InternetConnectionState = sample.InternetConnectionState,
        };
    }

    /// <inheritdoc />
    public override bool IsNotificationEnabled
    {
        get => configuration.NotificationsEnabled;
    }

    /// <inheritdoc />
    public override TimeSpan NotificationInterval
    {
        get => configuration.NotificationInterval;
    }

    /// <inheritdoc />
    protected override string? GenerateIncidentJson(AnalyticMeasurementSnapshot measurement, IncidentBuilder.IncidentConfig incidentConfig)
    {
        // When notifications are disabled, this returns null before the data store is read.
        if (!configuration.NotificationsEnabled)
        {
            Logger.LogDebug("{name} notifications disabled, skipping incident check", Name);
            return null;
        }

        var previous = GetPreviousMeasurement(measurement.Timestamp);

        // If there is no previous measurement, its state counts as Unavailable, so the first
        // measurement can never look like a drop.
        var previousInternetState = previous?.InternetConnectionState ?? ConnectionStateType.Unavailable;
        var previousWifiState = previous?.WifiConnectionState ?? ConnectionStateType.Unavailable;

        // Only an exact Connected to Disconnected change counts; for example, Unavailable to
        // Disconnected or Connected to Unavailable gives false.
        var internetDownMetadata = previousInternetState == ConnectionStateType.Connected && measurement.InternetConnectionState == ConnectionStateType.Disconnected;
        // Wi-Fi counts as down on any change away from Connected, for example Connected to
        // Unavailable; an internet loss that comes with a Wi-Fi loss raises no incident here.
        var wifiDownMetadata = previousWifiState == ConnectionStateType.Connected && measurement.WifiConnectionState != ConnectionStateType.Connected;

        Logger.LogDebug("{name} evaluating Internet connection: current={current}, previous={previous}, internetDisconnected={internetDisconnected}, wifiDisconnected={wifiDisconnected}", Name, measurement.InternetConnectionState, previousInternetState, internetDownMetadata, wifiDownMetadata);

        if (internetDownMetadata && !wifiDownMetadata)
        {
            var tunnelStatus = regStore.GlobalProtect.TunnelStatus;

            // Any tunnel status other than Disconnected suppresses the incident and is logged as a
            // connecting state.
            if (regStore.GlobalProtect.TunnelStatus != IGlobalProtectProperties.TunnelStatusType.Disconnected)
            {
                Logger.LogInformation("Internet is disconnected but GP's tunnel-status[{tunnelStatus}] isn't disconnected -- will treat this as connecting state.", tunnelStatus);
                return null;
            }

            // A LogonState of 4 also suppresses the incident, as the log message states.
            if (regStore.PreLogonState.LogonState == 4)
            {
                Logger.LogInformation("Internet is disconnected but GP's LogonState is 4 -- will treat this as connecting state.");
                return null;
            }

            Logger.LogInformation("{name} raising internet disconnected incident", Name);
            
            return IncidentBuilder.BuildInternetDisconnectedIncident(measurement, incidentConfig);
        }

        return null;
    }

    private AnalyticMeasurementSnapshot? GetPreviousMeasurement(DateTime timestamp)
    {
        var from = DateTime.MinValue.ToUniversalTime();
        var to = timestamp;

        // The range runs from the earliest representable time up to the given timestamp.
        var measurements = ReadMeasurements(from, to);
        if (measurements is null)
        {
            return null;
        }

        // Returns the last element ReadMeasurements yields, or null when the result is null or
        // empty.
        return measurements.LastOrDefault();
    }
}
