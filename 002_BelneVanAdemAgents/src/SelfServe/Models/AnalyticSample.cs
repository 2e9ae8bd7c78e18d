/*
 * Holds one timed sample of CPU, memory and disk load, the current SSID with its Wi-Fi quality,
 * and the Wi-Fi and internet connection states. The properties have no setters, so
 * System.Text.Json sets them through the marked constructor, and record equality compares all
 * eight values.
 */
using System;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record AnalyticSample
{
    public DateTime Timestamp { get; }
    public int CpuLoad { get; }
    public int MemoryLoad { get; }
    public int DiskLoad { get; }
    public string Ssid { get; }
    public int WifiQuality { get; }
    public ConnectionStateType WifiConnectionState { get; }
    public ConnectionStateType InternetConnectionState { get; }

    /// <summary>
    /// System.Text.Json matches each parameter to the property of the same name, ignoring case, so
    /// renaming only one side stops that value from being bound.
    /// </summary>
    [JsonConstructor]
    public AnalyticSample(
        DateTime timestamp, int cpuLoad,
        int memoryLoad, int diskLoad,
        string ssid, int wifiQuality,
        ConnectionStateType wifiConnectionState,
        ConnectionStateType internetConnectionState)
    {
        Timestamp = timestamp;
        CpuLoad = cpuLoad;
        MemoryLoad = memoryLoad;
        DiskLoad = diskLoad;
        Ssid = ssid;
        WifiQuality = wifiQuality;
        WifiConnectionState = wifiConnectionState;
        InternetConnectionState = internetConnectionState;
    }
}
