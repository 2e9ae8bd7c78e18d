using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Listeners;
using BelneVan.Adem.Agents.SelfServe.Interfaces;
using BelneVan.Adem.Agents.SelfServe.Simulator;
using BelneVan.Adem.Agents.Tools;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Linq;
using System.Reactive.Linq;
using BelneVan.Adem.Agents.SelfServe.Models;
using System.Reactive.Concurrency;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public partial class UsageAnalyser : IUsageAnalyser
{
    private readonly ILogger _logger;

    private readonly IAnalyticsDataObserver _analyticsDataObserver;
    private readonly IMonitorScreenListener _monitorListener;

    /// <summary>
    /// The Measurement Snapshot - Used to determine a usage % 
    /// </summary>
    public MeasurementSnapshot? MeasurementSnapshot { get; set; }

    public UsageAnalyser(ILogger<UsageAnalyser> logger, IMonitorScreenListener listener, IAnalyticsDataObserver analyticsDataObserver)
    {
        _logger = logger;
        _monitorListener = listener;
        _analyticsDataObserver = analyticsDataObserver;
    }

    public void StartObserving(AnalyserType type, TimeSpan period)
    {
        _monitorListener.Subscribe(ex =>
        {
            if (type == AnalyserType.CpuUsage)
            {
                var cpuUsagePercentage = CalculateCPUUsage();

                if (cpuUsagePercentage != null)
                {
                    _analyticsDataObserver.CpuUsage = (uint)Math.Max(0, Math.Min(100, cpuUsagePercentage.Value));
                }
                else
                {
                    _analyticsDataObserver.CpuUsage = 0;
                }

                return;
            }

            var usagePercentage = CalculateUsageAsPercentage(type);

            // retain the diskUsageSnapshot for comparison at the next reading.
            MeasurementSnapshot = usagePercentage.LatestMeasurementSnapshot;
            _analyticsDataObserver.MemoryUsage = (uint)Math.Max(0, Math.Min(100, usagePercentage.MemoryUsagePercentage.Used));
            _analyticsDataObserver.DiskUsage = (uint)Math.Max(0, Math.Min(100, usagePercentage.DiskUsagePercentage!.Used!.Value));

        });
    }

    /// <summary>
    /// Calculates CPU usage percentage by taking two samples one second apart.
    /// </summary>
    /// <returns>CPU usage percentage, or null if calculation fails.</returns>
    public static double? CalculateCPUUsage()
    {
        try
        {
            // Get initial CPU counters
            var startTime = DateTime.UtcNow;

            using var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            cpuCounter.NextValue();

            // Wait for a short period to get a new sample
            System.Threading.Thread.Sleep(1000);

            // Get final CPU counters
            var endTime = DateTime.UtcNow;

            // Calculate the CPU usage percentage
            var totalMsPassed = (endTime - startTime).TotalMilliseconds;
            var cpuUsageTotal = cpuCounter.NextValue();

            // Ensure valid calculation
            if (totalMsPassed <= 0)
                return null;

            return Math.Round(cpuUsageTotal, 2);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
