/*
 * Names the deployment stages an agent can target, from development through live production.
 */
namespace BelneVan.Adem.Agents.Core
{
    public enum AgentEnvironmentType
    {
        /// <summary>Used for development and testing</summary>
        Development,
        Latest,
        Staging,
        Preproduction,
        /// <summary>Used for live systems</summary>
        Production,
    }
}
