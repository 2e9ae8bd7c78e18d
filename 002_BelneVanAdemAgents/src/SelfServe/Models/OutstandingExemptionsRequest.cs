namespace BelneVan.Adem.Agents.SelfServe.Models;

public record OutstandingExemptionsRequest
{
}
