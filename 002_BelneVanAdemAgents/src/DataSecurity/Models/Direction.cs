/*
 * Two-valued direction for data security models; Up is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum Direction
{
    Up,
    Down
}
