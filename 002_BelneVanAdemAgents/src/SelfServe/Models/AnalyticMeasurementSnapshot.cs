/*
 * Holds one point-in-time set of device health readings: Wi-Fi quality and state, CPU, memory and
 * disk usage, and internet connectivity. Instances are built either through Create, which gives a
 * fixed starting state, or through the constructor, which System.Text.Json uses to read a stored
 * snapshot.
 */
using System.Text.Json.Serialization;

using BelneVan.Adem.Agents.SelfServe.Analysers;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record AnalyticMeasurementSnapshot
{
    /// <summary>
    /// Gives Wi-Fi disconnected with an empty SSID, Poor quality, zero readings and the default
    /// SSID change window. All three usage readings are Normal at zero, and internet is
    /// disconnected.
    /// </summary>
    public static AnalyticMeasurementSnapshot Create(DateTime timestamp)
    {
        return new AnalyticMeasurementSnapshot(timestamp,
            new WifiQualityMeasurement(string.Empty, QualityLevelType.Poor, 0, 0, WifiQualityAnalyserConfiguration.Default.SsidChangeWindow), ConnectionStateType.Disconnected,
            new UsageMeasurement(UsageLevelType.Normal, 0, 0), new UsageMeasurement(UsageLevelType.Normal, 0, 0), new UsageMeasurement(UsageLevelType.Normal, 0, 0),
            ConnectionStateType.Disconnected);
    }

    public DateTime Timestamp { get; init; }

    public WifiQualityMeasurement WifiQualityMeasurement { get; init; }

    public ConnectionStateType WifiConnectionState { get; init; }

    public UsageMeasurement CpuUsageMeasurement { get; init; }

    public UsageMeasurement MemoryUsageMeasurement { get; init; }

    public UsageMeasurement DiskUsageMeasurement { get; init; }

    public ConnectionStateType InternetConnectionState { get; init; }

    /// <summary>
    /// System.Text.Json binds JSON values to these parameters by name, so they must keep matching
    /// the property names.
    /// </summary>
    [JsonConstructor]
    public AnalyticMeasurementSnapshot(DateTime timestamp,
        WifiQualityMeasurement wifiQualityMeasurement,
        ConnectionStateType wifiConnectionState,
        UsageMeasurement cpuUsageMeasurement,
        UsageMeasurement memoryUsageMeasurement,
        UsageMeasurement diskUsageMeasurement,
        ConnectionStateType internetConnectionState)
    {
        this.Timestamp = timestamp;
        this.WifiQualityMeasurement = wifiQualityMeasurement;
        this.WifiConnectionState = wifiConnectionState;
        this.CpuUsageMeasurement = cpuUsageMeasurement;
        this.MemoryUsageMeasurement = memoryUsageMeasurement;
        this.DiskUsageMeasurement = diskUsageMeasurement;
        this.InternetConnectionState = internetConnectionState;
    }
}
