/*
 * On every event from the monitor listener, reads the WiFi signal quality and writes it to the
 * observer's WifiQuality. Nothing is kept in this class, and no reading happens until
 * StartObserving is called.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.SelfServe.Interfaces;
using BelneVan.Adem.Agents.SelfServe.Listeners;
using BelneVan.Adem.Agents.SelfServe.Simulator;
using BelneVan.Adem.Agents.Tools;
using System.Reactive.Linq;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public class WifiQualityAnalyser : IWifiQualityAnalyser
{
    private readonly ILogger _logger;
    private readonly IMonitorScreenListener _monitorListener;
    private readonly IAnalyticsDataObserver _analyticsDataObserver;

    public WifiQualityAnalyser(ILogger<WifiQualityAnalyser> logger, IMonitorScreenListener monitorListener, IAnalyticsDataObserver analyticsDataObserver)
    {
        _logger = logger;
        _monitorListener = monitorListener;
        _analyticsDataObserver = analyticsDataObserver;
    }

    public void StartObserving()
    {
        _monitorListener.Subscribe(ex => {
            
                var signal = NetworkInterface.GetWiFiSignalQuality();
                // A negative percentage is stored as 0 rather than cast straight to the unsigned
                // type; values above 100 are not capped here.
                _analyticsDataObserver.WifiQuality = (uint)(signal.Percentage >= 0 ? signal.Percentage : 0);
        });
    }
}
