/*
 * Groups the settings for all six self-serve analysers into one object. These are WiFi quality
 * thresholds, one connection configuration each for WiFi and internet, and one usage configuration
 * each for CPU, memory and disk. Every value is set once in the constructor and exposed read-only.
 */
using BelneVan.Adem.Agents.SelfServe.Analysers;

namespace BelneVan.Adem.Agents.SelfServe;

public class SelfServeConfiguration
{
    /// <summary>
    /// The internet connection settings come last, after the three usage settings, so positional
    /// callers must keep this order.
    /// </summary>
    public SelfServeConfiguration(
        WifiQualityAnalyserConfiguration wifiQualityAnalyserConfiguration,
        ConnectionAnalyserConfiguration wifiConnectionAnalyserConfiguration,
        UsageAnalyserConfiguration cpuUsage,
        UsageAnalyserConfiguration memoryUsage,
        UsageAnalyserConfiguration diskUsage,
        ConnectionAnalyserConfiguration internetConnectionAnalyserConfiguration)
    {
        // Values are stored as given, so zero WiFi thresholds pass through unless the caller has
        // already applied Sanitised.
        WifiQualityAnalyserConfiguration = wifiQualityAnalyserConfiguration;
        WifiConnectionAnalyserConfiguration = wifiConnectionAnalyserConfiguration;
        CpuUsage = cpuUsage;
        MemoryUsage = memoryUsage;
        DiskUsage = diskUsage;
        InternetConnectionAnalyserConfiguration = internetConnectionAnalyserConfiguration;
    }

    public WifiQualityAnalyserConfiguration WifiQualityAnalyserConfiguration { get; }

    public ConnectionAnalyserConfiguration WifiConnectionAnalyserConfiguration { get; }

    public UsageAnalyserConfiguration CpuUsage { get; }

    public UsageAnalyserConfiguration MemoryUsage { get; }

    public UsageAnalyserConfiguration DiskUsage { get; }

    public ConnectionAnalyserConfiguration InternetConnectionAnalyserConfiguration { get; }
}
