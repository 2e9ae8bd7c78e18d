/*
 * Turns summary figures and simulator overrides into the chart data returned for analytics
 * requests. Every figure is clamped into 0 to 100, and the two connection figures become booleans.
 * ToAnalyticsResponse builds a response with one chart item from the summary's SummaryMins values.
 * ApplyOverridesTo can replace single fields of such an item when simulator overrides are active.
 */
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analysers;
using BelneVan.Adem.Agents.SelfServe.Interfaces;
using BelneVan.Adem.Agents.SelfServe.Simulator;
using BelneVan.Euc.Adem;
using System;

namespace BelneVan.Adem.Agents.SelfServe.Extensions;

public static class SelfScreenExtensions
{
    public static GetAnalyticsDataResponse ToAnalyticsResponse(this ValueAndAverages ValueAndAverages)
    {
        return new GetAnalyticsDataResponse
        {
            Items =
            {
                new AnalyticsChartData
                {
                    // Clamping before the cast keeps a negative figure from wrapping to a huge
                    // unsigned number. For the two connection fields, a clamped value of 0 gives
                    // false and anything above it gives true.
                    CpuUsage = (uint)Math.Max(0, Math.Min(100, ValueAndAverages.SummarySnapshot.SummaryMins.CpuUsage)),
                    MemoryUsage = (uint)Math.Max(0, Math.Min(100, ValueAndAverages.SummarySnapshot.SummaryMins.MemoryUsage)),
                    DiskUsage = (uint)Math.Max(0, Math.Min(100, ValueAndAverages.SummarySnapshot.SummaryMins.DiskUsage)),
                    WifiQuality = (uint)Math.Max(0, Math.Min(100, ValueAndAverages.SummarySnapshot.SummaryMins.WifiQuality)),
                    WifiConnected = (uint)Math.Max(0, Math.Min(100, ValueAndAverages.SummarySnapshot.SummaryMins.WifiConnected)) > 0,
                    InternetConnected = (uint)Math.Max(0, Math.Min(100, ValueAndAverages.SummarySnapshot.SummaryMins.InternetConnected)) > 0,
                }
            }
        };
    }

    public static void ApplyOverridesTo(this AnalyticsChartData apiSourceValues, SimulatorOverrides? simulatorOverrides)
    {
        // Without overrides, or when IsActive is not exactly true, the measured values stay
        // untouched.
        if (simulatorOverrides != null && simulatorOverrides.IsActive == true)
        {
            // A negative override leaves the field as measured, while 0 or more replaces it; an
            // override of 150, for example, is stored as 100.
            if (simulatorOverrides.CpuUsage >= 0)
                apiSourceValues.CpuUsage = (uint)Math.Max(0, Math.Min(100, simulatorOverrides.CpuUsage));

            if (simulatorOverrides.MemoryUsage >= 0)
                apiSourceValues.MemoryUsage = (uint)Math.Max(0, Math.Min(100, simulatorOverrides.MemoryUsage));

            if (simulatorOverrides.DiskUsage >= 0)
                apiSourceValues.DiskUsage = (uint)Math.Max(0, Math.Min(100, simulatorOverrides.DiskUsage));

            if (simulatorOverrides.WifiQuality >= 0)
                apiSourceValues.WifiQuality = (uint)Math.Max(0, Math.Min(100, simulatorOverrides.WifiQuality));

            // For the connection flags, an override of 0 sets false and any positive override sets
            // true.
            if (simulatorOverrides.WifiConnected >= 0)
                apiSourceValues.WifiConnected = (uint)Math.Max(0, Math.Min(100, simulatorOverrides.WifiConnected)) > 0;

            if (simulatorOverrides.InternetConnected >= 0)
                apiSourceValues.InternetConnected = (uint)Math.Max(0, Math.Min(100, simulatorOverrides.InternetConnected)) > 0;
        }
    }
}
