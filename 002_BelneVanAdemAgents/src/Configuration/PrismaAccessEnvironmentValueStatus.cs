/*
 * Distinguishes a setting that is missing from one present but blank, or set.
 */
namespace BelneVan.Adem.Agents.Configuration;

public enum PrismaAccessEnvironmentValueStatus
{
    NotPresent,
    PresentButEmpty,
    Specified
}
