/*
 * Empty request record, built through the attributed parameterless constructor during
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record OutstandingExemptionsRequest
{
    [JsonConstructor]
    public OutstandingExemptionsRequest()
    {
    }
}
