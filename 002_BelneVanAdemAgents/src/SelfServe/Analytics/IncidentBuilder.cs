using System;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using BelneVan.Euc;
using BelneVan.Euc.Adem;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analytics;

public static class IncidentBuilder
{
    public sealed record IncidentConfig(string TsgId, string UserId, string DeviceId, string SubTenantId);

    /// <summary>
    /// Gets the high CPU usage incident as a JSON string.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry that triggered this incident.
    /// <para>
    /// Must provide the CPU metric.
    /// </para>
    /// </param>
    /// <param name="config">
    /// Related configuration elements.
    /// </param>
    /// <param name="threshold">
    /// The CPU usage threshold that was breached.
    /// </param>
    public static string BuildHighCpuIncident(
        AnalyticMeasurementSnapshot measurement,
        IncidentConfig config,
        int threshold)
    {
        var incident = CreateBaseIncident(config, AdemEventType.DeviceHighCpuUsage, measurement.Timestamp, confidence: 80);

        var cpuUsage = measurement.CpuUsageMeasurement?.Usage ?? 0;
        incident.Parameters.Add("cpu_percent", cpuUsage.ToString("F1"));
        incident.Parameters.Add("threshold_percent", threshold.ToString());

        incident.Adem = new AdemIncident
        {
            MetricValue = cpuUsage,
            MetricUnit = "percent",
            ThresholdValue = threshold,
            DeviceHealth = CreateDeviceHealth(measurement),
            RecommendedAction = "Consider closing unused applications or browser tabs to reduce CPU usage",
        };

        var formatter = new JsonFormatter(JsonFormatter.Settings.Default);
        return formatter.Format(incident);
    }

    /// <summary>
    /// Gets the high memory usage incident as a JSON string.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry that triggered this incident.
    /// <para>
    /// Must provide the Memory metric.
    /// </para>
    /// </param>
    /// <param name="config">
    /// Related configuration elements.
    /// </param>
    /// <param name="threshold">
    /// The memory usage threshold that was breached.
    /// </param>
    public static string BuildHighMemoryIncident(
        AnalyticMeasurementSnapshot measurement,
        IncidentConfig config,
        int threshold)
    {
        var incident = CreateBaseIncident(config, AdemEventType.DeviceHighMemoryUsage, measurement.Timestamp, confidence: 80);

        var memoryUsage = measurement.MemoryUsageMeasurement?.Usage ?? 0;
        incident.Parameters.Add("memory_percent", memoryUsage.ToString("F1"));
        incident.Parameters.Add("threshold_percent", threshold.ToString());

        incident.Adem = new AdemIncident
        {
            MetricValue = memoryUsage,
            MetricUnit = "percent",
            ThresholdValue = threshold,
            DeviceHealth = CreateDeviceHealth(measurement),
            RecommendedAction = "Consider closing unused applications or restarting your device to free up memory",
        };

        var formatter = new JsonFormatter(JsonFormatter.Settings.Default);
        return formatter.Format(incident);
    }

    /// <summary>
    /// Gets the wifi-signal-degradation incident as a JSON string.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry that triggered this incident.
    /// <para>
    /// Must provide the wifi-quality metric.
    /// </para>
    /// </param>
    /// <param name="config">
    /// Related configuration elements.
    /// </param>
    /// <param name="threshold">
    /// The wifi signal strength threshold that was breached.
    /// </param>
    public static string BuildWifiSignalDegradationIncident(
        AnalyticMeasurementSnapshot measurement,
        IncidentConfig config,
        int threshold)
    {
        var incident = CreateBaseIncident(config, AdemEventType.DeviceWifiSignalDegradation, measurement.Timestamp, confidence: 70);

        var signalStrength = measurement.WifiQualityMeasurement?.Quality ?? 0;
        var ssid = measurement.WifiQualityMeasurement?.Ssid ?? "Unknown";
        incident.Parameters.Add("signal_strength", signalStrength.ToString());
        incident.Parameters.Add("ssid", ssid);

        incident.Adem = new AdemIncident
        {
            MetricValue = signalStrength,
            MetricUnit = "percent",
            ThresholdValue = threshold,
            NetworkInfo = CreateNetworkInfo(measurement),
            DeviceHealth = CreateDeviceHealth(measurement),
            RecommendedAction =
                "Check your device WiFi. If problems persist, consider switching the network or restarting the router",
        };

        var formatter = new JsonFormatter(JsonFormatter.Settings.Default);
        return formatter.Format(incident);
    }

    /// <summary>
    /// Gets the complete internet disconnection incident as a JSON string.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry that triggered this incident.
    /// <para>
    /// Must provide the wifi-connection-state metric.
    /// </para>
    /// </param>
    /// <param name="config">
    /// Related configuration elements.
    /// </param>
    public static string BuildInternetDisconnectedIncident(
        AnalyticMeasurementSnapshot measurement,
        IncidentConfig config)
    {
        var incident = CreateBaseIncident(config, AdemEventType.DeviceInternetDisconnected, measurement.Timestamp, confidence: 90);

        incident.Adem = new AdemIncident
        {
            NetworkInfo = CreateNetworkInfo(measurement),
            DeviceHealth = CreateDeviceHealth(measurement),
            RecommendedAction = "Please check all your network connections",
        };

        var formatter = new JsonFormatter(JsonFormatter.Settings.Default);
        return formatter.Format(incident);
    }

