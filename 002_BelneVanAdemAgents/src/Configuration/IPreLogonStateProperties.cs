/*
 * Contract exposing one optional logon-state number, null when not recorded.
 */
namespace BelneVan.Adem.Agents.Configuration;

public interface IPreLogonStateProperties : IDisposable
{
    int? LogonState { get; }
}
