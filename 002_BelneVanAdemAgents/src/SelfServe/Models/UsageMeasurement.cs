/*
 * Holds a usage reading with its level and the threshold it was judged against, all set once
 * through the JSON constructor.
 */
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record UsageMeasurement
{
    public UsageLevelType Level { get; }
    public int Usage { get; }
    public int Threshold { get; }

    [JsonConstructor]
    public UsageMeasurement(UsageLevelType level, int usage, int threshold)
    {
        Level = level;
        Usage = usage;
        Threshold = threshold;
    }
}