    /// <summary>
    /// Gets the wifi disconnection incident as a JSON string.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry that triggered this incident.
    /// <para>
    /// Must provide the wifi-connection-state metric.
    /// </para>
    /// </param>
    /// <param name="config">
    /// Related configuration elements.
    /// </param>
    public static string BuildWifiDisconnectedIncident(
        AnalyticMeasurementSnapshot measurement,
        IncidentConfig config)
    {
        var incident = CreateBaseIncident(config, AdemEventType.DeviceWifiDisconnected, measurement.Timestamp, confidence: 90);

        incident.Adem = new AdemIncident
        {
            NetworkInfo = CreateNetworkInfo(measurement),
            DeviceHealth = CreateDeviceHealth(measurement),
            RecommendedAction = "You're not connected to WiFi. Please check your WiFi connection",
        };

        var formatter = new JsonFormatter(JsonFormatter.Settings.Default);
        return formatter.Format(incident);
    }

    /// <summary>
    /// Gets the weak wifi signal incident with SSID change as a JSON string.
    /// </summary>
    /// <param name="measurement">
    /// The analytic-measurement-snapshot entry that triggered this incident.
    /// <para>
    /// Must provide the wifi-quality metric.
    /// </para>
    /// </param>
    /// <param name="referenceMeasurement">
    /// The reference analytic-measurement-snapshot entry.
    /// <para>
    /// Must provide the wifi-quality metric.
    /// </para>
    /// </param>
    /// <param name="config">
    /// Related configuration elements.
    /// </param>
    /// <param name="threshold">
    /// The wifi signal strength threshold that was breached.
    /// </param>
    public static string BuildWifiSignalDegradationSsidChangeIncident(
        AnalyticMeasurementSnapshot measurement,
        AnalyticMeasurementSnapshot referenceMeasurement,
        IncidentConfig config,
        int threshold)
    {
        var incident = CreateBaseIncident(config, AdemEventType.DeviceWifiSignalDegradationSsidChange, measurement.Timestamp, confidence: 70);

        var signalStrength = measurement.WifiQualityMeasurement?.Quality ?? 0;
        var currentSsid = measurement.WifiQualityMeasurement?.Ssid ?? "Unknown";
        var refSsid = referenceMeasurement.WifiQualityMeasurement?.Ssid ?? "Unknown";
        incident.Parameters.Add("signal_strength", signalStrength.ToString());
        incident.Parameters.Add("ssid", currentSsid);
        incident.Parameters.Add("previous_ssid", refSsid);

        incident.Adem = new AdemIncident
        {
            MetricValue = signalStrength,
            MetricUnit = "percent",
            ThresholdValue = threshold,
            NetworkInfo = CreateNetworkInfo(measurement),
            DeviceHealth = CreateDeviceHealth(measurement),
            RecommendedAction = $"The WiFi you are currently connected to, {currentSsid}, has poorer connection quality than your recent WiFi, {refSsid}. This may impact application performance",
        };

        var formatter = new JsonFormatter(JsonFormatter.Settings.Default);
        return formatter.Format(incident);
    }

    #region Utilities

    private static Incident CreateBaseIncident(
        IncidentConfig config,
        AdemEventType eventType,
        DateTime timestamp,
        int confidence)
    {
        var incident = new Incident
        {
            Id = Guid.NewGuid().ToString(),
            TsgId = config.TsgId,
            ProductType = ProductType.AgentPrisma,
            UserId = config.UserId,
            Timestamp = Timestamp.FromDateTime(timestamp.ToUniversalTime()),
            Action = Euc.Action.Allow,
            AdemEventType = eventType,
            Confidence = confidence,
            DeviceId = config.DeviceId,
            TemplateId = string.Empty,
            SubTenantId = config.SubTenantId,
            DisplayIncident = true,
            AckRequired = false,
        };

        return incident;
    }

    private static DeviceHealthInfo CreateDeviceHealth(AnalyticMeasurementSnapshot measurement)
    {
        return new DeviceHealthInfo
        {
            CpuUsagePercent = measurement.CpuUsageMeasurement?.Usage ?? 0,
            MemoryUsagePercent = measurement.MemoryUsageMeasurement?.Usage ?? 0,
            DiskUsagePercent = measurement.DiskUsageMeasurement?.Usage ?? 0,
            BatteryLevelPercent = -1,
            TemperatureCelsius = 0,
            UptimeSeconds = 0,
        };
    }

    private static NetworkInfo CreateNetworkInfo(AnalyticMeasurementSnapshot measurement)
    {
        return new NetworkInfo
        {
            NetworkType = measurement.WifiConnectionState == ConnectionStateType.Connected ? "WiFi" : "Unknown",
            Ssid = measurement.WifiQualityMeasurement?.Ssid ?? string.Empty,
            SignalStrength = measurement.WifiQualityMeasurement?.Quality ?? 0,
            LatencyMs = 0,
            BandwidthMbps = 0,
            PacketLossPercent = 0,
        };
    }

    #endregion
}
