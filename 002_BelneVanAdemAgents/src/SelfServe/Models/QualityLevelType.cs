/*
 * Undefined is member 0, so an unset level reads as Undefined.
 */
namespace BelneVan.Adem.Agents.SelfServe.Models;

public enum QualityLevelType
{
    Undefined,
    Poor,
    Suboptimal,
    Good
}
