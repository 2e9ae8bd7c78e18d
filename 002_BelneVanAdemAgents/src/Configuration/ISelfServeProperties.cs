/*
 * Read-only entry point to the settings areas, the registry root path, and whether the agent is
 * enabled.
 */
namespace BelneVan.Adem.Agents.Configuration;

public interface ISelfServeProperties
{
    IGlobalProtectProperties GlobalProtect { get; }
    IDemProperties Dem { get; }
    IPreLogonStateProperties PreLogonState { get; }
    string RootKeyPath { get; }
    bool IsPrismaAccessAgentEnabled { get; }
}
