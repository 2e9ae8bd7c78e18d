/*
 * Publishes the agent's feature set as an observable stream read from the registry. One value is
 * produced at subscription and another after each change notification on the DEM subkey.
 * Consecutive equal values are suppressed. Any error in watching or reading is logged, and the
 * whole pipeline is resubscribed after a ten-second delay, indefinitely.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;
using static BelneVan.Adem.Agents.Core.WinApi;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using static BelneVan.Adem.Agents.Core.RegistryTools.Watcher;


namespace BelneVan.Adem.Agents.Updater;

public sealed class AgentFeatureSetProvider: IAgentFeatureSetProvider
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    private ILogger Logger { get; }
    private ExecutionEnvironment Env { get; }

    public AgentFeatureSetProvider(ILogger<AgentFeatureSetProvider> logger, ExecutionEnvironment env)
    {
        Logger = logger;
        Env = env;
    }

    /// <summary>
    /// Defer rebuilds the registry watch on every subscription, so each retry starts a new watch.
    /// It also turns an exception from the initial read into an error that the retry handles.
    /// </summary>
    public IObservable<AgentFeatureSet> ObserveAgentFeatureSet(CancellationToken stoppingToken) =>
        Observable.Defer(() => ObserveAgentFeatureSet(Env, stoppingToken))
            .RetryWithDelay(RetryDelay, error =>
            {
                Logger.LogError(error, "Error caught from feature set watching - retry again in {delay} at {time}.", RetryDelay, DateTime.Now + RetryDelay);
                return true;
            });

    /// <summary>
    /// The StartWith argument is evaluated when this pipeline is built, so the current state is
    /// read before any change notification.
    /// </summary>
    private static IObservable<AgentFeatureSet> ObserveAgentFeatureSet(ExecutionEnvironment env, CancellationToken stoppingToken) =>
        Watch(env.RegistryHive, env.DemSubKeyPath, RegNotifyChange.LastSet, true, stoppingToken)
        .ToObservable()
        .Select(_ => RetrieveFeatureSet(env))
        .StartWith(RetrieveFeatureSet(env))
        .DistinctUntilChanged();

    /// <summary>
    /// Reads from the LocalMachine store. The env parameter is used only in the error message.
    /// </summary>
    private static AgentFeatureSet RetrieveFeatureSet(ExecutionEnvironment env)
    {
        try
        {
            using var store = new RegistryStore(RegistryHive.LocalMachine);

            var isUIEnabled = store.Dem.IsUserInterfaceApplicationEnabled;

            return new AgentFeatureSet(isUIEnabled);
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to determine whether the UI is enabled under '{env.DemSubKeyPath}'.", ex);
        }
    }
}
