/*
 * Whether a user action is not needed, allowed or required; None is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum UserAction
{
    None,
    Allowed,
    Required
}
