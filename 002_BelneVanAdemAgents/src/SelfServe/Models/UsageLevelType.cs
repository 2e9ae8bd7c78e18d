/*
 * Normal is member 0, so an unset usage level reads as Normal.
 */
namespace BelneVan.Adem.Agents.SelfServe.Models;

public enum UsageLevelType
{
    Normal,
    Critical,
    Unknown,
    Dos
}
