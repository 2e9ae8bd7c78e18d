/*
 * Reports a fixed production environment: the type, the short name and the full name are all
 * constant values, whatever the build or host.
 */
using System;

namespace BelneVan.Adem.Agents.Core;

public static class AgentEnvironment
{
    public static AgentEnvironmentType Type => AgentEnvironmentType.Production;
    public static string Name => "prod";
    public static string FullName => "Production";
}
