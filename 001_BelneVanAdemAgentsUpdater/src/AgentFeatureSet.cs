/*
 * Immutable record holding one flag, UIRequired, compared by value equality.
 */
namespace BelneVan.Adem.Agents.Updater
{
    public sealed record AgentFeatureSet(bool UIRequired);
}
