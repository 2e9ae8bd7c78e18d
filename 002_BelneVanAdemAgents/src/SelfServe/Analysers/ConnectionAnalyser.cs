using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Interfaces;
using BelneVan.Adem.Agents.SelfServe.Listeners;
using System;
using BelneVan.Adem.Agents.SelfServe.Simulator;
using BelneVan.Adem.Agents.Tools;
using System.Reactive.Linq;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public class ConnectionAnalyser : IConnectionAnalyser
{
    private readonly ILogger _logger;
    private readonly IMonitorScreenListener _monitorListener;
    private readonly IAnalyticsDataObserver _apiListener;

    public bool? CurrentValue { get; set; }

    public ushort CurrentTotalWeight { get; set; }

    public ushort HighCurrentTotalWeight { get; set; }

    public ConnectionAnalyser(ILogger<ConnectionAnalyser> logger, IMonitorScreenListener monitorListener, IAnalyticsDataObserver apiListener)
    {
        _logger = logger;
        _monitorListener = monitorListener;
        _apiListener = apiListener;
    }

    public void StartObserving(ConnectionAnalyserConfiguration configuration)
    {
        _monitorListener.Subscribe(ex =>
        {
            if (configuration.MonitorCheckType == ConnectionMonitorType.S_Ping)
            {
                if (configuration.HostName == null)
                {
                    _logger.LogWarning("configuration.HostName is null. Please set.");
                    return;
                }

                bool isConnected = ConnectionStatus.PingNetwork(configuration.HostName!, configuration.TimeoutMs);
                ApplyValueReceived(ex.Date, isConnected, configuration);

                return;
            }

            if (configuration.MonitorCheckType == ConnectionMonitorType.S_WmicPing)
            {
                if (configuration.IpAddress == null)
                {
                    _logger.LogWarning("configuration.IpAddress is null. Please set.");
                    return;
                }

                bool isConnected = ConnectionStatus.WmicPing(configuration.IpAddress!, configuration.TimeoutMs);
                ApplyValueReceived(ex.Date, isConnected, configuration);

                return;
            }

            _logger.LogWarning("Did not expect to find {types}", configuration.MonitorCheckType.ToString());
        });
    }

    private void ApplyValueReceived(DateTime time, bool isConnected, ConnectionAnalyserConfiguration configuration)
    {
        if (CurrentValue != isConnected)
        {
            // Our new value is different. We need to test against weights that have been seen in both directions to determine which weight we should use.
            if (HighCurrentTotalWeight >= configuration.HighWeightBumpAfter)
            {
                // We've tried the high weight - this is enough to change the value.

                LogTransitionMessage(isConnected, configuration, configuration.HighWeight);
                SaveNewValue(isConnected, configuration.HighWeight, time);

                _apiListener.WifiConnected = isConnected;
            }
            else if (CurrentTotalWeight >= configuration.NormalWeightBumpAfter)
            {
                // We've reached the point where a normal weighted value is sufficient for this transition.

                LogTransitionMessage(isConnected, configuration, configuration.NormalWeight);
                SaveNewValue(isConnected, configuration.NormalWeight, time);

                _apiListener.WifiConnected = isConnected;
            }
            else
            {
                // We have a different value but have not reached the point of transitioning. 
                // Count it against the current total weights.

                CurrentTotalWeight += configuration.NormalWeight;
                HighCurrentTotalWeight += configuration.HighWeight;
            }
        }
        else
        {
            // The new value agrees with the current one. Reset the weights.

            CurrentTotalWeight = 0;
            HighCurrentTotalWeight = 0;
        }
    }

    /// <summary>
    /// Record the new value
    /// </summary>
    /// <param name="newValue"></param>
    /// <param name="addWeight">The weight that the newValue received was given.</param>
    /// <param name="at"></param>
    private void SaveNewValue(bool newValue, ushort addWeight, DateTime at)
    {
        CurrentValue = newValue;
        CurrentTotalWeight = addWeight;
        HighCurrentTotalWeight = addWeight;
    }

    private void LogTransitionMessage(bool isConnected, ConnectionAnalyserConfiguration configuration, ushort highWeight)
    {
        if (isConnected)
        {
            _logger.LogInformation("Connection test: Switching to Connected state - NormalTotalWeight:{NormalTotalWeight}/{NormalWeight} - HighWeightTotal:{HighTotalWeight}/{HighWeight}.",
                CurrentTotalWeight,
                configuration.NormalWeight,
                HighCurrentTotalWeight,
                configuration.HighWeight);
        }
        else
        {
            _logger.LogInformation("Connection test: Switching to Disconnected state - NormalTotalWeight:{NormalTotalWeight}/{NormalWeight} - HighWeightTotal:{HighTotalWeight}/{HighWeight}.",
                CurrentTotalWeight,
                configuration.NormalWeight,
                HighCurrentTotalWeight,
                configuration.HighWeight);
        }
    }
}
