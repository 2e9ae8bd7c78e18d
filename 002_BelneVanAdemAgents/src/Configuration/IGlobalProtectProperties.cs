/*
 * Contract for one client's DEM status area: tunnel status, user and agent status, and the
 * environment value with its presence, plus the area's path and whether it exists.
 */
namespace BelneVan.Adem.Agents.Configuration;

public interface IGlobalProtectProperties : IDisposable
{
    TunnelStatusType TunnelStatus { get; }
    string UserId { get; }
    bool Exists { get; }
    string PrismaAccessEnvironment { get; }
    string Path { get; }
    PrismaAccessEnvironmentValueStatus PrismaAccessEnvironmentValueStatus { get; }
    string AgentStatus { get; }

    public enum TunnelStatusType
    {
        /// <summary>
        /// Listed first, so it is also the enum's default value.
        /// </summary>
        Unknown,
        Disconnected,
        Connected,
        Disabled,
        ConnectedNonPa,
        ConnectedInternal,
        Internal
    }
}
