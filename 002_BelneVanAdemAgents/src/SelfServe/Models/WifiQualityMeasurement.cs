/*
 * Holds a Wi-Fi quality reading for one SSID, with its level, the threshold it was judged against
 * and a window for SSID changes given as a TimeSpan. All values are set once through the JSON
 * constructor.
 */
using System;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record WifiQualityMeasurement
{
    public string Ssid { get; }
    public QualityLevelType Level { get; }
    public int Quality { get; }
    public int Threshold { get; }
    public TimeSpan SsidChangeWindow { get; }

    [JsonConstructor]
    public WifiQualityMeasurement(
        string ssid,
        QualityLevelType level,
        int quality,
        int threshold,
        TimeSpan ssidChangeWindow)
    {
        Ssid = ssid;
        Level = level;
        Quality = quality;
        Threshold = threshold;
        SsidChangeWindow = ssidChangeWindow;
    }
}
