/*
 * Contract for a source of the agent's feature set, emitted again whenever it changes.
 */
namespace BelneVan.Adem.Agents.Updater;

public interface IAgentFeatureSetProvider
{
    IObservable<AgentFeatureSet> ObserveAgentFeatureSet(CancellationToken stoppingToken);
}
