/*
 * The two actions a data security model can carry; Alert is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum Action
{
    Alert,
    Block
}
